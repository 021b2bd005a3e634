/*
 * Holds a fixed table of twelve gangs, each built from per-name pools of ped models, voice names
 * and vehicle colours, plus a vehicle set chosen by gang type, and offers lookups and comparisons
 * over that table. Static initialisation runs in declaration order: Gangs is built first,
 * gangDictionary indexes it by name, then AllGangs reads the named properties, which read the
 * dictionary. FindGangBy scans Gangs in order and returns the first match, and the ped helpers
 * resolve a ped to a gang through its relationship group. SetAllGangsNeutral pushes relationships
 * into the game, and IsPedCop calls native functions directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Native;
using GTA;

public static class GangDataStatic
{
    /// <summary>
    /// Selects which Gang field FindGangBy compares against.
    /// </summary>
    public enum GangAttribute
    {
        Name,
        Hash,
        Alias,
        /// <summary>
        /// Compares against the gang's blipColor value, not the colour name string passed to the
        /// Gang constructor.
        /// </summary>
        Color
    }

    /// <summary>
    /// Ignores gangName and returns White for every gang, so every gang built through it shares one
    /// blip colour.
    /// </summary>
    static BlipColor GetBlipColorFromConfig(string gangName)
    {
        return BlipColor.White;
    }
    /// <summary>
    /// Ignores gangName and returns the same alias for every gang.
    /// </summary>
    static string GetAliasFromConfig(string gangName)
    {
        return "";
    }
    /// <summary>
    /// Returns a new empty list on each call, so VehicleColorsPool appends nothing to its defaults.
    /// </summary>
    static List<VehicleColor> GetVehicleColorsFromConfig(string gangName)
    {
        return new List<VehicleColor>();
    }

    /// <summary>
    /// The name string in each entry must match the arms of GenMembersPool and GenMemberVoicePool
    /// exactly, or that pool silently falls to the empty default arm. The string passed to
    /// GenVehicles is a type, not the gang name. Entry order matters, because every lookup below
    /// returns the first match.
    /// </summary>
    public static List<Gang> Gangs =
    [
        new Gang("Vagos",
                GetAliasFromConfig("Vagos"),
                RelationshipGroups.AmbientGangMexican, 
                GenMembersPool("Vagos"), 
                GenVehicles("Ghetto"),
                VehicleColorsPool("Vagos"), 
                "Yellow",
                GetBlipColorFromConfig("Vagos"),
                0,
                GenMemberVoicePool("Vagos"),
                false),          
        new Gang("Ballas",
                GetAliasFromConfig("Ballas"),
                RelationshipGroups.AmbientGangBallas, 
                GenMembersPool("Ballas"), 
                GenVehicles("Ghetto"),
                VehicleColorsPool("Ballas"), 
                "Purple",
                GetBlipColorFromConfig("Ballas"),
                0,
                GenMemberVoicePool("Ballas"),
                false),          
        new Gang("Families",
                GetAliasFromConfig("Families"),
                RelationshipGroups.AmbientGangFamily, 
                GenMembersPool("Families"), 
                GenVehicles("Ghetto"),
                VehicleColorsPool("Families"), 
                "Green",
                GetBlipColorFromConfig("Families"),
                0,
                GenMemberVoicePool("Families"),
                false),          
        new Gang("Lost",
                GetAliasFromConfig("Lost"),
                RelationshipGroups.AmbientGangLost, 
                GenMembersPool("Lost"), 
                GenVehicles("Biker"),
                VehicleColorsPool("Lost"), 
                "[]",
                GetBlipColorFromConfig("Lost"),
                0,
                GenMemberVoicePool("Lost"),
                false),          
        new Gang("Varrios",
                GetAliasFromConfig("Varrios"),
                RelationshipGroups.AmbientGangMarabunte, 
                GenMembersPool("Varrios"), 
                GenVehicles("Ghetto"),
                VehicleColorsPool("Varrios"), 
                "[]",
                GetBlipColorFromConfig("Varrios"),
                0,
                GenMemberVoicePool("Varrios"),
                false),          
        new Gang("Marabunta",
                GetAliasFromConfig("Marabunta"),
                RelationshipGroups.AmbientGangSalva, 
                GenMembersPool("Marabunta"), 
                GenVehicles("Ghetto"),
                VehicleColorsPool("Marabunta"), 
                "[]",
                GetBlipColorFromConfig("Marabunta"),
                0,
                GenMemberVoicePool("Marabunta"),
        false),          
        new Gang("Triad",
                GetAliasFromConfig("Triad"),
                RelationshipGroups.AmbientGangTriad, 
                GenMembersPool("Triad"), 
                GenVehicles("Mafia"),
                VehicleColorsPool("Triad"), 
                "[]",
                GetBlipColorFromConfig("Triad"),
                0,
                GenMemberVoicePool("Triad"),
                false),          
        new Gang("Kkangpae",
                GetAliasFromConfig("Kkangpae"),
                RelationshipGroups.AmbientGangKkangpae, 
                GenMembersPool("Kkangpae"), 
                GenVehicles("Mafia"),
                VehicleColorsPool("Kkangpae"),
                "[]",
                GetBlipColorFromConfig("Kkangpae"),
                0,
                GenMemberVoicePool("Kkangpae"),
                false),          
        new Gang("Madrazo",
                GetAliasFromConfig("Madrazo"),
                RelationshipGroups.AmbientGangMadrazo, 
                GenMembersPool("Madrazo"), 
                GenVehicles("Mafia"),
                VehicleColorsPool("Madrazo"), 
                "[]",
                GetBlipColorFromConfig("Madrazo"),
                0,
                GenMemberVoicePool("Madrazo"),
                false),          
        new Gang("Armenian",
                GetAliasFromConfig("Armenian"),
                RelationshipGroups.AmbientGangArmenian, 
                GenMembersPool("Armenian"), 
                GenVehicles("Mafia"),
                VehicleColorsPool("Armenian"), 
                "[]",
                GetBlipColorFromConfig("Armenian"),
                0,
                GenMemberVoicePool("Armenian"),
                false),          
        new Gang("Rednecks",
                GetAliasFromConfig("Rednecks"),
                RelationshipGroups.AmbientGangHillbilly, 
                GenMembersPool("Rednecks"), 
                GenVehicles("Hillbilly"),
                VehicleColorsPool("Rednecks"), 
                "[]",
                GetBlipColorFromConfig("Rednecks"),
                0,
                GenMemberVoicePool("Rednecks"),
                false),          
        new Gang("Default",
                GetAliasFromConfig("Default"),
                RelationshipGroups.Default, 
                GenMembersPool("Default"), 
                GenVehicles("Hillbilly"),
                VehicleColorsPool(""), 
                "[]",
                BlipColor.White,
                0,
                GenMemberVoicePool(""),
                false),          

    ];

    /// <summary>
    /// Must stay declared after Gangs and before AllGangs: field initialisers run in order, and
    /// reading Gangs earlier would find it null. ToDictionary throws on a duplicate name, which
    /// would fail the whole type's initialisation.
    /// </summary>
    private static Dictionary<string, Gang> gangDictionary = Gangs.ToDictionary(g => g.Name, g => g);

    /// <summary>
    /// Holds six of the twelve gangs, in an order different from Gangs. It is built once during
    /// initialisation through the properties below, so it holds the same Gang instances as Gangs.
    /// </summary>
    public static List<Gang> AllGangs =
    [
        Ballas,
        Families,
        Vagos,
        Marabunta,
        Lost,
        Triad,
    ];

    /// <summary>
    /// Each property indexes gangDictionary by a literal name, so renaming or removing an entry in
    /// Gangs makes that property throw KeyNotFoundException when it is read.
    /// </summary>
    public static Gang Vagos => gangDictionary["Vagos"];
    public static Gang Ballas => gangDictionary["Ballas"];
    public static Gang Families => gangDictionary["Families"];
    public static Gang Lost => gangDictionary["Lost"];
    public static Gang Varrios => gangDictionary["Varrios"];
    public static Gang Marabunta => gangDictionary["Marabunta"];
    public static Gang Triad => gangDictionary["Triad"];
    public static Gang Kkangpae => gangDictionary["Kkangpae"];
    public static Gang Madrazo => gangDictionary["Madrazo"];
    public static Gang Armenian => gangDictionary["Armenian"];
    public static Gang Rednecks => gangDictionary["Rednecks"];
    public static Gang Default => gangDictionary["Default"];

    /// <summary>
    /// Scans Gangs in order and returns the first gang whose selected field matches, or null. For
    /// example, FindGangBy(Name, "BALLAS") lowercases both sides and returns Ballas. Because every
    /// gang's blip colour is White, a Color search for White returns Vagos, the first entry.
    /// </summary>
    public static Gang FindGangBy(GangAttribute attribute, object value)
    {
        foreach (var gang in Gangs)
        {
            switch (attribute)
            {
                case GangAttribute.Name:
                    // A value that is not a string becomes null through the as cast, so the
                    // comparison fails instead of throwing.
                    if (gang.Name.ToLower().Equals((value as string)?.ToLower()))
                        return gang;
                    break;
                case GangAttribute.Hash:
                    // The value is passed to Equals as an object, so callers should pass the same
                    // type as Hash, such as a ped's RelationshipGroup.
                    if (gang.Hash.Equals(value))
                        return gang;
                    break;
                case GangAttribute.Alias:
                    // The null-conditional operators plus == true make a null alias or a
                    // non-string value count as no match.
                    if (gang.Alias?.ToLower().Equals((value as string)?.ToLower()) == true)
                        return gang;
                    break;
                case GangAttribute.Color:
                    if (gang.blipColor.Equals(value))
                        return gang;
                    break;
            }
        }
        return null; // Return null if no match is found
    }

    /// <summary>
    /// Visits every ordered pair of distinct gangs, so each pair is set in both directions. With
    /// twelve gangs, that is 12 × 11 = 132 SetRelationship calls.
    /// </summary>
    public static void SetAllGangsNeutral()
    {
        foreach (var gang in Gangs)
        {
            foreach (var gang2 in Gangs)
            {
                if (!ReferenceEquals(gang, gang2))
                {
                    gang.SetRelationship(gang2, Relationship.Neutral);
                }
            }
        }
    }

    /// <summary>
    /// Returns null when the ped's relationship group belongs to no gang in the table.
    /// </summary>
    public static Gang GetPedGang(Ped p) => GangData.FindGangBy(GangAttribute.Hash, p.RelationshipGroup);

    /// <summary>
    /// Returns true only when both the NPC's group and the player character's group resolve to a
    /// gang, and the two results are equal by ==.
    /// </summary>
    public static bool IsPedAndPlayerSameGang(Ped npc)
    {
        Gang gang = GangData.FindGangBy(GangAttribute.Hash, npc.RelationshipGroup);

        if (gang == null)
            return false;


        // Looked up only after the NPC resolves, so a non-gang NPC skips the player lookup.
        Gang gang2 = GangData.FindGangBy(GangAttribute.Hash, Game.Player.Character.RelationshipGroup);
        
        return gang2 != null && gang == gang2;
    }

    /// <summary>
    /// Same rule as IsPedAndPlayerSameGang, applied to two arbitrary peds.
    /// </summary>
    public static bool IsPedAndPedSameGang(Ped npc1, Ped npc2)
    {
        Gang gang = GangData.FindGangBy(GangAttribute.Hash, npc1.RelationshipGroup);
        
        if (gang == null)
            return false;


        Gang gang2 = GangData.FindGangBy(GangAttribute.Hash, npc2.RelationshipGroup);

        return gang2 != null && gang == gang2;
    }

    /// <summary>
    /// Compares the ped's group with each Hash using ==, including the Default entry's hash. It
    /// returns on the first match.
    /// </summary>
    public static bool IsPedGangMember(Ped npc)
    {
        foreach (var gang in Gangs)
        {
            if (npc.RelationshipGroup == gang.Hash)
                return true;
        }
        return false;
    }

    /// <summary>
    /// False when the ped belongs to no gang, even when the gang argument is null.
    /// </summary>
    public static bool IsPedAndGangSame(Ped npc, Gang gang)
    {
        var g = FindGangBy(GangAttribute.Hash, npc.RelationshipGroup);

        return g != null && g == gang;
    }


    /// <summary>
    /// Short-circuits in order: the police-vehicle check first, then the COP and ARMY group hashes.
    /// Each hash is recomputed through GET_HASH_KEY on every call.
    /// </summary>
    public static bool IsPedCop(Ped npc) => 
        SafeNative.Call<bool>(Hash.IS_PED_IN_ANY_POLICE_VEHICLE, npc) ||
        npc.RelationshipGroup == SafeNative.Call<int>(Hash.GET_HASH_KEY, "COP") ||
        npc.RelationshipGroup == SafeNative.Call<int>(Hash.GET_HASH_KEY, "ARMY");
    /// <summary>
    /// Unlike FindGangBy's Name mode, this comparison is case-sensitive. A miss returns a newly
    /// constructed RelationshipGroup instead of null.
    /// </summary>
    public static RelationshipGroup HashByName(string gangName)
    {
        foreach (var gang in Gangs)
        {
            if(gang.Name.Equals(gangName))
                return gang.Hash;
        }
        return new RelationshipGroup();
    }

    /// <summary>
    /// Exact Hash.Equals match against each gang in order; null when no gang has this hash.
    /// </summary>
    public static string NameByHash(RelationshipGroup hash)
    {
        foreach (var gang in Gangs)
        {
            if (gang.Hash.Equals(hash))
                return gang.Name;
        }
        return null;
    }
    /// <summary>
    /// Returns a nullable int so callers can tell a missing gang (null) from any gang's stored
    /// HudColor value.
    /// </summary>
    public static int? HudColorByHash(RelationshipGroup hash)
    {
        foreach (var gang in Gangs)
        {
            if (gang.Hash.Equals(hash))
                return gang.HudColor;
        }
        return null;
    }


    /// <summary>
    /// Builds a new list for each call, so one gang's pool can be changed without affecting
    /// another. Each pool starts with the same six colours, and config colours are appended without
    /// removing duplicates. Since the config returns nothing, every gang currently gets exactly
    /// those six.
    /// </summary>
    private static List<VehicleColor> VehicleColorsPool(string gangName)
    {
        var defaultColors = new List<VehicleColor>
        {
            VehicleColor.MetallicBlack,
            VehicleColor.BrushedBlackSteel,
            VehicleColor.MetallicBlackSteel,
            VehicleColor.MetallicCreme,
            VehicleColor.MetallicWhite,
            VehicleColor.MetallicMidnightSilver,
        };

        var resultColors = new List<VehicleColor>(defaultColors);
        var additionalColors = GetVehicleColorsFromConfig(gangName);

        resultColors.AddRange(additionalColors);

        return resultColors;
    }

    /// <summary>
    /// Each call returns a new list. Names with no arm, including "Default", get an empty pool, so
    /// code that picks a random member from it gets nothing.
    /// </summary>
    private static List<PedHash> GenMembersPool(string gangName) => gangName switch {
        "Vagos" => [
            PedHash.MexGoon01GMY,
            PedHash.MexGoon02GMY,
            PedHash.MexGoon03GMY,
            PedHash.Vagos01GFY
        ],
        "Ballas" => [
            PedHash.BallaEast01GMY,
            PedHash.BallaOrig01GMY,
            PedHash.BallaSout01GMY,
            PedHash.Ballas01GFY
        ],
        "Families" => [
            PedHash.Famfor01GMY,
            PedHash.Famdnf01GMY,
            PedHash.Famca01GMY,
            PedHash.Families01GFY
        ],
        "Lost" => [
            PedHash.Lost01GMY,
            PedHash.Lost02GMY,
            PedHash.Lost03GMY,
            PedHash.Lost01GFY
        ],
        "Varrios" => [
            PedHash.Azteca01GMY
        ],
        "Marabunta" => [
            PedHash.SalvaGoon01GMY,
            PedHash.SalvaGoon02GMY,
            PedHash.SalvaGoon03GMY
        ],
        "Triad" => [
            PedHash.ChiGoon01GMM,
            PedHash.ChiGoon02GMM
        ],
        "Kkangpae" => [
            PedHash.KorBoss01GMM,
            PedHash.KorLieut01GMY,
            PedHash.Korean01GMY,
            PedHash.Korean02GMY
        ],
        "Madrazo" => [
            PedHash.PoloGoon01GMY,
            PedHash.PoloGoon02GMY
        ],
        "Armenian" => [
            PedHash.ArmBoss01GMM,
            PedHash.ArmLieut01GMM,
            PedHash.ArmGoon01GMM,
            PedHash.ArmGoon02GMY
        ],
        "Rednecks" => [
            PedHash.Hillbilly01AMM,
            PedHash.Hillbilly02AMM
        ],
        _ => new List<PedHash>()
    };

    /// <summary>
    /// Varrios reuses the same voice names as Vagos. Any name without an arm, such as the one
    /// Default passes, gets an empty list.
    /// </summary>
    private static List<string> GenMemberVoicePool(string gangName) => gangName switch
    {
        "Vagos" => [
            "G_M_Y_MEXGOON_01_LATINO_MINI_01",
            "G_M_Y_MEXGOON_01_LATINO_MINI_02",
            "G_M_Y_MEXGOON_02_LATINO_MINI_01",
            "G_M_Y_MEXGOON_02_LATINO_MINI_02",
            "G_M_Y_MEXGOON_03_LATINO_MINI_01",
            "G_M_Y_MEXGOON_03_LATINO_MINI_03"
        ],
        "Ballas" => [
            "G_M_Y_BALLAEAST_01_BLACK_FULL_01",
            "G_M_Y_BALLAEAST_01_BLACK_FULL_02",
            "G_M_Y_BALLAORIG_01_BLACK_FULL_01",
            "G_M_Y_BALLAORIG_01_BLACK_FULL_02",
            "G_M_Y_BALLASOUT_01_BLACK_FULL_01",
            "G_M_Y_BALLASOUT_01_BLACK_FULL_02"
        ],
        "Families" => [
            "G_M_Y_FAMCA_01_BLACK_FULL_01",
            "G_M_Y_FAMCA_01_BLACK_FULL_02",
            "G_M_Y_FAMDNF_01_BLACK_FULL_01",
            "G_M_Y_FAMDNF_01_BLACK_FULL_02",
            "G_M_Y_FAMFOR_01_BLACK_FULL_01",
            "G_M_Y_FAMFOR_01_BLACK_FULL_02"
        ],
        "Lost" => [
            "G_M_Y_LOST_01_BLACK_FULL_01",
            "G_M_Y_LOST_01_BLACK_FULL_02",
            "G_M_Y_LOST_01_WHITE_FULL_01",
            "G_M_Y_LOST_02_LATINO_FULL_01",
            "G_M_Y_LOST_02_LATINO_FULL_02",
            "G_M_Y_LOST_02_WHITE_FULL_01",
        ],
        "Varrios" => [
            "G_M_Y_MEXGOON_01_LATINO_MINI_01",
            "G_M_Y_MEXGOON_01_LATINO_MINI_02",
            "G_M_Y_MEXGOON_02_LATINO_MINI_01",
            "G_M_Y_MEXGOON_02_LATINO_MINI_02",
            "G_M_Y_MEXGOON_03_LATINO_MINI_01",
            "G_M_Y_MEXGOON_03_LATINO_MINI_03"
        ],
        "Marabunta" => [
            "G_M_Y_SALVAGOON_01_SALVADORIAN_MINI_01",
            "G_M_Y_SALVAGOON_01_SALVADORIAN_MINI_02",
            "G_M_Y_SALVAGOON_01_SALVADORIAN_MINI_03",
            "G_M_Y_SALVAGOON_02_SALVADORIAN_MINI_01",
            "G_M_Y_SALVAGOON_02_SALVADORIAN_MINI_03",
            "G_M_Y_SALVAGOON_03_SALVADORIAN_MINI_01"
        ],
        "Triad" => [
            "G_M_M_CHIGOON_01_CHINESE_MINI_01",
            "G_M_M_CHIGOON_01_CHINESE_MINI_02",
            "G_M_M_CHIGOON_02_CHINESE_MINI_01",
            "G_M_M_CHIGOON_02_CHINESE_MINI_02"
        ],
        "Kkangpae" => [
            "G_M_M_KORBOSS_01_KOREAN_MINI_01",
            "G_M_Y_KOREAN_01_KOREAN_MINI_01",
            "G_M_Y_KOREAN_01_KOREAN_MINI_02",
            "G_M_Y_KOREAN_02_KOREAN_MINI_01",
            "G_M_Y_KOREAN_02_KOREAN_MINI_02",
            "G_M_Y_KOLIEUT_01_KOREAN_MINI_01",
            "G_M_Y_KOLIEUT_01_KOREAN_MINI_02",
            "G_M_M_KORBOSS_01_KOREAN_MINI_02"
        ],
        "Madrazo" => [
            "G_M_Y_POLOGOON_01_LATINO_MINI_01",
            "G_M_Y_POLOGOON_01_LATINO_MINI_02",
        ],
        "Armenian" => [
            "G_M_M_ARMBOSS_01_WHITE_ARMENIAN_MINI_01",
            "G_M_M_ARMBOSS_01_WHITE_ARMENIAN_MINI_01",
            "G_M_M_ARMLIEUT_01_WHITE_ARMENIAN_MINI_01",
            "G_M_M_ARMLIEUT_01_WHITE_ARMENIAN_MINI_02",
            "G_M_Y_ARMGOON_02_WHITE_ARMENIAN_MINI_01",
            "G_M_Y_ARMGOON_02_WHITE_ARMENIAN_MINI_02"
        ],
        "Rednecks" => [
            "A_M_M_HILLBILLY_01_WHITE_MINI_01",
            "A_M_M_HILLBILLY_01_WHITE_MINI_02",
            "A_M_M_HILLBILLY_01_WHITE_MINI_03",
            "A_M_M_HILLBILLY_02_WHITE_MINI_01",
            "A_M_M_HILLBILLY_02_WHITE_MINI_02",
            "A_M_M_HILLBILLY_02_WHITE_MINI_03",
            "A_M_M_HILLBILLY_02_WHITE_MINI_04",
        ],
        _ => new List<string>()
    };

    /// <summary>
    /// Keyed by vehicle type, not gang name, so several gangs share one set. The unchecked casts
    /// add raw hashes that have no named enum member, and one of them appears in both the Ghetto
    /// and Mafia sets.
    /// </summary>
    private static List<VehicleHash> GenVehicles(string gangType) => gangType switch {
        "Ghetto" => [
            VehicleHash.Voodoo,
            unchecked((VehicleHash)0xE478B977),
            VehicleHash.Greenwood,
            VehicleHash.Buccaneer2,
            VehicleHash.Blade,
            VehicleHash.Cavalcade,
            VehicleHash.Cavalcade2,
            unchecked((VehicleHash)0xF06C29C7),
            VehicleHash.Virgo3,
            VehicleHash.Faction,
            VehicleHash.Chino2,
        ],
        "Mafia" => [
            VehicleHash.Cognoscenti,
            VehicleHash.Schafter2,
            VehicleHash.Washington,
            VehicleHash.Granger,
            unchecked((VehicleHash)0xF06C29C7),
        ],
        "Hillbilly" => [
            VehicleHash.BfInjection,
            VehicleHash.RancherXL,
            VehicleHash.Rebel,
            VehicleHash.Emperor2,
            VehicleHash.Sanchez,
        ],
        "Biker" => [
            VehicleHash.Slamvan2,
            VehicleHash.Hexer,
            VehicleHash.Daemon
        ],
        _ => new List<VehicleHash>()
    };
}
