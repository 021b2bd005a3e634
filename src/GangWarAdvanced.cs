/*
 * Stages a randomized fight between two gangs near the player, with optional gang vehicles that
 * the winners drive away in. The constructor builds six encounter presets, each of which resolves
 * its two gangs by name, with a hostile random fallback. Perform picks one preset, places it at a
 * random point of the nearest alley or at the player's position, and raises InProgress. Watchers
 * registered with GlobalAsync then chain off that flag. Scenario spawns and arms the peds, sets
 * them fighting, and adds watchers that detect a winner and that release peds, blips and vehicles
 * once InProgress drops. CurrentEncounter and spawnedVehicles are instance state that all these
 * callbacks share.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Linq;

public class GangWarAdvanced : DynamicEventBase
{
    // random generator for class
    private static readonly System.Random Rng = new System.Random();

    /// <summary>
    /// Preset for one fight: the two gangs, the radius used to scatter spawns, the member cap,
    /// whether only melee weapons are allowed, and whether gang vehicles are spawned. Location
    /// starts at Vector3.Zero and is only set by Perform.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        public int MaxMembers { get; set; }
        public bool MeleeOnly { get; set; }
        public bool SupportVehicles { get; set; }

        public string GangOneName { get; set; }
        public string GangTwoName { get; set; }

        public Gang Gang1 { get; set; }
        public Gang Gang2 { get; set; }

        // selected alley (if any) for this encounter
        public Alley SelectedAlley { get; set; } = null;

        // track vehicles per gang with availability
        public Dictionary<Gang, Dictionary<Vehicle, bool>> GangVehicles { get; set; } = new Dictionary<Gang, Dictionary<Vehicle, bool>>();

        public EventEncounter(string id, float radius, string gang1, string gang2, bool supportVehicles, int maxMembers = 5, bool meleeOnly = false) : base(id, Vector3.Zero, radius)
        {
            // Both gangs are looked up by display name, so a name that matches no gang leaves the
            // variable null and falls through to the random choice below.
            Gang gangOne = GangData.FindGangBy(GangDataStatic.GangAttribute.Name, gang1);
            Gang gangTwo = GangData.FindGangBy(GangDataStatic.GangAttribute.Name, gang2);

            // if a gang couldn't be found, pick a random one that is not friendly with the other
            if (gangOne == null) {
                // The fallback excludes the other gang itself and any gang it Likes or Respects.
                if (gangTwo != null)
                    gangOne = GangData.Gangs.Where(g => g != gangTwo && gangTwo.Relationships[g.Hash] != Relationship.Like && gangTwo.Relationships[g.Hash] != Relationship.Respect).ToList().GetRandomElement();
                else
                    gangOne = GangData.Gangs.GetRandomElement();
            }
            // When both names fail, gangOne has already been filled by the branch above, so
            // gangTwo is drawn from the gangs that gangOne does not Like or Respect. The plain
            // random draw on the else line runs only if gangOne is still null at this point.
            if (gangTwo == null) {
                if (gangOne != null)
                    gangTwo = GangData.Gangs.Where(g => g != gangOne && gangOne.Relationships[g.Hash] != Relationship.Like && gangOne.Relationships[g.Hash] != Relationship.Respect).ToList().GetRandomElement();
                else
                    gangTwo = GangData.Gangs.GetRandomElement();
            }

            Gang1 = gangOne;
            Gang2 = gangTwo;

            SupportVehicles = supportVehicles;
            MaxMembers = maxMembers;
            MeleeOnly = meleeOnly;
        }
    }

    /// <summary>
    /// Replaced on every Perform. The watcher lambdas read this field through the instance rather
    /// than capturing a copy, so they always see the latest encounter.
    /// </summary>
    private EventEncounter CurrentEncounter;

    public override string Name => "GangWarAdvanced";

    public override Vector3 GetClosestLocation(Vector3 playerPosition)
    {
        // The argument is not used: the result is a random point within 200 of the player
        // character's current position.
        return Game.Player.Character.Position.Around(200);
    }

    public override float MaxTriggerDistance => 300;
    private HashSet<Vehicle> spawnedVehicles = new HashSet<Vehicle>();

    public override bool HasNoStaticLocation => true;
    public override float SpawnRadius => 150f;
    public override float DespawnDistance => 180f;

    public override Vector3 BoundaryStart { get; } = new Vector3(-755.6286f, -1964.074f, 151.8638f);
    public override Vector3 BoundaryEnd { get; } = new Vector3(1132.507f, -984.4933f, 127.2494f);

    public GangWarAdvanced(int interval) : base(interval)
    {
        // Six presets, cast to the base encounter type for the base class's set. Per preset, the
        // radius controls spawn scatter and sample spacing. For example, GangWar-2 has radius 1,
        // which Scenario raises to a spacing of 2.
        _encounters = new HashSet<DynamicEventBase.EventEncounter>(
            new HashSet<EventEncounter>
            {
                new EventEncounter("GangWar-1", 10f, "Ballas", "Families", true, 5, false),
                new EventEncounter("GangWar-2", 1f, "Ballas", "Families", false, 3, true),
                new EventEncounter("GangWar-3", 5f,"Vagos", "Varrios", false, 3, true),
                new EventEncounter("GangWar-4", 10f,"Ballas", "Marabunta", true, 5, false),
                new EventEncounter("GangWar-5", 10f,"Varrios", "Lost", true, 5, false),
                new EventEncounter("GangWar-6", 30f,"Ballas", "Lost", true, 7, false)
            }.Cast<DynamicEventBase.EventEncounter>()
        );
    }

    public override void Perform(EventContext context, Vector3 location)
    {
        // The two null checks make Perform return before InProgress is set or any watcher is
        // registered, so a skipped run leaves no background work behind.
        CurrentEncounter = (EventEncounter)_encounters.GetRandomElement();

        if (CurrentEncounter == null)
        {
            DebugService.Log("[DynamicEvent | GangWarAdvanced] No valid encounter found, skipping event!");
            return;
        }
        if (CurrentEncounter.Gang1 == null || CurrentEncounter.Gang2 == null)
        {
            DebugService.Log($"[DynamicEvent | GangWarAdvanced] Encounter {CurrentEncounter.Id} has no valid gangs assigned, skipping!");
            return;
        }

        // Try to get an alley near the player for this encounter.
        CurrentEncounter.SelectedAlley = ResolveAlleyForEncounter(Game.Player.Character.Position);

        // An alley with no stretches is treated like no alley, and the event centers on the player
        // instead.
        if (CurrentEncounter.SelectedAlley != null && CurrentEncounter.SelectedAlley.Stretches.Count > 0)
        {
            // pick a random point along the alley
            Vector3 alleyPoint = CurrentEncounter.SelectedAlley.RandomPoint(Rng);
            DebugService.Log($"[DynamicEvent | GangWarAdvanced] Chose alley '{CurrentEncounter.SelectedAlley.Name}' for encounter at {alleyPoint}.");
            CurrentEncounter.Location = alleyPoint;
        }
        else
        {
            DebugService.Log("[DynamicEvent | GangWarAdvanced] No alleys available; falling back to player area.");
            CurrentEncounter.Location = Game.Player.Character.Position;
        }

        InProgress = true;
        LastLocation = CurrentEncounter.Location;

        // When blips are disabled, a Blip with handle -1 is passed on, and the cleanup watcher
        // only deletes the event blip when blips are enabled.
        var eventBlip = new Blip(-1);
        if (!Config.DynamicEvents.DisableBlips)
            eventBlip = HandleEventBlip(CurrentEncounter.Location, context, BlipSprite.DollarSignStroked);

        // The fight is only staged once the player is at least 150 from the location, so the
        // spawning happens out of the player's close view.
        // A run that has ended by then stages nothing.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => InProgress && Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 150,
            () => { },
            () => { if (InProgress) Scenario(context, eventBlip); }
        ));

        // This watcher ends the event once the player is beyond DespawnDistance (180); that also
        // stops the melee watchers and triggers the cleanup watcher.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) <= DespawnDistance,
            () => { },
            () => InProgress = false
        ));
    }

    // -------------------
    // Helper: alley resolution
    // -------------------
    private Alley ResolveAlleyForEncounter(Vector3 playerPos)
    {
        // Any exception from the registry is logged and turned into null, which sends Perform to
        // the player-position branch.
        try
        {
            // Prefer an alley near the player
            return AlleyRegistry.FindNearestAlley(playerPos);
        }
        catch (System.Exception ex)
        {
            DebugService.Log($"[DynamicEvent | GangWar] ResolveAlleyForEncounter failed: {ex.Message}");
            return null;
        }
    }

    // -------------------
    // Scenario: spawn peds grouped into an alley or fallback radius
    // -------------------
    private void Scenario(EventContext context, Blip eventBlip)
    {
        SecurityCameras.Suppress = true;

        Vector3 center = CurrentEncounter.Location; // center of the event (alley point or fallback)
        // Random.Next excludes its upper bound, so MaxMembers 5 yields 1 to 4 members per side,
        // and MaxMembers 3 yields 1 or 2.
        int g1Count = Rng.Next(1, CurrentEncounter.MaxMembers);
        int g2Count = Rng.Next(1, CurrentEncounter.MaxMembers);

        HashSet<Ped> gang1Members = new HashSet<Ped>();
        HashSet<Ped> gang2Members = new HashSet<Ped>();

        // Prepare spawn sample points along the chosen alley (if any),
        // otherwise we'll sample around `center`.
        var spawnSamples = BuildSpawnSamples(CurrentEncounter.SelectedAlley, Math.Max(2f, CurrentEncounter.Radius)).ToList();
        // The center goes at index 0 because PickSpawn biases most spawns toward samples[0]. Both
        // branches leave at least one sample in the list, which PickSpawn needs.
        if (spawnSamples.Count == 0)
        {
            // ensure fallback single-point sampling
            spawnSamples.Add(center);
        }
        else
        {
            // ensure the center is prepended
            spawnSamples.Insert(0, center);
        }

        // spawn gang 1
        for (int i = 0; i < g1Count; i++)
        {
            Vector3 spawnPos = PickSpawn(spawnSamples, Rng, CurrentEncounter.Radius);
            PedHash memberModel = GetRandomPedHash(CurrentEncounter.Gang1.MembersPool.ToHashSet());
            Ped person = ImmersifyII.CreatePed(memberModel, spawnPos);
            
            GarbageCleaner.AddEntity(person);
            if (person == null) continue;

            person.SetConfigFlag((int)CustomPedFlags.EventPed, true);
            person.RelationshipGroup = CurrentEncounter.Gang1.Hash;
            // Health 300 and armor 200 make each fighter take longer to drop, so the fight lasts.
            person.Health = 300;
            person.Armor = 200;

            if (Config.DynamicEvents.GangWarParticipantBlips)
            {
                var blip = person.AddBlip();
                {
                    blip.Scale = 0.5f;
                    blip.IsShortRange = true;
                    blip.Name = CurrentEncounter.Gang1.Name;
                    blip.Color = CurrentEncounter.Gang1.blipColor;
                    GarbageCleaner.AddBlip(blip, GarbageCleaner.BlipTypes.Default);
                };
            }

            // The result is a random cash amount from 100 to 2499, since the upper bound is
            // exclusive.
            person.Money = Rng.Next(100, 2500);

            if (CurrentEncounter.MeleeOnly)
            {
                PedWeaponsManager.Instance.ForceGiveMeleeToPed(person);
                person.CanSwitchWeapons = false;
                // The condition holds only while the ped is alive, the event runs, and the current
                // weapon is not melee. The response strips every weapon and hands back a melee
                // one. CanSwitchWeapons is turned off on the line above so the ped cannot pick a
                // gun from its inventory.
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => person.IsAlive && InProgress && person.Weapons.Current.Group != WeaponGroup.Melee,
                    () => { person.Weapons.RemoveAll(); PedWeaponsManager.Instance.ForceGiveMeleeToPed(person); },
                    () => { },
                    200
            ));
            }
            else
            {
                PedWeaponsManager.Instance.ForceGiveWeaponToPed(person);
            }

            gang1Members.Add(person);
        }

        // spawn gang 2
        for (int i = 0; i < g2Count; i++)
        {
            Vector3 spawnPos = PickSpawn(spawnSamples, Rng, CurrentEncounter.Radius);
            PedHash memberModel = GetRandomPedHash(CurrentEncounter.Gang2.MembersPool.ToHashSet());
            Ped person = ImmersifyII.CreatePed(memberModel, spawnPos);
            if (person == null) continue;
            person.SetConfigFlag((int)CustomPedFlags.EventPed, true);
            GarbageCleaner.AddEntity(person);
            person.RelationshipGroup = CurrentEncounter.Gang2.Hash;
            person.Money = Rng.Next(100, 2500);
            person.Health = 300;
            person.Armor = 200;

            if (Config.DynamicEvents.GangWarParticipantBlips)
            {
                var blip = person.AddBlip();
                {
                    blip.Scale = 0.5f;
                    blip.IsShortRange = true;
                    blip.Name = CurrentEncounter.Gang2.Name;
                    blip.Color = CurrentEncounter.Gang2.blipColor;
                    GarbageCleaner.AddBlip(blip, GarbageCleaner.BlipTypes.Default);
                }
            }

            if (CurrentEncounter.MeleeOnly)
            {
                PedWeaponsManager.Instance.ForceGiveMeleeToPed(person);
                person.CanSwitchWeapons = false;
                GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => person.IsAlive && InProgress && person.Weapons.Current.Group != WeaponGroup.Melee,
                    () => { person.Weapons.RemoveAll(); PedWeaponsManager.Instance.ForceGiveMeleeToPed(person); },
                    () => { },
                    200
            ));
            }
            else
            {
                PedWeaponsManager.Instance.ForceGiveWeaponToPed(person);
            }

            gang2Members.Add(person);
        }

        // make them fight cross-group
        foreach (var m in gang1Members)
            foreach (var e in gang2Members)
                m.Task.FightAgainst(e);

        foreach (var m in gang2Members)
            foreach (var e in gang1Members)
                m.Task.FightAgainst(e);

        // completion watcher
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => gang1Members.Any(m => m.Exists() && !m.IsDead) && gang2Members.Any(m => m.Exists() && !m.IsDead) && InProgress,
            () => { },
            () =>
            {
                CheckAndHandleWandering(gang1Members, gang2Members);
                CheckAndHandleWandering(gang2Members, gang1Members);
                // Completed is replaced by a one-entry map for this encounter's Id, and the
                // InProgress drop on the next line releases the cleanup watcher.
                Completed = new Dictionary<string, bool>() { { CurrentEncounter.Id, true } };
                InProgress = false;
            }
            ));

        // cleanup
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => InProgress,
            () => { },
            () =>
            {
                gang1Members.ForEach(m => { if (m.AttachedBlip != null) m.AttachedBlip.Delete(); m.MarkAsNoLongerNeeded(); });
                gang2Members.ForEach(m => { if (m.AttachedBlip != null) m.AttachedBlip.Delete(); m.MarkAsNoLongerNeeded(); });
                if (!Config.DynamicEvents.DisableBlips) { eventBlip.Alpha = 0; eventBlip.Delete(); }
                spawnedVehicles.ForEach(v => v.MarkAsNoLongerNeeded()); spawnedVehicles = new HashSet<Vehicle>();
            }
            ));

        if (CurrentEncounter.SupportVehicles)
        {
            // With no selected alley, the width falls back to the enum's default value. Any width
            // listed in IsVehicleAllowedWidth skips vehicles entirely.
            if (IsVehicleAllowedWidth(CurrentEncounter.SelectedAlley?.Width ?? 0))
                SpawnVehicles(Rng);
            else
                DebugService.Log($"[DynamicEvent | GangWar] Skipping vehicles due to alley width: {CurrentEncounter.SelectedAlley?.Width}");
        }
    }

    // -------------------
    // Spawn helpers
    // -------------------
    private IEnumerable<Vector3> BuildSpawnSamples(Alley alley, float spacing)
    {
        // An empty result is allowed. Both callers then fall back to a single point.
        if (alley == null || alley.Stretches == null || alley.Stretches.Count == 0) yield break;

        // For each stretch, sample points evenly and yield them.
        foreach (var s in alley.Stretches)
        {
            // Stretches of 0.1 or shorter yield only their midpoint, which avoids dividing a
            // near-zero length into steps.
            float len = (s.Start - s.End).Length();
            if (len <= 0.1f)
            {
                yield return s.Midpoint;
                continue;
            }

            // The number of steps is at least 1, so both endpoints are always emitted. For a
            // stretch of length 20 and spacing 10, steps is 2 and t takes 0, 0.5 and 1, giving
            // three points. For length 5 and spacing 8, steps is 1 and the two endpoints are
            // emitted.
            int steps = Math.Max(1, (int)Math.Floor(len / spacing));
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                Vector3 p = s.Start + (s.End - s.Start) * t;
                yield return p;
            }
        }
    }

    /// <summary>
    /// The caller must pass a non-empty list. With 70% chance the result lies within 0.6 of the
    /// radius around samples[0], for example within 6 when the radius is 10. Otherwise any sample,
    /// the center included, is scattered within the full radius.
    /// </summary>
    private Vector3 PickSpawn(List<Vector3> samples, Random rng, float radius)
    {
        if (samples.Count > 0 && rng.NextDouble() < 0.7)
            return samples[0].Around(radius * 0.6f); // bias toward center
        var sample = samples[rng.Next(samples.Count)];
        return sample.Around(radius);
    }

    // -------------------
    // Utilities
    // -------------------
    private void CheckAndHandleWandering(HashSet<Ped> members, HashSet<Ped> enemies)
    {
        // Enemies that no longer exist count as dead. The method does nothing unless the whole
        // opposing side is gone.
        bool allEnemiesDead = enemies.All(e => !e.Exists() || e.IsDead);
        if (!allEnemiesDead) return;

        // If all enemies are dead, have surviving members enter a vehicle and drive
        foreach (var member in members)
        {
            if (!member.Exists() || member.IsDead) continue;

            // The member's gang is recovered from its relationship group hash, which Scenario set
            // to the gang's Hash.
            Gang gang = GangData.FindGangBy(GangDataStatic.GangAttribute.Hash, member.RelationshipGroup);

            if (CurrentEncounter.GangVehicles.TryGetValue(gang, out var gangVehicles))
            {
                // Dictionary.FirstOrDefault returns a default pair with a null Key when nothing is
                // unclaimed, and the null check below sends that member wandering.
                var availableVehicleEntry = gangVehicles.FirstOrDefault(v => v.Value == false && v.Key.Exists());
                var availableVehicle = availableVehicleEntry.Key;

                if (availableVehicle != null && availableVehicle.Exists())
                {
                    // The vehicle is marked as claimed before the next survivor is processed, so
                    // two survivors never pick the same vehicle in this loop.
                    CurrentEncounter.GangVehicles[gang][availableVehicle] = true;

                    if (availableVehicle.IsSeatFree(VehicleSeat.Driver))
                        member.Task.EnterVehicle(availableVehicle, VehicleSeat.Driver);
                    else
                        member.Task.EnterVehicle(availableVehicle, VehicleSeat.Any);

                    // Once seated, the ped drives off.
                    var destination = availableVehicle.Position.Around(200f);
                    // The watcher polls every 500 until the member is seated, dies, or disappears.
                    // DriveTo is issued only if the member actually ended up in that vehicle. The
                    // destination is fixed at claim time, within 200 of where the vehicle stood.
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => member.Exists() && !member.IsDead && !member.IsInVehicle(availableVehicle), () => { },
                        () => { if (member.IsInVehicle(availableVehicle)) member.Task.DriveTo(availableVehicle, destination, 10f, 20f, DrivingStyle.Normal); }, 500));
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

            // Every survivor is released to the game after getting its task, whether it drives or
            // wanders.
            member.MarkAsNoLongerNeeded();
        }
    }

    private PedHash GetRandomPedHash(HashSet<PedHash> membersPool)
    {
        // The pool must be non-empty: Next(0) returns 0, and ElementAt(0) on an empty set throws.
        return membersPool.ElementAt(Rng.Next(membersPool.Count));
    }

    /// <summary>
    /// Only these three widths block vehicles. Any other value, including an unlisted one, allows
    /// them.
    /// </summary>
    private bool IsVehicleAllowedWidth(AlleyWidth width)
    {
        switch (width)
        {
            case AlleyWidth.VisorAlley:
            case AlleyWidth.SpringleftAlley:
            case AlleyWidth.Continuous:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// A linear scan over every registered alley with an allowed width. On a tie the first alley
    /// found wins. The result is null when no alley qualifies. An alley without stretches measures
    /// float.MaxValue and so is never picked.
    /// </summary>
    private Alley FindNearestAllowedAlley(Vector3 pos)
    {
        Alley best = null;
        float bestDist = float.MaxValue;
        foreach (var al in AlleyRegistry.All)
        {
            if (!IsVehicleAllowedWidth(al.Width)) continue;
            float d = DistanceToAlley2D(pos, al);
            if (d < bestDist) { bestDist = d; best = al; }
        }
        return best;
    }


    /// <summary>
    /// Height is ignored, so an alley directly above or below the point counts as close. The result
    /// is the smallest distance over all stretches.
    /// </summary>
    private float DistanceToAlley2D(Vector3 p3, Alley alley)
    {
        Vector2 p = new Vector2(p3.X, p3.Y);
        float best = float.MaxValue;
        foreach (var s in alley.Stretches)
        {
            Vector2 a = new Vector2(s.Start.X, s.Start.Y);
            Vector2 b = new Vector2(s.End.X, s.End.Y);
            float d = DistancePointToSegment2D(p, a, b);
            if (d < best) best = d;
        }
        return best;
    }

    private float DistancePointToSegment2D(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float ab2 = ab.X * ab.X + ab.Y * ab.Y;
        // A zero-length segment is measured as a plain point-to-point distance, which avoids
        // dividing by zero in the projection.
        if (ab2 <= 1e-6f) return (p - a).Length();
        float t = Dot(p - a, ab) / ab2;
        // Clamping keeps the projection on the segment. For a from (0,0) to (10,0) and p at
        // (15,3), t is 150/100 = 1.5, clamped to 1, so the nearest point is (10,0) and the
        // distance is about 5.83.
        t = Util.Clamp(t, 0f, 1f);
        Vector2 proj = a + ab * t;
        return (p - proj).Length();
    }

    private float Dot(Vector2 u, Vector2 v) => u.X * v.X + u.Y * v.Y;

    private void SpawnVehicles(Random rnd)
    {
        // Uses the selected alley when its width allows vehicles. Otherwise it falls back to the
        // nearest allowed alley to the player.
        var width = CurrentEncounter.SelectedAlley?.Width ?? 0;
        var alley
            = IsVehicleAllowedWidth(width)
                ? CurrentEncounter.SelectedAlley
                : FindNearestAllowedAlley(Game.Player.Character.Position); // fallback: any nearby allowed alley

        if (alley == null)
        {
            DebugService.Log("[DynamicEvent | GangWar] No suitable alley for vehicles; skipping.");
            return;
        }

        // A spacing of 8 is fixed here, independent of the encounter radius. Each vehicle then
        // lands within 4 of a sample point.
        var samples = BuildSpawnSamples(alley, spacing: 8f).ToList();
        if (samples.Count == 0) samples.Add(CurrentEncounter.Location);

        // Gives 2 or 3 vehicles, since the upper bound is exclusive.
        int vehicleCount = rnd.Next(2, 4);

        for (int i = 0; i < vehicleCount; i++)
        {
            // Even values from 0 to 9 pick Gang1, so each vehicle goes to either gang with equal
            // chance. One gang can end up with all the vehicles.
            int gangChoice = rnd.Next(10);
            Gang currentGang = gangChoice % 2 == 0 ? CurrentEncounter.Gang1 : CurrentEncounter.Gang2;

            // The gang's VehiclesPool and VehicleColors must be non-empty, for the same reason as
            // GetRandomPedHash.
            VehicleHash vehicleHash = currentGang.VehiclesPool.ElementAt(rnd.Next(currentGang.VehiclesPool.Count));
            Vector3 spawn = samples[rnd.Next(samples.Count)].Around(4f);
            Vehicle vehicle = World.CreateVehicle(vehicleHash, spawn);
            
            GarbageCleaner.AddEntity(vehicle);
            if (vehicle == null || !vehicle.Exists()) continue;

            var color = currentGang.VehicleColors.ElementAt(rnd.Next(currentGang.VehicleColors.Count));
            // Both colors come from the same draw, so each vehicle is a single gang color.
            vehicle.Mods.PrimaryColor = color;
            vehicle.Mods.SecondaryColor = color;

            spawnedVehicles.Add(vehicle);

            if (!CurrentEncounter.GangVehicles.ContainsKey(currentGang))
                CurrentEncounter.GangVehicles[currentGang] = new Dictionary<Vehicle, bool>();

            // false marks the vehicle as unclaimed. CheckAndHandleWandering sets it to true when a
            // survivor takes it. The inner map is created the first time a gang gets a vehicle.
            CurrentEncounter.GangVehicles[currentGang][vehicle] = false;
        }
    }

    private VehicleColor GetRandomVehicleColor(Random random, HashSet<VehicleColor> colors)
    {
        var colorArray = Enum.GetValues(typeof(VehicleColor));
        return (VehicleColor)random.Next(colorArray.Length);
    }
}
