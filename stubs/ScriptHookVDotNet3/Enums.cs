// Stand-in for the game's script host (not the real library): the enum members src/ names.
// Model and weapon members carry the game's hash of their name; the rest carry the numbers the game uses where the script relies on them.
using System;

namespace GTA
{
    public enum BlipSprite
    {
        Standard = 1,
        BlipRadiusArrow = 4,
        PoliceOfficer = 60,
        Friend = 280,
        Enemy = 270,
        Robbery = 487,
        DollarSignStroked = 431,
        SecurityCamera = 627,
        SecurityCar = 632,
        Hostage = 479,
    }

    public enum BlipColor
    {
        White = 0,
        Red = 1,
        Green = 2,
        Blue = 3,
        Yellow = 5,
        WhiteNotPure = 4,
        Grey = 20,
    }

    public enum BlipDisplayType
    {
        NoDisplay = 0,
        Default = 2,
        Hidden = 3,
        SecondaryMap = 5,
    }

    public enum WeaponHash : uint
    {
        Unarmed = 0xA2719263,
        APPistol = 0x22D8FE39,
        AssaultRifle = 0xBFEFFF6D,
        AssaultrifleMk2 = 0x46C1F607,
        Bat = 0x958A4A8F,
        BullpupRifle = 0x7F229F94,
        BullpupRifleMk2 = 0xBD8B2583,
        CeramicPistol = 0x2B5EF5EC,
        CombatPistol = 0x5EF9FEC4,
        CompactRifle = 0x624FE830,
        Crowbar = 0x84BD7BFD,
        DoubleActionRevolver = 0x44546A8E,
        DoubleBarrelShotgun = 0xA615DF50,
        FlareGun = 0x47757124,
        GadgetPistol = 0x57A4368C,
        HeavyPistol = 0xD205520E,
        HeavyRifle = 0xC78D71B4,
        Knife = 0x99B507EA,
        KnuckleDuster = 0x67F7502A,
        MachinePistol = 0xDB1AA450,
        MarksmanPistol = 0xDC4DB296,
        MicroSMG = 0x13532244,
        MiniSMG = 0xBD248B55,
        NavyRevolver = 0x917F6C8C,
        Pistol = 0x1B06D571,
        Pistol50 = 0x99AEEB3B,
        PistolMk2 = 0x307A846D,
        PistolXM3 = 0x1BC4FDB9,
        PumpShotgunMk2 = 0x94995023,
        Revolver = 0xC1B3C3D1,
        RevolverMk2 = 0xDB6AC070,
        SMG = 0x2BE6766B,
        SMGMk2 = 0x09ECF555,
        SNSPistol = 0xBFD21232,
        SNSPistolMk2 = 0x9C0C5F48,
        SwitchBlade = 0xDFE37640,
        UpNAtomizer = 0x711E9E86,
        VintagePistol = 0x083839C4,
    }

    public enum PedHash : uint
    {
        AmmuCity01SMM = 0x4B512BF0,
        ArmBoss01GMM = 0x9FAA03DD,
        ArmGoon01GMM = 0xC6AF1F24,
        ArmGoon02GMY = 0xD6B0008A,
        ArmLieut01GMM = 0xC4F4AD8A,
        Azteca01GMY = 0xC184E395,
        BallaEast01GMY = 0xA64B41D9,
        BallaOrig01GMY = 0x9CC7B05E,
        BallaSout01GMY = 0xE645E775,
        Ballas01GFY = 0x8FFA91A9,
        BikeHire01 = 0xF7BCDE56,
        ChiGoon01GMM = 0x92868ABA,
        ChiGoon02GMM = 0x472F6658,
        DNHunt01GMY = 0xA2E56763,
        Dealer01SMY = 0xFC598CEC,
        Famca01GMY = 0x7BC19251,
        Famdnf01GMY = 0xC3948CAE,
        Famfor01GMY = 0xA7A43C7F,
        Families01GFY = 0x211E61D5,
        FemMu04 = 0x9156D718,
        Franklin = 0x44C24694,
        FreemodeFemale01 = 0xB8724D5A,
        FreemodeMale01 = 0x1A12B417,
        Hillbilly01AMM = 0x7AE1FDAB,
        Hillbilly02AMM = 0x5958D0EB,
        KorBoss01GMM = 0xC2C3B431,
        KorLieut01GMY = 0x8FF3913C,
        Korean01GMY = 0xFC453490,
        Korean02GMY = 0xF3546B14,
        LalArgue01GMY = 0xDB224DE7,
        Lost01GFY = 0xF53968FA,
        Lost01GMY = 0xE8D35CFE,
        Lost02GMY = 0xD3F6B9F3,
        Lost03GMY = 0x4C269863,
        MexGang01GMY = 0xDA765B4C,
        MexGoon01GMY = 0xB9D1A39C,
        MexGoon02GMY = 0x2A910CD0,
        MexGoon03GMY = 0x98091658,
        Mexboss02GMY = 0xE87AA6AB,
        Mexthug01AMY = 0x5C06AE55,
        Michael = 0x55932F38,
        OrTeampmotorSMM = 0x6BBF03CA,
        PoloGoon01GMY = 0xCFF0C0E5,
        PoloGoon02GMY = 0xD6353DE2,
        SalvaGoon01GMY = 0x5D194517,
        SalvaGoon02GMY = 0xF7D6487E,
        SalvaGoon03GMY = 0xC6F6ADD0,
        SecuroGuard01SMM = 0x1748677D,
        ShopKeep01 = 0x38E1EE1F,
        SouCfyBla = 0xE1A6ED9C,
        Swat01SMY = 0xAB05967D,
        Tramp01 = 0xDED8EE19,
        Tramp01AMM = 0xE49F82F4,
        Tramp01AMO = 0x4905CBBF,
        TrampBeac01AFM = 0x76978397,
        TrampBeac01AMM = 0x277B6908,
        Trevor = 0x2737D5AC,
        Vagos01GFY = 0x1D42D08B,
    }

    public enum VehicleHash : uint
    {
        BfInjection = 0x432AA566,
        Blade = 0xB820ED5E,
        Buccaneer2 = 0xC397F748,
        Cavalcade = 0x779F23AA,
        Cavalcade2 = 0xD0EB2BE5,
        Chino2 = 0xAED64A63,
        Cognoscenti = 0x86FE0B60,
        Comet4 = 0x5D1903F9,
        Daemon = 0x77934CEE,
        Emperor2 = 0x8FC3AADC,
        Faction = 0x81A9CDDF,
        Granger = 0x9628879C,
        Greenwood = 0x026ED430,
        Hermes = 0x00E83C17,
        Hexer = 0x11F76C14,
        Jester3 = 0xF330CB6A,
        Journey = 0xF8D48E7A,
        Khanjali = 0xAA6F980A,
        Pfister811 = 0x92EF6E04,
        RancherXL = 0x6210CBB0,
        Rebel = 0xB802DD46,
        Rhino = 0x2EA68690,
        Riot = 0xB822A1AA,
        SabreGT2 = 0x0D4EA603,
        Sanchez = 0x2EF89E46,
        Schafter2 = 0xB52B5113,
        Slamvan2 = 0x31ADBBFC,
        Virgo3 = 0x00FDFFB0,
        Voodoo = 0x779B4F2D,
        Washington = 0x69F06B57,
    }

    public enum VehicleClass
    {
        Compacts = 0,
        Sedans = 1,
        SUVs = 2,
        Coupes = 3,
        Muscle = 4,
        SportsClassics = 5,
        Sports = 6,
        Super = 7,
        Motorcycles = 8,
        OffRoad = 9,
        Industrial = 10,
        Utility = 11,
        Vans = 12,
        Cycles = 13,
        Boats = 14,
        Helicopters = 15,
        Planes = 16,
        Service = 17,
        Emergency = 18,
        Military = 19,
        Commercial = 20,
        Trains = 21,
    }

    public enum VehicleColor
    {
        MetallicBlack = 0,
        MetallicBlackSteel = 2,
        BrushedBlackSteel = 118,
        MetallicMidnightSilver = 3,
        MetallicWhite = 111,
        MetallicCreme = 107,
    }

    public enum Relationship
    {
        Hate = 5,
        Dislike = 4,
        Neutral = 3,
        Like = 2,
        Respect = 1,
        Companion = 0,
        Pedestrians = 255,
    }

    public enum IntersectFlags
    {
        Everything = -1,
    }

    public enum MarkerType
    {
        UpsideDownCone = 0,
        VerticalCylinder = 1,
    }

    public enum PickupType : uint
    {
        MoneyWallet = 0xBDE3AAB7,
        MoneyMedBag = 0xA2E22704,
        MoneySecurityCase = 0x08F23276,
    }

    public enum VehicleSeat
    {
        None = -3,
        Any = -2,
        Driver = -1,
        Passenger = 0,
        LeftRear = 1,
        RightRear = 2,
    }

    public enum VehicleLockStatus
    {
        None = 0,
        Unlocked = 1,
        Locked = 2,
        LockedForPlayer = 3,
        StickPlayerInside = 4,
        CanBeBrokenInto = 5,
    }

    public enum DrivingStyle
    {
        Normal = 786603,
        Rushed = 1074528293,
    }

    public enum EnterVehicleFlags
    {
        None = 0,
    }

    public enum LeaveVehicleFlags
    {
        None = 0,
    }

    public enum AnimationFlags
    {
        None = 0,
        Loop = 1,
        StayInEndFrame = 2,
        UpperBodyOnly = 16,
        Secondary = 32,
    }

    public enum PedConfigFlagToggles
    {
        CanPerformUncuff = 1,
        ForceExitToSkyDive = 2,
        UsingAlternateLowriderLeans = 3,
        NeverReactToPedOnRoof = 4,
        AICanDrivePlayerAsRearPassenger = 5,
        WillRemainOnBoatAfterMissionEnds = 6,
    }

    public enum WeaponGroup : uint
    {
        Unarmed = 2685387236,
        Melee = 3566412244,
        Pistol = 416676503,
    }

    public enum Bone
    {
        SkelHead = 31086,
        PH_L_Hand = 60309,
    }

    public enum SpeechModifier
    {
        Standard = 0,
        Force = 1,
    }

    public enum VehicleMissionType
    {
        None = 0,
        Cruise = 1,
    }

    public enum VehicleDrivingFlags : uint
    {
        None = 0,
    }

    public enum VehicleType
    {
        Automobile = 0,
        Plane = 1,
        Helicopter = 2,
    }

    /// <summary>
    /// These members are numbered 0 to 17 in alphabetical order, unlike the library, whose members
    /// carry the game's own control indexes, so a value here cannot be compared with a real game
    /// control number or sent as one.
    /// </summary>
    public enum Control
    {
        Aim = 0,
        Attack = 1,
        Attack2 = 2,
        Context = 3,
        Enter = 4,
        MeleeAttack1 = 5,
        MeleeAttack2 = 6,
        MeleeAttackAlternate = 7,
        MeleeAttackHeavy = 8,
        MeleeAttackLight = 9,
        Talk = 10,
        VehicleAim = 11,
        VehicleCinCam = 12,
        VehicleDuck = 13,
        VehicleExit = 14,
        VehicleHeadlight = 15,
        VehicleHorn = 16,
        Whistle = 17,
    }

    public enum EntityType
    {
        Invalid = 0,
        Ped = 1,
        Vehicle = 2,
        Prop = 3,
    }

    public enum ForceType
    {
        MinForce = 0,
        MaxForceRot = 1,
        MinForce2 = 2,
        MaxForceRot2 = 3,
        ForceNoRot = 4,
        ForceRotPlusForce = 5,
    }

}

namespace GTA.Native
{
    /// <summary>
    /// These members are numbered 1 to 85 in alphabetical order, and only the last three carry
    /// large values; in the library each member is the hash the game identifies that native by, so
    /// these low numbers mean nothing to the game itself.
    /// </summary>
    public enum Hash : ulong
    {
        APPLY_DAMAGE_TO_PED = 1,
        APPLY_PED_DAMAGE_PACK = 2,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 3,
        BEGIN_TEXT_COMMAND_GET_WIDTH = 4,
        CENTRE_GPS_ON_FLASHING_REQUESTED_BLIP = 5,
        DOES_ENTITY_EXIST = 6,
        DRAW_LINE = 7,
        DRAW_RECT = 8,
        DRAW_SCALEFORM_MOVIE_FULLSCREEN = 9,
        END_TEXT_COMMAND_DISPLAY_TEXT = 10,
        END_TEXT_COMMAND_GET_WIDTH = 11,
        GET_BLIP_HUD_COLOUR = 12,
        GET_CURRENT_PED_WEAPON = 13,
        GET_ENTITY_SCRIPT = 14,
        GET_GROUND_Z_FOR_3D_COORD = 15,
        GET_HASH_KEY = 16,
        GET_PED_LAST_DAMAGE_BONE = 17,
        GET_PLAYER_CURRENT_STEALTH_NOISE = 18,
        GET_PLAYER_GROUP = 19,
        GET_SCRIPT_TASK_STATUS = 20,
        GET_VEHICLE_CLASS_FROM_NAME = 21,
        GET_WEAPONTYPE_GROUP = 22,
        HAS_ANIM_DICT_LOADED = 23,
        HAS_CLIP_SET_LOADED = 24,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY = 25,
        HAS_ENTITY_CLEAR_LOS_TO_ENTITY = 26,
        HAS_NAMED_PTFX_ASSET_LOADED = 27,
        HAS_PED_GOT_WEAPON = 28,
        IS_ENTITY_PLAYING_ANIM = 29,
        IS_ENTITY_TOUCHING_MODEL = 30,
        IS_MODEL_A_PED = 31,
        IS_MODEL_A_VEHICLE = 32,
        IS_MODEL_IN_CDIMAGE = 33,
        IS_MODEL_LOADED = 34,
        IS_MODEL_VALID = 35,
        IS_PED_CURRENT_WEAPON_SILENCED = 36,
        IS_PED_IN_ANY_POLICE_VEHICLE = 37,
        IS_PED_IN_ANY_PUBLIC_TRANSPORT = 38,
        IS_PLAYER_FREE_AIMING = 39,
        IS_PLAYER_FREE_AIMING_AT_ENTITY = 40,
        IS_THIS_MODEL_A_BOAT = 41,
        IS_THIS_MODEL_A_HELI = 42,
        IS_THIS_MODEL_A_PLANE = 43,
        IS_THIS_MODEL_A_TRAIN = 44,
        REMOVE_PED_FROM_GROUP = 45,
        REPORT_CRIME = 46,
        REQUEST_ANIM_DICT = 47,
        REQUEST_ANIM_SET = 48,
        REQUEST_CLIP_SET = 49,
        REQUEST_NAMED_PTFX_ASSET = 50,
        SETUP_FAKE_CONE_DATA = 51,
        SET_BLIP_SHOW_CONE = 52,
        SET_CURRENT_PED_WEAPON = 53,
        SET_GAMEPLAY_ENTITY_HINT = 54,
        SET_GAMEPLAY_HINT_FOV = 55,
        SET_PED_AS_GROUP_MEMBER = 56,
        SET_PED_COMBAT_ATTRIBUTES = 57,
        SET_PED_COMBAT_MOVEMENT = 58,
        SET_PED_COMPONENT_VARIATION = 59,
        SET_PED_CONFIG_FLAG = 60,
        SET_PED_FLEE_ATTRIBUTES = 61,
        SET_PED_HEAD_OVERLAY = 62,
        SET_PED_KEEP_TASK = 63,
        SET_PED_MOVEMENT_CLIPSET = 64,
        SET_PED_PROP_INDEX = 65,
        SET_PED_STEALTH_MOVEMENT = 66,
        SET_PED_USING_ACTION_MODE = 67,
        SET_TEXT_CENTRE = 68,
        SET_TEXT_COLOUR = 69,
        SET_TEXT_FONT = 70,
        SET_TEXT_OUTLINE = 71,
        SET_TEXT_SCALE = 72,
        SET_TEXT_WRAP = 73,
        SET_VEHICLE_DAMAGE = 74,
        SHOW_HEIGHT_ON_BLIP = 75,
        START_PARTICLE_FX_NON_LOOPED_ON_ENTITY = 76,
        STOP_GAMEPLAY_HINT = 77,
        SUPPRESS_CRIME_THIS_FRAME = 78,
        TASK_GO_TO_COORD_ANY_MEANS = 79,
        TASK_PLAY_ANIM = 80,
        TASK_PUT_PED_DIRECTLY_INTO_MELEE = 81,
        TASK_SEEK_COVER_FROM_POS = 82,
        TASK_TURN_PED_TO_FACE_ENTITY = 83,
        USE_PARTICLE_FX_ASSET = 84,
        _ADD_TEXT_COMPONENT_STRING = 85,
        GET_ZONE_AT_COORDS = 2811385424171021044,
        GET_ZONE_SCUMMINESS = 6880135243135321913,
        GET_VEHICLE_MODEL_VALUE = 6373650422620963382,
    }
}
