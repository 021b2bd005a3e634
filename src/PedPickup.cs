/*
 * Runs a roadside rescue event. When the player reaches a fixed encounter spot in a vehicle, an
 * injured pedestrian is spawned, sometimes beside a wrecked car, and the player can take them into
 * their group and drive them to a destination for the ped's cash. Perform checks the encounter and
 * registers polling watchers with GlobalAsync. One of these starts Scenario once the player is
 * within 150 units, and Scenario spawns the ped and adds watchers for prompts, pickup and the
 * ped's death. The watchers share state through InProgress, Completed, currentPassenger and the
 * custom relationship group, whose membership marks a passenger as picked up. A final watcher
 * waits for InProgress to drop, then releases the ped, blips and vehicle.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using UI = GTA.UI;
using System;
using System.Collections.Generic;
using System.Linq;

public class PedPickup : DynamicEventBase
{
    /// <summary>
    /// Holds one encounter's data: where the ped stands and faces, where it must be driven, which
    /// models may spawn, and an optional wreck placement. Only the first VehicleSpawnPosition entry
    /// is read, and a zero-vector key means no vehicle is spawned.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        public enum PickupKind
        {
            Hospital
        }
        public Vector3 Destination { get; set; }
        public HashSet<PedHash> PassengersPool { get; set; }
        /// <summary>
        /// This may stay null when there is no wreck. A non-zero spawn position needs a non-empty
        /// pool, because Scenario picks from it by random index.
        /// </summary>
        public HashSet<VehicleHash> VehiclesPool { get; set; }
        public Dictionary<Vector3, float> VehicleSpawnPosition { get; set; }
        public bool MultiPassengers { get; set; } = false;
        public PickupKind Kind { get; set; }
        public float PassengerHeading { get; set; } = -1f;
        /// <summary>
        /// The base receives 0 as its third argument. The other values are stored as given, and
        /// passengerHeading replaces the -1 default.
        /// </summary>
        public EventEncounter(string id, Vector3 location, float passengerHeading, Vector3 destination, PickupKind kind, HashSet<PedHash> passengersPool, 
            Dictionary<Vector3, float> vehicleSpawnPosition, HashSet<VehicleHash> vehiclesPool = null, bool multiPassengers = false) 
            : base(id, location, 0)
        {
            Kind = kind;
            Destination = destination;
            PassengersPool = passengersPool;
            MultiPassengers = multiPassengers;
            VehiclesPool = vehiclesPool;
            VehicleSpawnPosition = vehicleSpawnPosition;
            PassengerHeading = passengerHeading;
        }
    }

    private EventContext _context;
    private System.EventHandler<System.Windows.Forms.KeyEventArgs> agreeForPickupHandler;
    /// <summary>
    /// This is null until Scenario spawns the ped, and the cleanup watcher resets it to null. Many
    /// watchers test it for null first.
    /// </summary>
    private Ped currentPassenger = null;
    private Blip currentEventBlip = null;
    private Blip missionBlip = null;
    /// <summary>
    /// This is set only when the encounter has a non-zero vehicle spawn position.
    /// </summary>
    private Vehicle spawnedVehicle = null;
    public EventEncounter CurrentEncounter;
    public EventEncounter _currentEncounter = null;
    public override string Name => "PedPickup";
    public override float MaxTriggerDistance { get; } = 300f;
    public override float MinTriggerDistanceWhileLooking { get; } = 100f;
    /// <summary>
    /// Each instance creates its own relationship group. AgreeForPickup moves the passenger into
    /// it, and the watchers in Perform treat membership as proof that the pickup happened.
    /// </summary>
    private RelationshipGroup customGroup = World.AddRelationshipGroup("PlayerGroup");
    public PedPickup(int interval) : base(interval)
    {
        // There are three fixed encounters. PedPickup-1 and PedPickup-3 use the zero-vector spawn
        // position, so only PedPickup-2 places a wrecked car and supplies a vehicle pool.
        _encounters = new HashSet<DynamicEventBase.EventEncounter>
        {
            new EventEncounter("PedPickup-1", new Vector3(1712.404f, 3140.73f, 43.26535f), 0, new Vector3(1842.31f, 3667.163f, 33.67995f), 
            EventEncounter.PickupKind.Hospital, 
            new HashSet<PedHash>
            {
                PedHash.FemMu04,
                PedHash.BikeHire01,
                PedHash.Mexboss02GMY,
                PedHash.SouCfyBla
            },
            new Dictionary<Vector3, float>
            {
                { new Vector3(0,0,0), 0 }
            },
            multiPassengers: false
            ),
            new EventEncounter("PedPickup-2", new Vector3(1795.813f, 6380.378f, 39.03289f), 208.4773f, new Vector3(-223.8956f, 6320.55f, 31.29775f), 
            EventEncounter.PickupKind.Hospital, 
            new HashSet<PedHash>
            {
                PedHash.SecuroGuard01SMM,
                PedHash.KorLieut01GMY,
                PedHash.PoloGoon01GMY,
                PedHash.LalArgue01GMY,
                PedHash.MexGang01GMY,
                PedHash.Mexthug01AMY 
            },
            new Dictionary<Vector3, float>
            {
                { new Vector3(1791.791f,6386.995f,38.66242f), 73.7301f }
            },
            new HashSet<VehicleHash>
            {
                VehicleHash.SabreGT2,
                VehicleHash.Hermes,
                VehicleHash.Jester3,
                VehicleHash.Comet4,
                VehicleHash.Pfister811
            },
            multiPassengers: false),
            new EventEncounter("PedPickup-3", new Vector3(-393.2719f, 4890.787f, 193.7684f), 356.2407f, new Vector3(-223.8956f, 6320.55f, 31.29775f), 
            EventEncounter.PickupKind.Hospital, 
            new HashSet<PedHash>
            {
                PedHash.DNHunt01GMY,
                PedHash.OrTeampmotorSMM
            },
            new Dictionary<Vector3, float>
            {
                { new Vector3(0,0,0), 0 }
            },
            multiPassengers: false
            ),
        }.ToHashSet();
        // The extra test encounter is registered only in dev mode.
        if (Config.DevMode)
        {
            _encounters.Add(new EventEncounter("PedPickup-Dev", new Vector3(2045.585f, 3311.724f, 45.39449f), 94.42863f, new Vector3(1842.31f, 3667.163f, 33.67995f),
            EventEncounter.PickupKind.Hospital,
            new HashSet<PedHash>
            {
                PedHash.DNHunt01GMY,
                PedHash.OrTeampmotorSMM
            },
            new Dictionary<Vector3, float>
            {
                { new Vector3(0,0,0), 0 }
            },
            multiPassengers: false
            ));
        }
    }

    /// <summary>
    /// Returns without registering anything when no encounter matches the location or the player is
    /// on foot. Otherwise it marks the event running and registers five watchers. Each watcher is
    /// polled on its interval while its condition holds, and its last delegate runs once the
    /// condition turns false.
    /// </summary>
    public override void Perform(EventContext context, Vector3 location)
    {
        CurrentEncounter = GetEncounterData(location) as EventEncounter;
        if (CurrentEncounter == null)
        {
            InProgress = false;
            return;
        }
        if (!Game.Player.Character.IsInVehicle())
        {
            InProgress = false;
            return;
        }
        InProgress = true;
        LastLocation = location;
        _context = context;
        // The event blip exists only when blips are enabled, which is why AgreeForPickup deletes
        // it under the same check.
        if (!Config.DynamicEvents.DisableBlips) currentEventBlip = HandleEventBlip(location, context, (BlipSprite)864);
        // This ends once the player goes beyond DespawnDistance from the encounter spot. The event
        // is then abandoned unless a passenger exists and has already joined customGroup.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => Game.Player.Character.Position.DistanceTo(location) <= DespawnDistance, 
            () => 
            { }, 
            () => 
            { 
                if (currentPassenger == null) 
                {
                    InProgress = false;
                    return;
                }
                if (currentPassenger.RelationshipGroup != customGroup)
                {
                    InProgress = false;
                    return ;
                }
            }, 1000));

        // Waits for Scenario to assign currentPassenger before registering the nested watcher,
        // because the nested condition reads currentPassenger.Position.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => currentPassenger == null, 
            () =>
            { }, 
            () =>
            {
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => InProgress && Game.Player.Character.Position.DistanceTo(currentPassenger.Position) <= 150,
                    delegate { },
                delegate
                {
                    // A dead or removed passenger is left to the death watcher in Scenario.
                    if (currentPassenger == null || !currentPassenger.Exists() || !currentPassenger.IsAlive) return;
                    // A passenger still in customGroup here means the player moved past 150 units
                    // after the pickup, or the event stopped, and either case counts as completed.
                    if (currentPassenger.RelationshipGroup.Hash == customGroup.Hash)
                    {
                        Completed = new()
                        {
                            { CurrentEncounter.Id, true }
                        };
                        InProgress = false;
                    }
                }
                , 1000));
            }, 1000));

        //distance check for success
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Destination) >= 5,
            () =>
            {
            },
            () =>
            {
                // Runs once the player is within 5 units of Destination. A living passenger thanks
                // the player and its Money moves across: a ped holding 3200 adds 3200 to the
                // player and drops to 0, so the same sum is not paid twice.
                if (currentPassenger != null && currentPassenger.Exists() && currentPassenger.IsAlive)
                {
                    currentPassenger.PlayAmbientSpeech("GENERIC_THANKS");
                    UI.Screen.ShowSubtitle("Thank you! You saved my life", 5000);
                    Game.Player.Money += currentPassenger.Money;
                    currentPassenger.Money = 0;
                }
                // Completion is recorded even when no living passenger arrived.
                Completed = new()
                {
                    { CurrentEncounter.Id, true }
                }; 
                InProgress = false;
            }, 1000));


        // The passenger is spawned only after the player first comes within 150 units of the
        // encounter location, not when the event starts, and not after it has ended.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => InProgress && Game.Player.Character.Position.DistanceTo(location) >= 150,
            () =>
            { },
            () =>
            {
                // InProgress is checked again because this watcher also ends when InProgress turns
                // false, and a finished event must not spawn a ped.
                if (InProgress) Scenario();
            }, 1000));
        // This cleanup watcher runs once InProgress turns false for any reason: decline, death,
        // arrival, abandonment or the 150-unit check.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => InProgress, 
            () => 
            { }, 
            () => 
            { 
                if (missionBlip != null)
                {
                    missionBlip.Delete();
                    missionBlip = null;
                }
                if (currentPassenger != null && currentPassenger.AttachedBlip != null) currentPassenger.AttachedBlip.Delete();
                // A living ped is detached from the player's group both by native call and through
                // PedGroup. Its tasks and keep-task flag are cleared, and it is told to leave any
                // vehicle before the native call that takes its position.
                if (currentPassenger != null && currentPassenger.Exists () && currentPassenger.IsAlive) 
                {
                    SafeNative.Call(Hash.REMOVE_PED_FROM_GROUP, currentPassenger);
                    PedGroup playerGroup = Game.Player.Character.PedGroup;
                    currentPassenger.CanWrithe = true;
                    currentPassenger.Task.ClearAll();
                    playerGroup.Remove(currentPassenger);
                    currentPassenger.NeverLeavesGroup = false;
                    SafeNative.Call(Hash.SET_PED_KEEP_TASK, currentPassenger, false);
                    if (currentPassenger.IsInVehicle())
                    {
                        currentPassenger.Task.LeaveVehicle();                      
                    }
                    var position = currentPassenger.Position;
                    SafeNative.Call((Hash)0x277F471BA9DB000B, currentPassenger, position.X, position.Y, position.Z, 50f);
                }
                if (spawnedVehicle != null) spawnedVehicle.MarkAsNoLongerNeeded();
                if (currentPassenger != null)
                {
                    // Clearing the scenario flag and marking the ped no longer needed lets the
                    // game dispose of it.
                    currentPassenger.SetCustomData("scenario_dummy_ped", false);
                    currentPassenger.MarkAsNoLongerNeeded();
                }
                SafeNative.Call((Hash)0xB3B1CB349FF9C75D, Game.Player.Character, false, false);
                // This reset comes last, so the watchers that test for null see the event as
                // having no passenger.
                currentPassenger = null;
            }, 1000));
    }
    /// <summary>
    /// Spawns the passenger at the encounter location and registers the watchers for its behaviour.
    /// CurrentEncounter must already be set by Perform.
    /// </summary>
    private void Scenario()
    {
        Vector3 loc = CurrentEncounter.Location;
        Random random = new Random();
        // A HashSet has no indexer, so a random index from 0 to Count-1 is reached with ElementAt.
        // An empty pool would throw here.
        PedHash passengerModel = CurrentEncounter.PassengersPool.ElementAt(random.Next(CurrentEncounter.PassengersPool.Count));
        currentPassenger = ImmersifyII.CreatePed(passengerModel, loc, CurrentEncounter.PassengerHeading);
        // The watchers below read these flags. playerInteracted and playerDeclined start false,
        // and their change is what ends the interact and decline watchers.
        currentPassenger.SetCustomData("scenario_dummy_ped", true);
        currentPassenger.SetCustomData("ableToInteract", true);
        currentPassenger.SetCustomData("playerInteracted", false);
        currentPassenger.SetCustomData("playerDeclined", false);
        currentPassenger.SetCustomData("playerCanDecline", true);

        GarbageCleaner.AddEntity(currentPassenger);

        SafeNative.Call((Hash)0x46DF918788CB093F, "Explosion_Large");
        SafeNative.Call(Hash.REQUEST_CLIP_SET, "move_m@injured");
        SafeNative.Call(Hash.SET_PED_MOVEMENT_CLIPSET, currentPassenger, "move_m@injured", 1f);
        // The upper bound of Random.Next is exclusive, so the ped carries 1000 to 4999, which is
        // paid out on arrival.
        currentPassenger.Money = random.Next(1000, 5000);
        // This is integer halving: 200 becomes 100, and 201 also becomes 100.
        currentPassenger.Health /= 2;
        // The ped stays in this neutral group until the player agrees, and the death watcher sets
        // it back to this group.
        currentPassenger.RelationshipGroup = RelationshipGroups.NoRelationship;
        Blip blip = currentPassenger.AddBlip();
        GarbageCleaner.AddBlip(blip);
        blip.Scale = 0.5f;
        blip.Color = BlipColor.Blue;

        // A zero-vector key marks an encounter without a wreck.
        if (CurrentEncounter.VehicleSpawnPosition.First().Key != new Vector3(0,0,0))
        {
            VehicleHash vehicleModel = CurrentEncounter.VehiclesPool.ElementAt(random.Next(CurrentEncounter.VehiclesPool.Count));
            spawnedVehicle = World.CreateVehicle(vehicleModel, CurrentEncounter.VehicleSpawnPosition.First().Key, CurrentEncounter.VehicleSpawnPosition.First().Value);
            GarbageCleaner.AddEntity(spawnedVehicle);

            // Negative engine health, zero body health, three deformation hits at the centre and
            // at ±0.5 offsets, and locking it for the player leave the car as a wreck the player
            // cannot use.
            spawnedVehicle.EngineHealth = -4000f;
            spawnedVehicle.BodyHealth = 0f;
            spawnedVehicle.LockStatus = VehicleLockStatus.LockedForPlayer;
            SafeNative.Call(Hash.SET_VEHICLE_DAMAGE, spawnedVehicle.Handle, 0.0f, 0.0f, 0.0f, 300f, 1000f, true);
            SafeNative.Call(Hash.SET_VEHICLE_DAMAGE, spawnedVehicle.Handle, 0.5f, 0.5f, 0.5f, 300f, 1000f, true);
            SafeNative.Call(Hash.SET_VEHICLE_DAMAGE, spawnedVehicle.Handle, -0.5f, -0.5f, -0.5f, 300f, 1000f, true);

            // Bursts eight wheel slots, indices 0 to 7.
            for (int i = 0; i < 8; i++)
            {
                spawnedVehicle.Wheels[i].Burst();
            }
        }

        // While the player is 10 or more units away, the ped is set to a standing scenario on each
        // 500 tick. Once the player is closer, the plea subtitle and the player character's
        // shocked lines play.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 10,
            () =>
            {
                if (currentPassenger != null)currentPassenger.Task.StartScenario("WORLD_HUMAN_BUM_STANDING", currentPassenger.Heading);
            },
            () =>
            {
                if (!InProgress) return;
                UI.Screen.ShowSubtitle("I'm injured, help me", 1500);
                Game.Player.Character.PlayAmbientSpeech("GENERIC_SHOCKED_HIGH");
                Game.Player.Character.PlayAmbientSpeech("GENERIC_FRIGHTENED_HIGH");
            }, 500));
        //interact check
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => InProgress && !currentPassenger.GetCustomDataAsBool("playerInteracted"),
            () => 
            { }, 
            () =>
            {
                if (InProgress) AgreeForPickup();
            }, 200));
        // This mirrors the interact watcher: once playerDeclined is set while the event is
        // running, DeclinePickup ends the event.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => InProgress && !currentPassenger.GetCustomDataAsBool("playerDeclined"),
            () =>
            { },
            () => 
            {
                if (InProgress) DeclinePickup();
            }, 200));

        // The plea plays when the player first comes within 50 units, before the closer 10-unit
        // lines.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 50,
            () =>
            { },
            () =>
            {
                if (!InProgress) return;
                UI.Screen.ShowSubtitle("Please! Over here!", 1500);
                if (currentPassenger != null) currentPassenger.PlayAmbientSpeech("OVER_THERE");
            }, 500));
        // This death watcher ends when the passenger dies or stops existing. It also ends when
        // cleanup sets currentPassenger to null, in which case the null check returns at once.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => currentPassenger != null && currentPassenger.IsAlive && currentPassenger.Exists(), 
            () => 
            { }, 
            () =>
            {
                if (currentPassenger == null) return;
                // Undoes the pickup state and ends the event, which is still recorded as
                // completed.
                currentPassenger.RelationshipGroup = RelationshipGroups.NoRelationship;

                if (currentPassenger.AttachedBlip != null && currentPassenger.AttachedBlip.Exists()) currentPassenger.AttachedBlip.Delete();
                SafeNative.Call(Hash.REMOVE_PED_FROM_GROUP, currentPassenger);
                PedGroup playerGroup = Game.Player.Character.PedGroup;
                currentPassenger.CanWrithe = true;
                currentPassenger.ShootRate = 100;
                currentPassenger.Task.ClearAll();
                playerGroup.Remove(currentPassenger);
                currentPassenger.NeverLeavesGroup = false;
                SafeNative.Call(Hash.SET_PED_KEEP_TASK, currentPassenger, false);
                Completed = new()
                    {
                        { CurrentEncounter.Id, true }
                    };
                InProgress = false;
            }, 500));


    }
    /// <summary>
    /// Ends the event as completed, and the cleanup watcher then releases the ped.
    /// </summary>
    private void DeclinePickup()
    {
        Game.Player.Character.PlayAmbientSpeech("GENERIC_NO");
        Game.Player.Character.PlayAmbientSpeech("GENERIC_INSULT_MED");
        InProgress = false;
        Completed = new()
        {
            { CurrentEncounter.Id, true }
        };
    }
    /// <summary>
    /// Takes effect only when the player is within 10 units and the event is still running.
    /// Otherwise nothing changes.
    /// </summary>
    private void AgreeForPickup()
    {
        if (Game.Player.Character.Position.DistanceTo(currentPassenger.Position) <= 10 && InProgress)
        {
            Game.Player.Character.PlayAmbientSpeech("GENERIC_YES");
            Game.Player.Character.PlayAmbientSpeech("GENERIC_HI");

            if (!Config.DynamicEvents.DisableBlips)
            {
                currentEventBlip.Alpha = 0;
                currentEventBlip.Delete();
            }
            // The ped joins the player's group both by native call and through PedGroup.
            // BlockPermanentEvents keeps it from reacting to world events while it rides along.
            var playerGroupId = SafeNative.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player);

            SafeNative.Call(Hash.SET_PED_AS_GROUP_MEMBER, currentPassenger, playerGroupId);
            PedGroup playerGroup = Game.Player.Character.PedGroup;
            playerGroup.Add(currentPassenger, false);
            currentPassenger.CanWrithe = false;
            currentPassenger.BlockPermanentEvents = true;
            currentPassenger.ShootRate = 100;
            currentPassenger.Task.ClearAll();
            currentPassenger.CanBeTargetted = true;


            // Joining customGroup is the marker that the despawn watcher and the 150-unit watcher
            // in Perform check.
            currentPassenger.RelationshipGroup = customGroup;
            currentPassenger.BlockPermanentEvents = true;
            SafeNative.Call((Hash)0xB3B1CB349FF9C75D, Game.Player.Character, true, true);
            // Creates a yellow route blip to Destination, which the cleanup watcher deletes when
            // the event ends.
            missionBlip = World.CreateBlip(CurrentEncounter.Destination);
            GarbageCleaner.AddBlip(missionBlip);
            missionBlip.Color = BlipColor.Yellow;
            missionBlip.Scale = 1;
            missionBlip.Name = "Hospital";
            missionBlip.ShowRoute = true;
            UI.Screen.ShowSubtitle("Drive a ~b~person~s~ to the ~y~hospital~s~", 5000);
            currentPassenger.PlayAmbientSpeech("GENERIC_THANKS");
        }
    }
    /// <summary>
    /// The player must be in a vehicle with a free seat, so the passenger can board, before the
    /// base checks apply.
    /// </summary>
    public override bool CanEventBeTriggered()
    {
        if (!Game.Player.Character.IsInVehicle() || !Game.Player.Character.CurrentVehicle.IsSeatFree(VehicleSeat.Any)) return false;
        return base.CanEventBeTriggered();
    }
}
