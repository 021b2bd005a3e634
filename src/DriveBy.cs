/*
 * Stages a street fight between two gangs near the player. Perform picks two different gangs,
 * spawns one car per gang on a nearby street, seats an armed driver and passenger from each, and
 * sets the first car cruising while the second chases it and the passengers fight. Closures
 * registered on GlobalAsync share this class's vehicle and member sets and InProgress, plus locals
 * that count redirects of the first driver. Several watchers end the event by clearing InProgress,
 * and the main watcher's callback releases the spawned entities, replaces the sets and marks the
 * encounter completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

public class DriveBy : DynamicEventBase
{
    /// <summary>
    /// Encounter record that adds a member cap to the base id, location and radius; Perform spawns
    /// a fixed four peds.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {

        public int MaxMembers { get; set; }

        public EventEncounter(string id, Vector3 location, float radius, int maxMembers = 5) : base(id, location, radius)
        {
            MaxMembers = maxMembers;
        }
    }

    /// <summary>
    /// Set at the start of Perform; its Id becomes the key written into Completed when the event
    /// ends.
    /// </summary>
    EventEncounter CurrentEncounter;
    public override string Name => "DriveBy";
    public override float MinTriggerDistance { get; } = 0f;
    public override float SpawnRadius { get; } = 50f;
    public override float MaxTriggerDistance { get; } = 300f;
    public override bool HasNoStaticLocation { get; } = true;
    public override Vector3 BoundaryStart { get; } = new Vector3(-755.6286f, -1964.074f, 151.8638f);
    public override Vector3 BoundaryEnd { get; } = new Vector3(1132.507f, -984.4933f, 127.2494f);
    /// <summary>
    /// Shared between Perform and the closures it registers; the teardown callback swaps in new
    /// empty sets.
    /// </summary>
    HashSet<Vehicle> spawnedVehicles = [];
    HashSet<Ped> gang1Members = [];
    HashSet<Ped> gang2Members = [];
    /// <summary>
    /// Matched by name against GangData.Gangs; if none of these names exist there, every gang
    /// becomes eligible.
    /// </summary>
    HashSet<string> ParticipantNames = ["Ballas", "Families", "Marabunta", "Vagos", "Varrios"];
    public DriveBy(int interval) : base(interval)
    {
        // Only one encounter is registered, so Encounters.First() in Perform always returns this
        // one.
        _encounters = new HashSet<EventEncounter>()
        {
            new EventEncounter("DriveBy-1", new Vector3(159.8297f, -1515.406f, 29.13836f), 10f, 5)
        }.Cast<DynamicEventBase.EventEncounter>().ToHashSet();
    }


    public override void Perform(EventContext context, Vector3 location)
    {

        DebugService.Log("Driveby starting...");
        CurrentEncounter = Encounters.First() as EventEncounter;
        InProgress = true;
        LastLocation = location;
        Blip eventBlip = new Blip(-1);
        Random random = new Random();




        DebugService.Log("Getting gang data...");
        // Filtering by name keeps the pick to the listed gangs without depending on GangData's
        // order.
        var availableGangs = GangData.Gangs.Where(ga => ParticipantNames.Contains(ga.Name)).ToHashSet();
        if (availableGangs.Count == 0)
            availableGangs = GangData.Gangs.ToHashSet();

        // Pick two gang names and query Gang objects
        Gang gang1 = availableGangs.ElementAt(random.Next(0, availableGangs.Count));
        // Removing gang1 by name keeps gang2 different; with all five listed gangs present, gang2
        // is drawn from the other four.
        availableGangs = availableGangs.Where(ga => ga.Name != gang1.Name).ToHashSet();
        Gang gang2 = availableGangs.ElementAt(random.Next(0, availableGangs.Count));
        DebugService.Log($"Gang 1: {gang1.Name} | Gang 2: {gang2.Name}");



        // Pick vehicles based on gangs
        VehicleHash vehHash = gang1.VehiclesPool.ElementAt(random.Next(0, gang1.VehiclesPool.Count));
        VehicleHash vehHash2 = gang2.VehiclesPool.ElementAt(random.Next(0, gang2.VehiclesPool.Count));



        // Get random positions around the player
        DebugService.Log("Getting positions around player");
        Vector3 randomPosition = GetRandomPositionAroundPlayer(Game.Player.Character, 100f);
        Vector3 randomPosition2 = GetRandomPositionAroundPlayer(Game.Player.Character, 50f);

        // Create vehicles
        DebugService.Log("Spawning vehicles...");
        // Both points shift 100 units east; for the 100-unit radius the X offset from the player
        // becomes 0 to 200 before Around(30) scatters it further.
        randomPosition = new Vector3(randomPosition.X + 100, randomPosition.Y, randomPosition.Z);
        randomPosition2 = new Vector3(randomPosition2.X + 100, randomPosition2.Y, randomPosition2.Z);

        Vehicle veh = World.CreateVehicle(vehHash, randomPosition.Around(30), 0);
        Vehicle veh2 = World.CreateVehicle(vehHash2, randomPosition2.Around(30), 0);


        // Give a random color based on each gang's vehicle color pool
        VehicleColor randomColor = gang1.VehicleColors.ElementAt(random.Next(gang1.VehicleColors.Count));
        VehicleColor randomColor2 = gang2.VehicleColors.ElementAt(random.Next(gang2.VehicleColors.Count));

        // Primary and secondary colors are the same, so each car is a single gang color.
        veh.Mods.PrimaryColor = randomColor;
        veh2.Mods.PrimaryColor = randomColor2;
        veh.Mods.SecondaryColor = randomColor;
        veh2.Mods.SecondaryColor = randomColor2;




        // Property of vehicle
        veh.PlaceOnNextStreet();
        // Moves each car onto a road, so the scattered spawn points needn't lie on a street.
        veh2.PlaceOnNextStreet();
        if(Config.DynamicEvents.GangWarParticipantBlips)
        {
            // Each car blip is handed to GarbageCleaner as well as being deleted in the teardown
            // callback.
            Blip vehBlip = veh.AddBlip();
            vehBlip.Scale = 0.5f;
            vehBlip.IsShortRange = true;
            vehBlip.Name = gang1.Name;
            vehBlip.Color = gang1.blipColor;
            GarbageCleaner.AddBlip(vehBlip, GarbageCleaner.BlipTypes.Default);

            Blip vehBlip2 = veh2.AddBlip();
            vehBlip2.Scale = 0.5f;
            vehBlip2.IsShortRange = true;
            vehBlip2.Name = gang2.Name;
            vehBlip2.Color = gang2.blipColor;
            GarbageCleaner.AddBlip(vehBlip2, GarbageCleaner.BlipTypes.Default);
        }
        GarbageCleaner.AddEntity(veh);
        GarbageCleaner.AddEntity(veh2);
        spawnedVehicles.Add(veh);
        spawnedVehicles.Add(veh2);
        if (!Config.DynamicEvents.DisableBlips)
        {
            eventBlip = HandleEventBlip(location, context, (BlipSprite)864, veh);
            // The second call reassigns eventBlip, so the teardown callback deletes the blip
            // returned for veh2.
            eventBlip = HandleEventBlip(location, context, (BlipSprite)864, veh2);
        }


        // Create Peds (4 total, 2 per gang)
        DebugService.Log("Spawning peds...");
        Ped driver = veh.CreatePedOnSeat(VehicleSeat.Driver, GetRandomPedHash(gang1.MembersPool.ToHashSet()));
        Ped driver2 = veh2.CreatePedOnSeat(VehicleSeat.Driver, GetRandomPedHash(gang2.MembersPool.ToHashSet()));
        Ped passenger = veh.CreatePedOnSeat(VehicleSeat.Passenger, GetRandomPedHash(gang1.MembersPool.ToHashSet()));
        Ped passenger2 = veh2.CreatePedOnSeat(VehicleSeat.Passenger, GetRandomPedHash(gang2.MembersPool.ToHashSet()));

        passenger.SetOwnedByImmersify(true);
        driver.SetOwnedByImmersify(true);
        passenger2.SetOwnedByImmersify(true);
        driver2.SetOwnedByImmersify(true);
        passenger.SetIsPersistentNoClearTask(true);
        driver.SetIsPersistentNoClearTask(true);
        passenger2.SetIsPersistentNoClearTask(true);
        driver2.SetIsPersistentNoClearTask(true);
        // Health 300 and armor 200 let the fight last longer than with default peds.
        driver.RelationshipGroup = gang1.Hash;
        driver.Health = 300;
        driver.Armor = 200;
        driver2.RelationshipGroup = gang2.Hash;
        driver2.Health = 300;
        driver2.Armor = 200;
        // Turning off CA_LEAVE_VEHICLES keeps everyone seated while fighting; the watchers below
        // turn it back on.
        if (driver != null)
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, driver, (int)eCombatAttribute.CA_LEAVE_VEHICLES, false);
        if (driver2 != null)
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, driver2, (int)eCombatAttribute.CA_LEAVE_VEHICLES, false);
        if (passenger != null)
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, passenger, (int)eCombatAttribute.CA_LEAVE_VEHICLES, false);
        if (passenger2 != null)
            SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, passenger2, (int)eCombatAttribute.CA_LEAVE_VEHICLES, false);
        // Attach peds to groups and vehicles
        gang1Members.Add(driver);
        gang1Members.Add(passenger);
        gang2Members.Add(driver2);
        gang2Members.Add(passenger2);
        passenger.RelationshipGroup = gang1.Hash;
        passenger.Health = 300;
        passenger.Armor = 200;
        passenger2.RelationshipGroup = gang2.Hash;
        passenger2.Health = 300;
        passenger2.Armor = 200;
        // The cars are released while the peds stay persistent until the teardown callback
        // releases them.
        veh.MarkAsNoLongerNeeded();
        veh2.MarkAsNoLongerNeeded();

        PedWeaponsManager.Instance.GiveWeaponToPed(driver);
        PedWeaponsManager.Instance.GiveWeaponToPed(driver2);
        PedWeaponsManager.Instance.GiveWeaponToPed(passenger);
        PedWeaponsManager.Instance.GiveWeaponToPed(passenger2);

        // A pistol with 150 rounds is added after whatever PedWeaponsManager gives, so each ped
        // has at least that.
        driver.Weapons.Give(WeaponHash.Pistol, 150, false, true);
        driver2.Weapons.Give(WeaponHash.Pistol, 150, false, true);
        passenger.Weapons.Give(WeaponHash.Pistol, 150, false, true);
        passenger2.Weapons.Give(WeaponHash.Pistol, 150, false, true);

        // Driver one cruises, driver two chases, passengers fight each other
        driver.Task.CruiseWithVehicle(veh, 50f, DrivingStyle.Normal);
        driver2.Task.VehicleChase(driver);
        passenger.Task.FightAgainst(passenger2);
        passenger2.Task.FightAgainst(passenger);




        // Event terminating handler
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                            () => gang1Members.Any(m => m.Exists() && !m.IsDead) && gang2Members.Any(m => m.Exists() && !m.IsDead) && InProgress, () =>
                            { }, () =>
                               {
                                   // Watches that each gang still has a living member and
                                   // InProgress is set; this callback releases members, the event
                                   // blip and the cars.
                                   gang1Members.ForEach(m =>
                                   {
                                       if (m != null && m.AttachedBlip != null)
                                           m.AttachedBlip.Delete();
                                       m.MarkAsNoLongerNeeded();
                                   });
                                   gang2Members.ForEach(m =>
                                   {
                                       if (m != null && m.AttachedBlip != null)
                                           m.AttachedBlip.Delete();
                                       m.MarkAsNoLongerNeeded();
                                   });
                                   if (!Config.DynamicEvents.DisableBlips)
                                   {
                                       // Alpha is zeroed before deleting, hiding the blip even if
                                       // deletion lags.
                                       eventBlip.Alpha = 0;
                                       eventBlip.Delete();
                                   }

                                   spawnedVehicles.ForEach(v =>
                                   {
                                       v.MarkAsNoLongerNeeded();
                                       if (v.AttachedBlip != null)
                                           v.AttachedBlip.Delete();
                                   });
                                   // The sets are replaced rather than cleared so the next Perform
                                   // starts with no vehicles and no gang members.
                                   spawnedVehicles = [];
                                   gang1Members = [];
                                   gang2Members = [];
                                   // A new one-entry dictionary replaces Completed, so only this
                                   // encounter's id is recorded.
                                   Completed = new Dictionary<string, bool>()
                                   {
                                       { CurrentEncounter.Id, true }
                                   };
                                   InProgress = false;
                               }
                               , 1000));

        // Recall peds from group one if they die, allow them to use vehicles again
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() =>
        driver.IsAlive,
        () => { }
        ,
        () =>
        {
            // Tied to the driver.IsAlive watcher: once driver one is dead, the passenger may leave
            // the car.
            if (passenger != null)
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, passenger, (int)eCombatAttribute.CA_LEAVE_VEHICLES, true);

        }, 1000));



        // Redirect driver one when it gets close to the other vehicle

        int redirects = 0;
        // Both counters are captured by the watcher and its delayed callback, so they persist
        // across checks for this run.
        int lastRedirectionTime = 0;
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() =>
        InProgress,
        () =>
        {
            // A redirect needs the lead car within 30 units of car two and more than 10 s since
            // the last one. The guard redirects <= 2 lets up to three redirects through, counted
            // 0, 1 and 2.
            if (driver.IsInVehicle()
            && driver.IsAlive
            && driver.CurrentVehicle.Position.DistanceTo(veh2.Position) <= 30f
            && Game.GameTime - lastRedirectionTime > 10000
            && redirects <= 2)
            {

                // The target is a random point within 300 units of the player, which usually pulls
                // the lead car away from car two.
                Vector3 to = Game.Player.Character.Position.Around(300f);
                DebugService.Log($"Redirecting driver one ({gang1.Name}) {driver.Position.DistanceTo(to)} units away!");
                // Blocking permanent events keeps driver one on the drive task instead of reacting
                // to gunfire until the delayed callback clears it.
                driver.BlockPermanentEvents = true;
                driver.Task.DriveTo(veh, to, 0f, 60f, DrivingStyle.Rushed);
                lastRedirectionTime = Game.GameTime;
                redirects++;

                // After 10 seconds, allow them to chase the driver
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(10000, () =>
                {
                    driver.BlockPermanentEvents = false;
                    // The 10 s delay and the guard's strict greater-than 10 s mean the first
                    // redirect's callback sees redirects at 1 and only releases events; from the
                    // second on, driver one turns to chase and all occupants of both cars may
                    // leave them.
                    if (redirects >= 2)
                    {
                        driver.Task.VehicleChase(driver2);
                        foreach (Ped m in veh.Occupants)
                        {
                            if (m != null)
                                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m, (int)eCombatAttribute.CA_LEAVE_VEHICLES, true);
                        }
                        foreach (Ped m in veh2.Occupants)
                        {
                            if (m != null)
                                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, m, (int)eCombatAttribute.CA_LEAVE_VEHICLES, true);
                        }
                    }

                }));
            }

        },
        () => { }, 5000));

        // Recall peds from group two if they die, allow them to use vehicles again
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() =>
        driver2.IsAlive,
        () => { }
        ,
        () =>
        {
            // Same as for gang one: when driver two dies, the second passenger may leave the car.
            if (passenger2 != null)
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, passenger2, (int)eCombatAttribute.CA_LEAVE_VEHICLES, true);

        }, 1000));


        // End the event if the player gets too close to the vehicle
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() =>
        Game.Player.Character.Position.DistanceTo(veh.Position) >= 5f,
        () => { }
        ,
        () =>
        {
            // Runs once the player is within 5 units of car one; clearing InProgress breaks the
            // main watcher's condition.
            InProgress = false;
        }, 1000));

        // Get out if the player gets out of range
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() =>
        Game.Player.Character.Position.DistanceTo(veh.Position) <= DespawnDistance,
        () => { }
        ,
        () =>
        {
            // Same ending when the player is farther from car one than the base DespawnDistance.
            InProgress = false;
        }, 1000));
    }

    private void Scenario(EventContext context, Blip eventBlip)
    {
    }

    /// <summary>
    /// Draws from Util's shared random source, so calls close together, as for the four peds above,
    /// still pick independently.
    /// </summary>
    PedHash GetRandomPedHash(HashSet<PedHash> membersPool)
    {
        // ElementAt indexes the set in enumeration order, so every member in the pool can be
        // chosen.
        return membersPool.ElementAt(Util.RandomInt(membersPool.Count));
    }

    VehicleColor GetRandomVehicleColor(Random random, HashSet<VehicleColor> colors)
    {
        return (VehicleColor)random.Next(Enum.GetValues(typeof(VehicleColor)).Length);
    }

    /// <summary>
    /// Picks a random point within radius of the player, snapped to the ground, preferring points
    /// off screen.
    /// </summary>
    Vector3 GetRandomPositionAroundPlayer(Ped player, float radius)
    {
        Vector3 randomPosition;
        int attempt = 0;
        do
        {
            DebugService.Log($"Getting random pos around player | ATTEMPT: {attempt}");
            // For random values 0.25 and 0.5 with radius 100: angle is π/2, distance 50, cos 0 and
            // sin 1, so the point is 50 units north of the player.
            float randomAngle = Util.RandomFloat(0f, 1f) * 2 * (float)Math.PI;
            float randomDistance = Util.RandomFloat(0f, 1f) * radius;
            randomPosition = new Vector3(
                player.Position.X + randomDistance * (float)Math.Cos(randomAngle),
                player.Position.Y + randomDistance * (float)Math.Sin(randomAngle),
                player.Position.Z
            );
            DebugService.Log("[While] Driveby - Spawn Position");
            // The player's Z is replaced by the ground height so the vehicle spawns at street
            // level rather than mid-air or underground.
            randomPosition.Z = World.GetGroundHeight(randomPosition);
            // The loop repeats while the point is in view or the ground height is not above zero,
            // stopping after 10 attempts; the tenth point is returned even if it fails both tests.
            attempt++;
        } while ((IsPlayerLookingAtLocation(player, randomPosition) || World.GetGroundHeight(randomPosition) <= 0f) && attempt < 10);

        return randomPosition;
    }

    /// <summary>
    /// Tests whether a point falls inside a cone around the gameplay camera's view direction.
    /// </summary>
    bool IsPlayerLookingAtLocation(Ped player, Vector3 location)
    {
        Vector3 playerPosition = player.Position;
        Vector3 cameraPosition = GameplayCamera.Position;
        Vector3 cameraDirection = GameplayCamera.Direction;

        Vector3 directionToPoint = location - cameraPosition;
        directionToPoint.Normalize();

        float dotProduct = Vector3.Dot(cameraDirection, directionToPoint);
        // Both vectors are unit length, so the dot product is the cosine of the angle between
        // them; above 0.7 means within about 45.6 degrees of the view direction.
        return dotProduct > 0.7f;
    }
}
