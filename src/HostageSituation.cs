/*
 * Stages a hostage standoff at one of two hand-placed street sites: armed attackers in cover, a
 * SWAT squad with a riot van and barriers, and hostages held in place. Perform finds the encounter
 * for a location and sets up two distance watchers. One ends the event if the player moves past
 * 200 units, and the other calls Scenario once the player comes within 120. Scenario spawns and
 * configures every actor, then chains GlobalAsync watchers that react to the player joining or
 * declining the SWAT leader, fade the enemy blips, and detect when the attackers are beaten. The
 * ped sets, props, swatTeamLeader and CurrentEncounter are shared fields that these watchers read
 * long after Scenario returns, and the last watcher releases the scene once InProgress turns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public class HostageSituation : DynamicEventBase
{
    /// <summary>
    /// Describes one hostage site and is built only in the HostageSituation constructor. Every
    /// collection is stored exactly as passed in, and the properties have getters only, so an
    /// encounter's layout does not change after construction.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        /// <summary>
        /// Scenario spawns one attacker for each entry, in the order the set enumerates them.
        /// </summary>
        public HashSet<ActorData> AttackerInfo { get; }
        /// <summary>
        /// Enumeration order matters here, because the entry that LastOrDefault returns becomes the
        /// squad leader in Scenario.
        /// </summary>
        public HashSet<ActorData> SwatInfo { get; }
        /// <summary>
        /// One hostage is placed on each position, and every hostage faces HostageHeading.
        /// </summary>
        public HashSet<Vector3> HostagePositions { get; }
        /// <summary>
        /// Keyed by position, with the heading as the value. Scenario reads only the first entry,
        /// so a second van listed here would not be spawned.
        /// </summary>
        public Dictionary<Vector3, float> PoliceVanPosition { get; }
        public float HostageHeading { get; }
        /// <summary>
        /// Each key is a barrier position and each value is its heading. An empty dictionary, as in
        /// the second encounter, spawns no barriers.
        /// </summary>
        public Dictionary<Vector3, float> BarrierPositions { get; }

        public EventEncounter(
            string id,
            Vector3 location,
            HashSet<ActorData> AttackerInfo,
            HashSet<ActorData> SwatInfo,
            HashSet<Vector3> HostagePositions,
            float hostageHeading,
            Dictionary<Vector3, float> policeVanPosition,
            Dictionary<Vector3, float> BarrierPositions
        ) : base(id, location, 0f)
        {
            this.AttackerInfo = AttackerInfo;
            this.SwatInfo = SwatInfo;
            this.HostagePositions = HostagePositions;
            HostageHeading = hostageHeading;
            PoliceVanPosition = policeVanPosition;
            this.BarrierPositions = BarrierPositions;
        }
        /// <summary>
        /// Spawn data for one attacker or SWAT member. Scenario reads UseCover and FightingDistance
        /// only for attackers; SWAT members get their position and heading from it.
        /// </summary>
        public class ActorData(
            Vector3 position,
            bool useCover,
            WeaponHash weapon = WeaponHash.Pistol,
            float heading = 0f,
            float fightingDistance = 10f,
            bool fightOnlyWhenSeePlayer = true
        )
        {
            public Vector3 Position { get; } = position;
            public bool UseCover { get; } = useCover;
            public WeaponHash Weapon { get; } = weapon;
            public float Heading { get; } = heading;
            public float FightingDistance { get; } = fightingDistance;
            public bool FightOnlyWhenSeePlayer { get; } = fightOnlyWhenSeePlayer;
        }
    }

    public override string Name => nameof(HostageSituation);
    private EventEncounter CurrentEncounter;
    int FailuresToStart = 0;
    private bool customKeeper = false;
    public override float MaxTriggerDistance { get; } = 400f;
    public override float MinTriggerDistance { get; } = 60f;
    /// <summary>
    /// Live peds of the current run. Scenario clears these sets before spawning, and the watchers
    /// it registers keep reading them until the final cleanup.
    /// </summary>
    private HashSet<Ped> attackers = [];
    private HashSet<Ped> swatMembers = [];
    /// <summary>
    /// The one SWAT member that carries the join or decline interaction. Both answer watchers and
    /// the fleeing-bystander loop rely on it being set while the squad is spawned.
    /// </summary>
    private Ped swatTeamLeader;
    private HashSet<Ped> hostages = [];
    /// <summary>
    /// Models used for a hostage when no living bystander is close enough to be taken. One is
    /// picked at random for each hostage that has to be spawned.
    /// </summary>
    private HashSet<PedHash> PossibleHostageModels = [
        (PedHash)664399832, unchecked((PedHash)(-912318012)), (PedHash)826475330,
        unchecked((PedHash)(-1280051738)), (PedHash)435429221, (PedHash)1264851357,
        (PedHash)1561705728, (PedHash)835315305
    ];
    /// <summary>
    /// Barriers spawned for the current run. They are not given to GarbageCleaner and are only
    /// released in the final cleanup.
    /// </summary>
    private HashSet<Prop> props = [];

    /// <summary>
    /// Registers the two hand-placed encounters. The second gives its attackers a 25-unit fighting
    /// distance instead of 10, has five hostage spots instead of four, and has no barriers.
    /// </summary>
    public HostageSituation(int interval) : base(interval)
    {
        HashSet<EventEncounter> encounters =
        [
            new EventEncounter(
                "HostageSituation-1",
                new Vector3(-289.7927f, -331.9193f, 18.28821f),
                [
                    new EventEncounter.ActorData(new Vector3(-260.0345f, -301.2502f, 21.62636f), true, WeaponHash.SMGMk2, 237.4652f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-251.1673f, -296.6607f, 21.62641f), true, WeaponHash.AssaultRifle, 184.3291f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-278.5421f, -312.5194f, 18.07692f), true, WeaponHash.PumpShotgunMk2, 0f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-298.0426f, -335.4321f, 18.29771f), true, WeaponHash.RevolverMk2, 0f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-271.7942f, -309.0552f, 18.29001f), true, WeaponHash.SMG, 0f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-296.0023f, -324.1899f, 17.24583f), true, WeaponHash.AssaultrifleMk2, 180f, 10f, true)
                ],
                [
                    new EventEncounter.ActorData(new Vector3(-241.8731f, -330.7433f, 29.97095f), false, WeaponHash.BullpupRifleMk2, 199.2445f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-241.8731f, -331.3539f, 29.97478f), false, WeaponHash.BullpupRifleMk2, 199.2445f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-241.8731f, -332.1947f, 29.97501f), false, WeaponHash.BullpupRifleMk2, 199.2445f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-241.415f, -333.8618f, 29.97668f), false, WeaponHash.BullpupRifleMk2, 99.00552f, 10f, true)
                ],
                [
                    new Vector3(-302.8659f, -331.3806f, 18.28813f),
                    new Vector3(-304.8659f, -332.3806f, 18.28813f),
                    new Vector3(-306.8659f, -333.3806f, 18.28813f),
                    new Vector3(-306.8659f, -329.3806f, 18.28813f)
                ],
                275.7575f,
                new Dictionary<Vector3, float>
                {
                    { new Vector3(-254.6969f, -334.9917f, 29.52156f), 188.1414f }
                },
                new Dictionary<Vector3, float>
                {
                    { new Vector3(-246.4071f, -336.412f, 29.9751f), 359.5085f },
                    { new Vector3(-243.608f, -336.1539f, 29.97671f), 16.26448f }
                }
            ),
            new EventEncounter(
                "HostageSituation-2",
                new Vector3(-1188.16f, -502.0535f, 36.41761f),
                [
                    new EventEncounter.ActorData(new Vector3(-1203.165f, -491.9452f, 38.78644f), true, WeaponHash.AssaultRifle, 228.0581f, 25f, false),
                    new EventEncounter.ActorData(new Vector3(-1172.373f, -501.6318f, 40.07994f), true, WeaponHash.MiniSMG, 148.8954f, 25f, false),
                    new EventEncounter.ActorData(new Vector3(-1172.803f, -523.6303f, 30.37003f), true, WeaponHash.DoubleBarrelShotgun, 344.9188f, 25f, false),
                    new EventEncounter.ActorData(new Vector3(-1196.98f, -512.9111f, 35.56617f), true, WeaponHash.SMGMk2, 224.3687f, 25f, false),
                    new EventEncounter.ActorData(new Vector3(-1189.662f, -498.4346f, 35.95861f), true, WeaponHash.SMGMk2, 199.344f, 25f, false),
                    new EventEncounter.ActorData(new Vector3(-1181.275f, -526.3148f, 40.79877f), true, WeaponHash.SMGMk2, 244.1519f, 25f, false)
                ],
                [
                    new EventEncounter.ActorData(new Vector3(-1139.281f, -518.8885f, 33.28304f), false, WeaponHash.BullpupRifleMk2, 112.4506f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-1137.609f, -518.8551f, 33.44832f), false, WeaponHash.BullpupRifleMk2, 106.3858f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-1136.641f, -517.7154f, 33.58747f), false, WeaponHash.BullpupRifleMk2, 106.8178f, 10f, true),
                    new EventEncounter.ActorData(new Vector3(-1134.473f, -517.952f, 33.52967f), false, WeaponHash.BullpupRifleMk2, 251.2778f, 10f, true)
                ],
                [
                    new Vector3(-1176.356f, -482.1217f, 35.77205f),
                    new Vector3(-1177.831f, -483.1002f, 35.78858f),
                    new Vector3(-1179.104f, -483.9439f, 35.8069f),
                    new Vector3(-1174.959f, -483.6249f, 35.62066f),
                    new Vector3(-1177.011f, -485.0442f, 35.54069f)
                ],
                210.6017f,
                new Dictionary<Vector3, float>
                {
                    { new Vector3(-1105.969f, -511.7231f, 34.85828f), 77.27916f }
                },
                new Dictionary<Vector3, float>()
            )
        ];
        // The base class stores encounters under its own EventEncounter type, so each one is
        // upcast here, and Perform casts it back.
        _encounters = encounters.Cast<DynamicEventBase.EventEncounter>().ToHashSet();
    }

    /// <summary>
    /// Entry point for a triggered event at a location. No peds are created here; spawning waits
    /// until the player is close enough for Scenario to run.
    /// </summary>
    public override void Perform(EventContext context, Vector3 location)
    {
        // The as-cast gives null both when no encounter matches the location and when the match is
        // not this class's EventEncounter. Either way the event does not start.
        CurrentEncounter = GetEncounterData(location) as EventEncounter;

        if (CurrentEncounter == null)
        {
            InProgress = false;
            return;
        }

        InProgress = true;
        LastLocation = location;
        Blip eventBlip = null;

        // When the config turns event blips off, no blip is created and eventBlip stays null.
        if (!Config.DynamicEvents.DisableBlips)
        {
            eventBlip = HandleEventBlip(location, context, BlipSprite.Hostage);
        }

        // Dynamic Event Cancel -> distance out of range
        GlobalAsync.AddAsyncEvent(
            new ContinuousAsyncEvent(
                () => Game.Player.Character.Position.DistanceTo(location) <= 200f,
                () =>
                {
                },
                () =>
                {
                    // Clearing InProgress here is what the last watcher in Scenario waits for
                    // before tearing the scene down. A player leaving the range therefore also
                    // ends a scene that is already running.
                    InProgress = false;
                }
            )
        );
        // The condition holds while the player stays at least 120 units from the location.
        // Scenario runs in the exit delegate, so the scene is spawned only after the player has
        // come inside that distance.
        GlobalAsync.AddAsyncEvent(
            new ContinuousAsyncEvent(
                () => Game.Player.Character.Position.DistanceTo(location) >= 120f,
                () =>
                {
                },
                () =>
                {
                    Scenario(context);
                }
            )
        );

    }

    /// <summary>
    /// Builds the scene for CurrentEncounter and sets up all later behaviour, so Perform must have
    /// assigned CurrentEncounter first. Attackers are spawned before the hostages because hostage
    /// selection searches around a random attacker.
    /// </summary>
    private void Scenario(EventContext context)
    {
        // Peds and props of an earlier encounter are not carried into this one.
        attackers.Clear();
        swatMembers.Clear();
        hostages.Clear();
        props.Clear();
        SecurityCameras.Suppress = true;
        foreach (EventEncounter.ActorData attackerInfo in CurrentEncounter.AttackerInfo)
        {
            // Attackers use InternalModels.HumanPed, the hostile relationship group and 50
            // accuracy, and each gets the weapon named in its ActorData with 100 rounds.
            Ped attacker = ImmersifyII.CreatePed(InternalModels.HumanPed, attackerInfo.Position, attackerInfo.Heading);
            Blip blip = attacker.AddBlip();
            blip.Sprite = BlipSprite.Enemy;
            blip.Color = BlipColor.Red;
            // Each attacker blip starts fully transparent. The fade watcher at the end of Scenario
            // makes it visible only while the attacker is in the player's field of view.
            blip.Alpha = 0;
            blip.Scale = 0.5f;
            GarbageCleaner.AddBlip(blip, GarbageCleaner.BlipTypes.Default);
            attackers.Add(attacker);
            attacker.BlockPermanentEvents = true;
            attacker.Accuracy = 50;
            attacker.RelationshipGroup = RelationshipGroups.HatesPlayer;
            attacker.Weapons.Give(attackerInfo.Weapon, 100, true, true);
            // Up to one bystander within 30 units per attacker is moved to a random spot within 10
            // units of that attacker, killed, and given a fall damage pack so it reads as a
            // casualty. Because a killed ped fails IsAlive, the next attacker's search cannot pick
            // the same body.
            Ped nearbyPed = World.GetNearbyPeds(attacker, 30).FirstOrDefault(h => !hostages.Contains(h) && !attackers.Contains(h) && h.IsAlive && h.IsHuman && h != Game.Player.Character && !swatMembers.Contains(h));
            if (nearbyPed != null)
            {
                nearbyPed.Position = attacker.Position.Around(10f);
                nearbyPed.Kill();
                SafeNative.Call(Hash.APPLY_PED_DAMAGE_PACK, nearbyPed, "Fall", 100, 100);
            }
            if (attackerInfo.UseCover)
            {
                // For cover users, AlwaysKeepTask and the config flag keep the cover task from
                // being dropped. The cover is sought from a random point within 5 units of the
                // attacker, so the direction differs each run.
                attacker.AlwaysKeepTask = true;
                SafeNative.Call(
                    Hash.SET_PED_CONFIG_FLAG,
                    attacker.Handle,
                    0,
                    true
                );
                Vector3 coverOffsetAdjustment = attacker.Position.Around(5f);
                SafeNative.Call(
                    Hash.TASK_SEEK_COVER_FROM_POS,
                    attacker,
                    coverOffsetAdjustment.X,
                    coverOffsetAdjustment.Y,
                    coverOffsetAdjustment.Z,
                    -1
                );
            }
            // This condition holds while the player is at least FightingDistance away and the
            // attacker cannot see the player. Once either changes, the attacker is ordered to
            // fight the player. With the first site's distance of 10, an unseen player 12 units
            // away leaves the attacker in cover, while 9 units away starts the fight.
            GlobalAsync.AddAsyncEvent(
                new ContinuousAsyncEvent(
                    () => attacker.Position.DistanceTo(Game.Player.Character.Position) >= attackerInfo.FightingDistance && !attacker.CanSeePlayer(),
                    () =>
                    {
                    },
                    () =>
                    {
                        attacker.Task.FightAgainst(Game.Player.Character);
                    },
                    500
                )
            );
        }
        // Add Police Van
        Vector3 policeVanPos = CurrentEncounter.PoliceVanPosition.First().Key;
        // Only the first van entry is used, as noted on PoliceVanPosition.
        float policeVanHeading = CurrentEncounter.PoliceVanPosition.First().Value;

        // The van is locked for the player and handed to GarbageCleaner. Its siren is switched on
        // but set silent.
        Vehicle policeVan = World.CreateVehicle(VehicleHash.Riot, policeVanPos, policeVanHeading);
        policeVan.LockStatus = VehicleLockStatus.LockedForPlayer;
        GarbageCleaner.AddEntity(policeVan);
        policeVan.IsSirenActive = true;
        policeVan.IsSirenSilent = true;

        // Add Barriers
        Model barrierModel = new("prop_barrier_work05");
        foreach (KeyValuePair<Vector3, float> entry in CurrentEncounter.BarrierPositions)
        {
            // Each barrier gets its heading from the dictionary value and is tracked in props so
            // the final watcher can release it.
            Prop barrier = World.CreateProp(barrierModel, entry.Key, true, true);
            barrier.Heading = entry.Value;
            props.Add(barrier);
        }

        // Add Swat members
        foreach (EventEncounter.ActorData swatData in CurrentEncounter.SwatInfo)
        {
            // Every SWAT member gets the same model and rifle, the COP relationship group, and a
            // looping armed idle animation. Only the leader differs after this loop.
            Ped swat = ImmersifyII.CreatePed(PedHash.Swat01SMY, swatData.Position, swatData.Heading);
            Blip blip = swat.AddBlip();
            blip.Sprite = BlipSprite.PoliceOfficer;
            blip.Alpha = 250;
            blip.Scale = 0.2f;
            GarbageCleaner.AddBlip(blip, GarbageCleaner.BlipTypes.Default);
            swatMembers.Add(swat);
            swat.Weapons.Give(WeaponHash.BullpupRifle, 100, true, true);
            swat.BlockPermanentEvents = true;
            swat.RelationshipGroup = RelationshipGroups.COP;
            swat.Task.PlayAnimation(
                animDictionary: "move_action@p_m_zero@armed@2h_short@idle@high_energy@a",
                animationName: "idle",
                speed: 8.0f,
                duration: -1,
                flag: AnimationFlags.Loop
            );
            // scenario_dummy_ped and ableToInteract are custom-data flags read outside this file.
            // CanBeTargetted false keeps the player from aiming at the squad while the standoff is
            // on.
            swat.SetCustomData("scenario_dummy_ped", true);
            swat.SetCustomData("ableToInteract", false);
            swat.CanBeTargetted = false;
            swat.Weapons.Give(WeaponHash.BullpupRifle, 100, true, true);
            // Compared by reference, the ActorData that LastOrDefault yields from the set becomes
            // the leader. That member gets the join and decline labels, a SWAT voice and a larger
            // blue standard blip, while the others keep small police blips.
            if (CurrentEncounter.SwatInfo.LastOrDefault() == swatData)
            {
                swat.SetCustomData("playerInteracted", false);
                swat.SetCustomData("playerDeclined", false);
                swat.SetCustomData("playerCanDecline", true);
                swat.SetCustomData("customInteractionLabel", "Join the team");
                swat.SetCustomData("customDeclineLabel", "Go alone");
                swat.SetCustomData("ableToInteract", true);
                swat.Voice = "S_M_Y_SWAT_01_FULL_01";
                swatTeamLeader = swat;
                blip.Sprite = BlipSprite.Standard;
                blip.Scale = 0.5f;
                blip.Color = BlipColor.Blue;
                // When the player first comes within 25 units, the leader starts waving, shows a
                // subtitle and plays a pinned-down line.
                GlobalAsync.AddAsyncEvent(
                    new ContinuousAsyncEvent(
                        () => swat.Position.DistanceTo(Game.Player.Character.Position) >= 25f,
                        () =>
                        {

                        },
                        () =>
                        {
                            swat.Task.PlayAnimation(
                                animDictionary: "anim@amb@waving@male",
                                animationName: "ground_wave",
                                speed: 8.0f,
                                duration: -1,
                                flag: AnimationFlags.Loop
                            );
                            Screen.ShowSubtitle("Hey! Over here!", duration: 2000);
                            swat.PlaySpeechWithDelayedQueue("PINNED_DOWN");
                        },
                        500
                    )
                );
                // Within 8 units the leader briefs the player with a subtitle, holds the end frame
                // of a freeze gesture, and asks to be covered.
                GlobalAsync.AddAsyncEvent(
                    new ContinuousAsyncEvent(
                        () => swat.Position.DistanceTo(Game.Player.Character.Position) >= 8f,
                        () =>
                        {

                        },
                        () =>
                        {
                            Screen.ShowSubtitle("We got a hostage situation! Help us clean the mess", duration: 2000);
                            swat.Task.PlayAnimation(
                                animDictionary: "swat",
                                animationName: "freeze",
                                speed: 8.0f,
                                duration: -1,
                                flag: AnimationFlags.StayInEndFrame
                            );
                            swat.PlaySpeechWithDelayedQueue("COVER_ME");
                        },
                        500
                    )
                );
            }
        }
        // Waits until the interaction code sets playerDeclined on the leader. The player then says
        // no, and a nested watcher delays the leader's response until that speech ends. The whole
        // squad then loses its blips and can no longer be interacted with.
        GlobalAsync.AddAsyncEvent(
            new ContinuousAsyncEvent(
                () => !swatTeamLeader.GetCustomDataAsBool("playerDeclined"),
                () =>
                {
                },
                () =>
                {
                    Game.Player.Character.PlayAmbientSpeech(SpeechLabels.GenericNo);
                    GlobalAsync.AddAsyncEvent(
                        new ContinuousAsyncEvent(
                            () => Game.Player.Character.IsAmbientSpeechPlaying,
                            () =>
                            {
                            },
                            () =>
                            {
                                swatTeamLeader.Task.StandStill(-1);
                                Screen.ShowSubtitle("You're nuts, it's a suicidal mission!", duration: 5000);
                                swatTeamLeader.PlaySpeechWithDelayedQueue(SpeechLabels.GenericShockedMed);
                                foreach (Ped p in swatMembers)
                                {
                                    // AttachedBlip may be null, for example after an earlier
                                    // deletion, so it is checked before Delete.
                                    Blip blip = p.AttachedBlip;
                                    p.SetCustomData("ableToInteract", false);
                                    if (blip != null)
                                    {
                                        blip.Delete();
                                    }
                                }
                            },
                            500
                        )
                    );

                },
                500
            )
        );

        // Waits until the interaction code sets playerInteracted on the leader. The player answers
        // yes, and the leader's blip shrinks back to the small police icon the rest of the squad
        // uses.
        GlobalAsync.AddAsyncEvent(
            new ContinuousAsyncEvent(
                () => !swatTeamLeader.GetCustomDataAsBool("playerInteracted"),
                () =>
                {
                },
                () =>
                {
                    Game.Player.Character.PlayAmbientSpeech(SpeechLabels.GenericYes);
                    Blip blip = swatTeamLeader.AttachedBlip;
                    blip.Scale = 0.2f;
                    blip.Sprite = BlipSprite.PoliceOfficer;

                    GlobalAsync.AddAsyncEvent(
                        new ContinuousAsyncEvent(
                            () => Game.Player.Character.IsAmbientSpeechPlaying,
                            () =>
                            {
                            },
                            () =>
                            {
                                // Played once the player's yes line has finished, so the leader's
                                // move-in gesture and speech do not overlap it.
                                swatTeamLeader.Task.PlayAnimation(
                                    animDictionary: "swat",
                                    animationName: "go_fwd",
                                    speed: 8.0f,
                                    duration: -1,
                                    flag: AnimationFlags.Loop
                                );
                                swatTeamLeader.PlaySpeechWithDelayedQueue("MOVE_IN");
                                // follow player and fight with weapon
                                GlobalAsync.AddAsyncEvent(
                                    new DelayedAsyncEvent(
                                        1500,
                                        () =>
                                        {
                                            foreach (Ped swat in swatMembers)
                                            {
                                                swat.Task.ClearAll();
                                                int playerGroup = SafeNative.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player);
                                                SafeNative.Call(Hash.SET_PED_AS_GROUP_MEMBER, swat, playerGroup);
                                                PedGroup pedGroup = Game.Player.Character.PedGroup;
                                                pedGroup.Add(swat, false);
                                                swat.Task.FightAgainstHatedTargets(100);
                                                SafeNative.Call(Hash.SET_PED_CONFIG_FLAG, swat.Handle, 5, true);
                                                SafeNative.Call(Hash.SET_PED_CONFIG_FLAG, swat.Handle, 46, true);
                                                SafeNative.Call(Hash.SET_PED_CONFIG_FLAG, swat.Handle, 0, true);
                                            }
                                        }
                                    )
                                );
                            },
                            500
                        )
                    );
                },
                200
            )
        );

        // Runs once per hostage position, giving four hostages at the first site and five at the
        // second.
        foreach (Vector3 hostagePosition in CurrentEncounter.HostagePositions)
        {
            // The search starts around a random attacker, so an existing living bystander within
            // 30 units can be taken hostage. A new ped is spawned from PossibleHostageModels only
            // when nobody qualifies.
            Ped attacker = attackers.ElementAt(Util.RandomInt(attackers.Count));
            Ped ped = World.GetNearbyPeds(attacker, 30).FirstOrDefault(h => !hostages.Contains(h) && !attackers.Contains(h) && h.IsAlive && h.IsHuman && h != Game.Player.Character && !swatMembers.Contains(h));
            if (ped == null)
            {
                PedHash randomPedHash = PossibleHostageModels.ElementAt(Util.RandomInt(PossibleHostageModels.Count));
                ped = ImmersifyII.CreatePed(randomPedHash, hostagePosition, 0f);
            }

            if (ped != null)
            {
                ped.BlockPermanentEvents = true;
                // Tasks are cleared immediately so a reused bystander stops at once and plays the
                // looping hands-up busted idle.
                ped.Task.ClearAllImmediately();
                ped.Task.PlayAnimation(
                    animDictionary: "random@arrests@busted",
                    animationName: "idle_a",
                    speed: 8.0f,
                    duration: -1,
                    flag: AnimationFlags.Loop
                );
                Blip blip = ped.AddBlip();
                // Each hostage blip shows a GPS route, which guides the player toward the
                // hostages.
                blip.ShowRoute = true;
                blip.Scale = 0.5f;
                blip.Color = (BlipColor)53;
                GarbageCleaner.AddBlip(blip, GarbageCleaner.BlipTypes.Default);
                // The hostage is registered with GarbageCleaner whether it was spawned or taken
                // from the street.
                GarbageCleaner.AddEntity(ped);
                // The position and heading are set after the animation starts, so a reused
                // bystander is teleported from wherever it stood onto the hostage spot.
                ped.Position = hostagePosition;
                ped.Heading = CurrentEncounter.HostageHeading;
                hostages.Add(ped);
            }
        }

        // Everyone else within 50 units of the first attacker drops their tasks and flees from it.
        // The leader plays a frightened line once for each fleeing ped.
        foreach (Ped fleeingPed in World.GetNearbyPeds(attackers.FirstOrDefault(), 50f))
        {
            if (fleeingPed == Game.Player.Character || attackers.Contains(fleeingPed) || hostages.Contains(fleeingPed) || swatMembers.Contains(fleeingPed))
                continue;
            fleeingPed.Task.ClearAllImmediately();
            fleeingPed.Task.FleeFrom(attackers.FirstOrDefault());
            swatTeamLeader.PlaySpeechWithDelayedQueue(SpeechLabels.GenericFrightenedHigh);
        }


        // Dynamic Event Cancel -> Attackers dead or fleeing
        GlobalAsync.AddAsyncEvent(
            new ContinuousAsyncEvent(
                () => !attackers.All(at => at.IsDead || at.IsFleeing),
                () =>
                {
                },
                () =>
                {
                    // All is true once every attacker is dead or fleeing, and this ends the event
                    // as a success. Completed is replaced with a new dictionary holding only this
                    // encounter's id, so entries from earlier runs are not carried over.
                    InProgress = false;
                    Completed = new Dictionary<string, bool>
                    {
                        { CurrentEncounter.Id, true }
                    };
                },
                500
            )
        );
        // Runs until InProgress is false, whether the player left the range or the attackers were
        // beaten. The same cleanup follows in both cases.
        GlobalAsync.AddAsyncEvent(
            new ContinuousAsyncEvent(
                () => InProgress,
                () =>
                {
                    // adjust blips visibility
                    foreach (Ped attacker in attackers)
                    {
                        Blip blip = attacker.AttachedBlip;
                        // Skips blips that are missing, already deleted, or whose sprite is no
                        // longer Enemy.
                        if (blip == null || !blip.Exists() || blip.Sprite != BlipSprite.Enemy)
                            continue;

                        blip.Scale = 0.5f;
                        if (Game.Player.IsPedInFov(attacker))
                        {
                            // While the attacker is in view, alpha rises by 20 per tick, so
                            // starting from 0 it reaches 240 after 12 ticks and is then set to
                            // 255.
                            if (blip.Alpha < 230)
                            {
                                blip.Alpha += 20;
                            }
                            else
                            {
                                blip.Alpha = 255;
                            }
                        }
                        else
                        {
                            // Out of view, alpha falls by 20 per tick: 255 drops through 235, 215
                            // and so on down to 15, and on the next tick it is set to 0.
                            if (blip.Alpha > 20)
                            {
                                blip.Alpha -= 20;
                            }
                            else
                            {
                                blip.Alpha = 0;
                            }
                        }
                    }
                },
                () =>
                {
                    // Hostage blips are deleted unless their sprite has become Friend. Every
                    // hostage then drops the busted loop and reacts and flees from the first
                    // attacker.
                    foreach (Ped hostage in hostages)
                    {
                        if (hostage.AttachedBlip != null && hostage.AttachedBlip.Sprite != BlipSprite.Friend)
                        {
                            hostage.AttachedBlip.Delete();
                        }
                        hostage.Task.ClearAll();
                        hostage.Task.ReactAndFlee(attackers.FirstOrDefault());
                    }

                    foreach (Prop prop in props)
                    {
                        // Barriers are handed back to the engine rather than deleted, so they can
                        // stay in the world until the engine removes them.
                        prop.MarkAsNoLongerNeeded();
                    }
                    foreach (Ped ped in swatMembers)
                    {
                        Blip blip = ped.AttachedBlip;
                        if (blip != null)
                        {
                            blip.Delete();
                        }
                        // A dead member only loses its blip. Living members go through the rest of
                        // the loop.
                        if (ped.IsDead)
                            continue;
                        // Living members leave the player's group through both the native call and
                        // the PedGroup wrapper. They can writhe and be targeted again, are handed
                        // back to the engine, and get their interaction flags reset so they can be
                        // interacted with afterwards.
                        SafeNative.Call(Hash.REMOVE_PED_FROM_GROUP, ped);
                        PedGroup pedGroup = Game.Player.Character.PedGroup;
                        pedGroup.Remove(ped);
                        ped.CanWrithe = true;
                        ped.RelationshipGroup = RelationshipGroups.COP;
                        ped.NeverLeavesGroup = false;
                        SafeNative.Call(Hash.SET_PED_KEEP_TASK, ped, false);
                        ped.BlockPermanentEvents = true;
                        ped.CanBeTargetted = true;
                        Vector3 position = ped.Position;
                        SafeNative.Call((Hash)0x277F471BA9DB000B, ped, position.X, position.Y, position.Z, 50f);
                        ped.MarkAsNoLongerNeeded();
                        ped.SetCustomData("scenario_dummy_ped", false);
                        ped.SetCustomData("playerInteracted", false);
                        ped.SetCustomData("playerDeclined", false);
                        ped.SetCustomData("playerCanDecline", true);
                        ped.SetCustomData("ableToInteract", true);
                    }

                },
                100
            )
        );
    }
}
