/*
 * Stages gang fights at six fixed places in the world. The constructor registers those encounters,
 * and Perform picks the one for a location and queues two polled events. One starts Scenario when
 * the player comes near, and the other ends the event when the player moves away. Scenario spawns
 * both sides, sets them fighting and queues a watcher that sends the winners off on foot or in
 * their gang's cars. It also queues a cleanup that releases every ped, blip and vehicle once
 * InProgress drops. CurrentEncounter and spawnedVehicles are shared by all these delayed
 * callbacks, so they assume one fight at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using static GangDataStatic;

public class GangWar : DynamicEventBase
{
    /// <summary>
    /// Holds one fight's setup: the two resolved gangs, how many members each side may spawn,
    /// whether fists only, and whether gang cars are spawned.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        public int MaxMembers {  get; set; }
        public bool MeleeOnly {  get; set; }
        public bool SupportVehicles {  get; set; }
        public string GangOneName {  get; set; }
        public string GangTwoName {  get; set; }
        public Gang Gang1 { get; set; }
        public Gang Gang2 { get; set; }
        /// <summary>
        /// For each gang, its spawned cars mapped to a claimed flag. SpawnVehicles adds a car as
        /// false, and CheckAndHandleWandering sets it to true when a survivor is sent to it.
        /// </summary>
        public Dictionary<Gang, Dictionary<Vehicle, bool>> GangVehicles { get; set; } = new Dictionary<Gang, Dictionary<Vehicle, bool>>();

        /// <summary>
        /// Resolves each gang name through GangData. A name that isn't found is replaced by a
        /// random gang other than the known one whose relationship to it is neither Like nor
        /// Respect. For example, with "Ballas" found and an unknown second name, gang two becomes a
        /// random rival of Ballas. If both names are unknown, gang one is random and gang two is
        /// then picked among its non-friendly gangs.
        /// </summary>
        public EventEncounter(string id, Vector3 location, float radius, string gang1, string gang2, bool supportVehicles, int maxMembers = 5, bool meleeOnly = false) : base(id, location, radius)
        {
            Gang gangOne = GangData.FindGangBy(GangAttribute.Name, gang1);
            Gang gangTwo = GangData.FindGangBy(GangAttribute.Name, gang2);

            if (gangOne == null)
            {
                if (gangTwo != null)
                {
                    gangOne = GangData.Gangs.Where(g => g != gangTwo && gangTwo.Relationships[g.Hash] != Relationship.Like && gangTwo.Relationships[g.Hash] != Relationship.Respect).ToList().GetRandomElement();
                }
                else
                {
                    gangOne = GangData.Gangs.GetRandomElement();
                }
            }
            if (gangTwo == null)
            {
                if (gangOne != null)
                {
                    gangTwo = GangData.Gangs.Where(g => g != gangOne && gangOne.Relationships[g.Hash] != Relationship.Like && gangOne.Relationships[g.Hash] != Relationship.Respect).ToList().GetRandomElement();
                }
                else
                {
                    gangTwo = GangData.Gangs.GetRandomElement();
                }
            }

            Gang1 = gangOne;
            Gang2 = gangTwo;
            SupportVehicles = supportVehicles;
            MaxMembers = maxMembers;
            MeleeOnly = meleeOnly;
        }
    }

    /// <summary>
    /// Overwritten by every Perform. Scenario and the queued lambdas read this field, not a copy,
    /// when they run later.
    /// </summary>
    private EventEncounter CurrentEncounter;
    public override string Name { get => "GangWar"; }
    public override float MaxTriggerDistance { get; } = 300f;
    private HashSet<Vehicle> spawnedVehicles = new HashSet<Vehicle>();

    public GangWar(int interval) : base(interval)
    {
        // Radius is how far around the location peds and cars are scattered. Encounters 2 and 3
        // are fist fights without cars, and encounter 6 allows up to 7 per side.
        _encounters = new HashSet<GangWar.EventEncounter>()
        {
            new EventEncounter("GangWar-1", new Vector3(159.8297f, -1515.406f, 29.13836f), 10f, "Ballas", "Families", true, 5),
            new EventEncounter("GangWar-2", new Vector3(123.5631f, -1692.726f, 29.19089f), 1f, "Ballas", "Families", false, 3, true),
            new EventEncounter("GangWar-3", new Vector3(369.3109f, -1842.368f, 28.17966f), 5f, "Vagos", "Varrios", false, 3, true),
            new EventEncounter("GangWar-4", new Vector3(567.0045f, -1249.552f, 9.816365f), 10f, "Ballas", "Marabunta", true, 5),
            new EventEncounter("GangWar-5", new Vector3(878.5182f, 3607.087f, 32.83218f), 10f, "Varrios", "Lost", true, 5),
            new EventEncounter("GangWar-6", new Vector3(-592.0377f, 5298.366f, 69.5793f), 30f, "Ballas", "Lost", true, 7),
        }.Cast<DynamicEventBase.EventEncounter>().ToHashSet();
    }

    /// <summary>
    /// The encounter is looked up from the trigger location. An encounter whose gangs could not be
    /// resolved is logged and skipped before InProgress is set.
    /// </summary>
    public override void Perform(EventContext context, Vector3 location)
    {
        CurrentEncounter = GetEncounterData(location) as EventEncounter;

        if (CurrentEncounter == null)
            return;

        if (CurrentEncounter.Gang1 == null || CurrentEncounter.Gang2 == null)
        {
            DebugService.Log($"[DynamicEvent | GangWar] Encounter {CurrentEncounter.Id} has no valid gangs assigned, skipping!", null, true);
            return;
        }

        InProgress = true;
        LastLocation = location;

        // This placeholder keeps eventBlip assigned when blips are disabled. Cleanup only deletes
        // it under the same setting.
        Blip eventBlip = new Blip(-1);
        if (!Config.DynamicEvents.DisableBlips)
            eventBlip = HandleEventBlip(location, context, (BlipSprite)864);

        // As these polled events are used here, the last delegate runs once the condition stops
        // holding. So Scenario starts when the player comes within 150 units, checked every 1000.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => Game.Player.Character.Position.DistanceTo(location) >= 150f, 
                () => { }, 
                () => { Scenario(context, eventBlip); }, 
                1000,
                null));

        // Ends the event by clearing InProgress once the player is farther than DespawnDistance.
        // That in turn fires the cleanup queued by Scenario.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => Game.Player.Character.Position.DistanceTo(location) <= DespawnDistance, 
                () => { }, 
                () => { InProgress = false; },
                1000,
                null));

    }

    private void Scenario(EventContext context, Blip eventBlip)
    {
        SecurityCameras.Suppress = true;
        Vector3 EncounterLocation = CurrentEncounter.Location;
        Random rnd = new Random();
        // Each side's size is drawn separately between 1 and MaxMembers, as Util.RandomInt bounds
        // it.
        int gangOneAlive = Util.RandomInt(1, CurrentEncounter.MaxMembers);
        int gangTwoAlive = Util.RandomInt(1, CurrentEncounter.MaxMembers);
        HashSet<Ped> gang1Members = new HashSet<Ped>();
        HashSet<Ped> gang2Members = new HashSet<Ped>();

        for (int i = 0; i < gangOneAlive; i++)
        {
            Vector3 gangOneLocation = EncounterLocation.Around(CurrentEncounter.Radius);
            PedHash randomGangOneHash = GetRandomPedHash(CurrentEncounter.Gang1.MembersPool.ToHashSet());
            Ped person = ImmersifyII.CreatePed(randomGangOneHash, gangOneLocation, 0f);

            GarbageCleaner.AddEntity(person);

            // A failed spawn is skipped, so a side can end up smaller than drawn, or empty. In
            // that case the battle watcher's condition fails on its first poll and the other side
            // wanders off at once.
            if (person == null)
                continue;

            person.SetConfigFlag((int)CustomPedFlags.EventPed, true);
            person.RelationshipGroup = CurrentEncounter.Gang1.Hash;
            // Raised health and armor let the fight last longer than with default peds.
            person.Health = 300;
            person.Armor = 200;

            if (Config.DynamicEvents.GangWarParticipantBlips)
            {
                Blip blip = person.AddBlip();
                blip.Scale = 0.5f;
                blip.IsShortRange = true;
                blip.Name = CurrentEncounter.Gang1.Name;
                blip.Color = CurrentEncounter.Gang1.blipColor;
                GarbageCleaner.AddBlip(blip, GarbageCleaner.BlipTypes.Default);
            }

            // Gives a random amount between 100 and 2499.
            person.Money = rnd.Next(100, 2500);
            if (CurrentEncounter.MeleeOnly)
            {
                PedWeaponsManager.Instance.ForceGiveMeleeToPed(person);
                person.CanSwitchWeapons = false;

                // Checked every 200. If a living member holds a non-melee weapon while the event
                // runs, it is stripped of all weapons and given a melee weapon again.
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => person.IsAlive && InProgress && person.Weapons.Current.Group != WeaponGroup.Melee,
                    () => { person.Weapons.RemoveAll(); PedWeaponsManager.Instance.ForceGiveMeleeToPed(person); },
                    () => { }, 
                    200, 
                    null));
            }
            else
            {
                PedWeaponsManager.Instance.ForceGiveWeaponToPed(person);
            }
            gang1Members.Add(person);
        }

        for (int i = 0; i < gangTwoAlive; i++)
        {
            Vector3 gangTwoLocation = EncounterLocation.Around(CurrentEncounter.Radius);
            PedHash randomGangTwo = GetRandomPedHash(CurrentEncounter.Gang2.MembersPool.ToHashSet());
            Ped person = ImmersifyII.CreatePed(randomGangTwo, gangTwoLocation, 0f);

            if (person == null)
                continue;

            person.SetConfigFlag((int)CustomPedFlags.EventPed, true);
            GarbageCleaner.AddEntity(person);

            person.RelationshipGroup = CurrentEncounter.Gang2.Hash;
            person.Money = rnd.Next(100, 2500);
            person.Health = 300;
            person.Armor = 200;

            if (Config.DynamicEvents.GangWarParticipantBlips)
            {
                Blip blip = person.AddBlip();
                blip.Scale = 0.5f;
                blip.IsShortRange = true;
                blip.Name = CurrentEncounter.Gang2.Name;
                blip.Color = CurrentEncounter.Gang2.blipColor;
                GarbageCleaner.AddBlip(blip, GarbageCleaner.BlipTypes.Default);
            }

            if (CurrentEncounter.MeleeOnly)
            {
                PedWeaponsManager.Instance.ForceGiveMeleeToPed(person);

                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => person.IsAlive && InProgress && person.Weapons.Current.Group != WeaponGroup.Melee,
                    () => { person.Weapons.RemoveAll(); PedWeaponsManager.Instance.ForceGiveMeleeToPed(person); },
                    () => { },
                    200,
                    null));

                person.CanSwitchWeapons = false;
            }
            else
            {
                PedWeaponsManager.Instance.ForceGiveWeaponToPed(person);
            }
            gang2Members.Add(person);
        }

        // Each member of one side is tasked against every member of the other side, in both
        // directions, so neither gang stands idle.
        foreach (Ped member1 in gang1Members)
        {
            foreach (Ped member2 in gang2Members)
            {
                member1.Task.FightAgainst(member2);
            }
        }

        foreach (Ped member2 in gang2Members)
        {
            foreach (Ped member1 in gang1Members)
            {
                member2.Task.FightAgainst(member1);
            }
        }

        // Watches the fight while both sides still have a living, existing member and the event
        // runs. When one side is wiped out, only the survivors of the other side get orders. If
        // InProgress drops first with both alive, neither call acts.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => gang1Members.Any(m => m.Exists() && !m.IsDead) && gang2Members.Any(m => m.Exists() && !m.IsDead) && InProgress, 
            () => { },
            () =>
            {
                CheckAndHandleWandering(gang1Members, gang2Members);
                CheckAndHandleWandering(gang2Members, gang1Members);
                // Replaces Completed with a dictionary holding only this encounter's id.
                Completed = new Dictionary<string, bool> { [CurrentEncounter.Id] = true };
                // Clearing InProgress here is what lets the cleanup below run on its next poll.
                InProgress = false;
            },
            1000,
            null));

        // Runs once InProgress is false, whether the fight ended or the player walked away. It
        // removes participant and event blips and hands peds and cars back to the game.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => InProgress, 
                () => { },
                () => 
                {
                    gang1Members.ForEach(m => 
                    {
                        if (m.AttachedBlip != null)
                            m.AttachedBlip.Delete();
                        m.MarkAsNoLongerNeeded();
                    });

                    gang2Members.ForEach(m => 
                    {
                        if (m.AttachedBlip != null)
                            m.AttachedBlip.Delete();
                        m.MarkAsNoLongerNeeded();
                    });

                    if (!Config.DynamicEvents.DisableBlips)
                    {
                        eventBlip.Alpha = 0;
                        eventBlip.Delete();
                    }

                    spawnedVehicles.ForEach(v => v.MarkAsNoLongerNeeded());
                    // A fresh set is used so a later encounter starts with no vehicles from this
                    // one.
                    spawnedVehicles = new HashSet<Vehicle>();
                }
            ,
            1000,
            null));


        // Cars are spawned after the watchers are queued, but before any side can win, so
        // GangVehicles is filled by the time survivors look for a ride.
        if (CurrentEncounter.SupportVehicles)
        {
            SpawnVehicles(rnd);
        }
    }

    /// <summary>
    /// Acts only when every enemy is gone or dead. Each living member finds its gang through its
    /// relationship group hash. It then claims that gang's first unclaimed car that still exists,
    /// or wanders off if there is none. For example, three survivors and two gang cars send two
    /// drivers off and leave one on foot.
    /// </summary>
    private void CheckAndHandleWandering(HashSet<Ped> members, HashSet<Ped> enemies)
    {
        bool noEnemiesLeft = enemies.All(e => !e.Exists() || e.IsDead);
        if (noEnemiesLeft)
        {
            foreach (Ped member in members)
            {
                if (member.Exists() && !member.IsDead)
                {
                    Gang currentGang = GangData.FindGangBy(GangAttribute.Hash, member.RelationshipGroup);
                    if (CurrentEncounter.GangVehicles.TryGetValue(currentGang, out var vehicles))
                    {
                        // Takes the first vehicle still there and not yet claimed by this gang. When
                        // none is left the default key is null and the member wanders.
                        Vehicle vehicle = vehicles.FirstOrDefault(v => !v.Value && v.Key.Exists()).Key;
                        if (vehicle != null && vehicle.Exists())
                        {
                            // Marking the car claimed makes the next survivor pick a different
                            // car, so each car takes one member.
                            CurrentEncounter.GangVehicles[currentGang][vehicle] = true;

                            if (vehicle.IsSeatFree(VehicleSeat.Driver))
                            {
                                // Takes the driver seat when free, or any seat otherwise.
                                member.Task.EnterVehicle(vehicle, VehicleSeat.Driver, -1, 1.0f, EnterVehicleFlags.None);
                            }
                            else
                            {
                                member.Task.EnterVehicle(vehicle, VehicleSeat.Any, -1, 1.0f, EnterVehicleFlags.None);
                            }

                            // Once seated, drives to a random point around 200 units from the vehicle.
                            Vector3 destination = vehicle.Position.Around(200);
                            // Polled every 500 until the member is seated, dead or gone. The drive
                            // is only ordered if the member is actually in the car.
                            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => member.Exists() && !member.IsDead && !member.IsInVehicle(vehicle), () => { },
                                () => { if (member.IsInVehicle(vehicle)) member.Task.DriveTo(vehicle, destination, 10f, 20f, DrivingStyle.Normal); }, 500));
                        }
                        else
                        {
                            member.Task.WanderAround();
                        }
                    }
                    else
                    {
                        member.Task.WanderAround();
                    }

                    // Released right after the order, so the game may remove the ped once it is
                    // out of use.
                    member.MarkAsNoLongerNeeded();
                }
            }
        }
    }

    private PedHash GetRandomPedHash(HashSet<PedHash> membersPool)
    {
        // Picks a member model by position in the pool, using an index from Util.RandomInt(Count).
        return membersPool.ElementAt(Util.RandomInt(membersPool.Count));
    }

    private void SpawnVehicles(Random rnd)
    {
        // Spawns 2 or 3 cars. Each one goes to Gang1 on an even roll of 0 to 9 and to Gang2 on an
        // odd roll, so each gang has an even chance.
        int numVehicles = rnd.Next(2, 4);
        for (int i = 0; i < numVehicles; i++)
        {
            int gangChoice = rnd.Next(10);
            var gang = gangChoice % 2 == 0 ? CurrentEncounter.Gang1 : CurrentEncounter.Gang2;
            VehicleHash randomVehicle = gang.VehiclesPool.ElementAt(rnd.Next(gang.VehiclesPool.Count));
            Vector3 location = CurrentEncounter.Location.Around(CurrentEncounter.Radius);
            Vehicle vehicle = World.CreateVehicle(randomVehicle, location, 0f);
            GarbageCleaner.AddEntity(vehicle);

            // Both paint layers get the same color from the gang's own palette, so the car reads
            // as that gang's.
            VehicleColor randomColor = gang.VehicleColors.ElementAt(rnd.Next(gang.VehicleColors.Count));
            vehicle.Mods.PrimaryColor = randomColor;
            vehicle.Mods.SecondaryColor = randomColor;

            spawnedVehicles.Add(vehicle);

            // Creates the gang's inner map on its first car, so the Add below has a target.
            if (!CurrentEncounter.GangVehicles.ContainsKey(gang))
            {
                CurrentEncounter.GangVehicles[gang] = new Dictionary<Vehicle, bool>();
            }

            // Track the vehicles for the appropriate gang
            if (CurrentEncounter.GangVehicles[gang] != null)
            { 
                CurrentEncounter.GangVehicles[gang].Add(vehicle, false);
            }
        }
    }

    private VehicleColor GetRandomVehicleColor(Random random, HashSet<VehicleColor> colors)
    {
        // Draws an index below the number of VehicleColor members and casts it to VehicleColor.
        return (VehicleColor)random.Next(Enum.GetValues(typeof(VehicleColor)).Length);
    }
}
