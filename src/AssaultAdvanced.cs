/*
 * Runs a roaming street-assault event. Perform picks one of three encounter ids and places a scene
 * centre in the nearest alley, or close to the player when no alley is found. It then works out
 * facing spots for two peds and waits for the player to come within 150 m before handing over to
 * Scenario. Scenario takes over a nearby pedestrian as the victim, spawns an unarmed thug and
 * registers polling async events that share the instance fields: a main loop that keeps the
 * beating going, an intrusion watcher, and a cleanup that releases the spawned peds once
 * InProgress turns false. StartBeatingLoop, PlayThugCombo and PlayNextPunch schedule timed punch
 * animations, while the remaining private methods supply flat-plane geometry and a camera
 * view-cone test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using System.Windows.Forms;

/// <summary>
/// Dynamic event with no fixed location; each run builds its scene around wherever the player is,
/// and InProgress is the switch that the main loop, the intrusion watcher and the cleanup test.
/// </summary>
public class AssaultAdvanced : DynamicEventBase
{
    /// <summary>
    /// Per-id scene data filled in by Perform; the base location starts at zero and is overwritten
    /// with the scene centre on each run.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        public Vector3 VictimPosition;
        public float VictimHeading;
        public Vector3 ThugPosition;
        public float ThugHeading;
        /// <summary>
        /// Null when the alley lookup threw or found nothing, in which case Perform falls back to a
        /// point near the player.
        /// </summary>
        public Alley SelectedAlley;
        public EventEncounter(string id) : base(id, Vector3.Zero, 0f) { }
    }

    /// <summary>
    /// Set by Perform and read later by the async lambdas, which see whichever encounter is current
    /// when they run.
    /// </summary>
    private EventEncounter CurrentEncounter;
    private Ped victim;
    private Ped thug;
    private Blip sceneBlip;
    /// <summary>
    /// Static, so all instances share one generator for jitter, victim choice, money, damage and
    /// the flee-or-fight roll.
    /// </summary>
    private static readonly Random Rng = new Random();
    /// <summary>
    /// Entities that the cleanup event marks as no longer needed when a run ends; being a set, it
    /// never holds the same ped twice.
    /// </summary>
    private readonly HashSet<Entity> Spawned = new HashSet<Entity>();
    /// <summary>
    /// Set by the intrusion watcher; once true, the main loop stops re-tasking the thug to fight
    /// the victim.
    /// </summary>
    private bool PlayerIntruded = false;
    /// <summary>
    /// Counts scenes whose victim landed more than 12 m from the centre; it is never reset here, so
    /// it accumulates over the instance's lifetime.
    /// </summary>
    private int FailuresToStart = 0;

    public AssaultAdvanced(int interval) : base(interval)
    {
        // Three fixed ids; Perform picks one at random, and that id is what Completed records when
        // the scene ends.
        _encounters = new HashSet<EventEncounter>
        {
            new EventEncounter("Assault-1"),
            new EventEncounter("Assault-2"),
            new EventEncounter("Assault-3"),
        }.Cast<DynamicEventBase.EventEncounter>().ToHashSet();
    }

    public override string Name => "AssaultAdvanced";

    public override bool HasNoStaticLocation => true;

    public override float SpawnRadius => 150f;

    // Closest location to the player
    public override Vector3 GetClosestLocation(Vector3 playerPosition)
    {
        // Ignores the argument and returns a randomised point around the player's character with
        // radius 100, so repeated calls give different points.
        return Game.Player.Character.Position.Around(100f);
    }

    public override void Perform(EventContext context, Vector3 location)
    {
        // A null pick abandons the run before anything is spawned.
        CurrentEncounter = (EventEncounter)_encounters.GetRandomElement();

        if (CurrentEncounter == null)
        {
            InProgress = false;
            return;
        }

        // ----- ALWAYS use an alley (fallback to a point near the player if none)
        CurrentEncounter.SelectedAlley = ResolveAlley(Game.Player.Character.Position);

        Vector3 baseApprox;
        // An alley with no stretches is handled like no alley at all; NearestStretch also returns
        // null for it below.
        if (CurrentEncounter.SelectedAlley == null || CurrentEncounter.SelectedAlley.Stretches.Count == 0)
        {
            baseApprox = Game.Player.Character.Position.Around(10f);
            // no alley: we'll default orientation to player forward below
        }
        else
        {
            baseApprox = CurrentEncounter.SelectedAlley.RandomPoint(Rng);
        }

        // Set encounter location (scene center)
        CurrentEncounter.Location = baseApprox;

        // ----- Closest point on nearest stretch (for reference) and per-stretch tangent/perp
        var stretch = NearestStretch(CurrentEncounter.SelectedAlley, baseApprox, out float _, out Vector3 closest);
        // Walk direction comes from the nearest stretch flattened to XY, or from the player's
        // forward vector when NearestStretch returns null.
        Vector3 tangent = stretch != null ? SafeFlatNormalize(stretch.End - stretch.Start) : SafeFlatNormalize(Game.Player.Character.ForwardVector);
        // SafeFlatNormalize returns the zero vector for a too-short input, such as a stretch whose
        // ends coincide in XY, so any length under 0.5 means no direction and +Y is used instead.
        if (tangent.Length() < 0.5f) // degenerate
            tangent = new Vector3(0f, 1f, 0f);
        // Tangent rotated 90 degrees counterclockwise in XY; for example, tangent (1,0) gives perp
        // (0,1).
        Vector3 perp = new Vector3(-tangent.Y, tangent.X, 0f);

        // small right/left jitter so both aren’t perfectly centered
        CurrentEncounter.VictimPosition = baseApprox
            + (tangent * 1.4f)
            + (perp * (float)(Rng.NextDouble() * 0.6 - 0.3));

        // The pair ends up about 2 m apart along the tangent (victim 1.4 ahead, thug 0.6 behind
        // the centre) with sideways jitter of up to ±0.3 for the victim and ±0.2 for the thug.
        CurrentEncounter.ThugPosition = baseApprox
            - (tangent * 0.6f)
            + (perp * (float)(Rng.NextDouble() * 0.4 - 0.2));

        // faces each other, along the walk direction
        CurrentEncounter.VictimHeading = HeadingTowards(CurrentEncounter.VictimPosition, CurrentEncounter.ThugPosition);
        // With tangent (1,0), the victim gets a heading of about 90 degrees and the thug about
        // 270.
        CurrentEncounter.ThugHeading = HeadingTowards(CurrentEncounter.ThugPosition, CurrentEncounter.VictimPosition);

        // Start logic & despawn/cleanup
        InProgress = true;
        // Reset on each run so an earlier intrusion doesn't stop the new thug from fighting the
        // victim.
        PlayerIntruded = false;
        LastLocation = CurrentEncounter.Location;

        if (!Config.DynamicEvents.DisableBlips)
            sceneBlip = HandleEventBlip(CurrentEncounter.Location, context, (BlipSprite)864, null);

        // Despawn if far
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) <= DespawnDistance,
            () => { },
            () => { InProgress = false; },
            1000
        ));

        // wait until player is within 150m before spawning
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 150f,
            () => { },
            () =>
            {
                // Scenario reads CurrentEncounter again when it runs, not the value captured here.
                this.Scenario(context);
            },
            1000
        ));
    }

    /// <summary>
    /// Runs once the player is close; it turns an existing pedestrian into the victim, spawns the
    /// thug and registers the loops that drive and end the scene.
    /// </summary>
    private void Scenario(EventContext context)
    {
        // ----- Select victim (pedestrian on foot, close, not in sight of player)
        SecurityCameras.Suppress = true;

        // Candidates are alive humans 10 to 60 m from the player, on foot, outside the camera
        // cone, and neither cops nor gang members.
        var victims = World.GetAllPeds()
            .Where(p => p.IsHuman && p.IsAlive && !GangData.IsPedCop(p))
            .Where(p => p.Position.DistanceTo(Game.Player.Character.Position) >= 10f &&
                        p.Position.DistanceTo(Game.Player.Character.Position) <= 60f)
            .Where(p => !IsPedInPlayerFOV(p) && !p.IsInVehicle() && !GangData.IsPedGangMember(p))
            .ToList();

        // Nothing has been spawned yet, so ending the run here leaves nothing to release.
        if (victims.Count == 0)
        {
            InProgress = false;
            return;
        }

        victim = victims.GetRandomElement();
        if (victim == null || !victim.Exists())
        {
            InProgress = false;
            return;
        }

        // Prepare victim
        victim.Task.ClearAllImmediately();
        // Clearing tasks and blocking permanent events keeps ambient AI reactions from overriding
        // the scripted behaviour.
        victim.SetIsPersistentNoClearTask(true);
        victim.BlockPermanentEvents = true;

        victim.SetConfigFlag(122, true);

        // Final preposition positions & headings
        victim.Position = CurrentEncounter.VictimPosition;
        // The chosen ped is teleported from up to 60 m away onto the precomputed spot; the guard
        // at the end of this method checks where it actually landed.
        victim.Heading = CurrentEncounter.VictimHeading;
        victim.Task.HandsUp(-1);
        victim.IsPositionFrozen = false;
        victim.BlockPermanentEvents = true;
        DebugService.Log($@"[Assault] Victim {victim.Handle} spawned at {victim.Position} with heading {victim.Heading}");

        // Spawn thug
        thug = ImmersifyII.CreatePed(unchecked((PedHash)(-459818001)), CurrentEncounter.ThugPosition, 0f);
        // If the thug fails to spawn the victim has already been taken over, so it is released
        // here.
        if (thug == null || !thug.Exists())
        {
            victim.BlockPermanentEvents = false;
            victim.MarkAsNoLongerNeeded();
            InProgress = false;
            return;
        }
        // Both peds go to GarbageCleaner and to Spawned; the cleanup event below releases the
        // Spawned entries when the run ends.
        GarbageCleaner.AddEntity(thug);
        GarbageCleaner.AddEntity(victim);
        Spawned.Add(thug);
        Spawned.Add(victim);

        thug.Heading = CurrentEncounter.ThugHeading;
        thug.Voice = "A_M_M_SOUCENT_03_BLACK_FULL_01";
        // Random.Next excludes its upper bound, so the thug carries 50 to 249.
        thug.Money = Rng.Next(50, 250);
        thug.SetConfigFlag(42, true);
        // With his weapons removed, the thug fights unarmed, which matches the unarmed melee clips
        // PlayThugCombo plays.
        thug.Weapons.RemoveAll();

        // Blips for gang-war semantics
        if (Config.DynamicEvents.GangWarParticipantBlips)
        {
            // These blips go only to GarbageCleaner, not Spawned, so the cleanup event below
            // doesn't touch them.
            Blip victimBlip = victim.AddBlip();
            victimBlip.Scale = 0.45f;
            victimBlip.Color = BlipColor.Blue;
            victimBlip.IsShortRange = true;
            GarbageCleaner.AddBlip(victimBlip);

            Blip thugBlip = thug.AddBlip();
            thugBlip.Scale = 0.45f;
            thugBlip.Color = BlipColor.Red;
            thugBlip.IsShortRange = true;
            GarbageCleaner.AddBlip(thugBlip);
        }

        // drive both simultaneously
        StartBeatingLoop(thug, victim);

        // Main loop
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => InProgress && victim.Exists() && victim.IsAlive && thug.Exists() && !thug.IsDead,
            () =>
            {
                // Every 500 ms tick restores the victim to 200 health before applying tap damage,
                // so the hits never accumulate. The loop ends when either ped is gone or dead, or
                // when InProgress turns false, and any of these ends records the encounter id as
                // completed.
                victim.Health = 200;
                victim.RequestAndPlayAnim("random@mugging4", "flee_backward_loop_shopkeeper",
                    1f, 1f, -1, 1, 0f);
                // Once the player has intruded the thug keeps the reaction he was given.
                if (!PlayerIntruded) thug.Task.FightAgainst(victim);
                // There are two ticks per second, which is why ApplyTapDamage halves its
                // per-second figure.
                ApplyTapDamage(victim, minPerSecond: 2, maxPerSecond: 6);
                thug.Task.LookAt(victim, 500);
                victim.Task.LookAt(thug, 500);
            },
            () => { Completed = new Dictionary<string, bool>() { { CurrentEncounter.Id, true } }; InProgress = false; },
            500
        ));

        // intrude detection
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => InProgress && Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) > 25f,
            () =>
            {
                // Logs every 500 ms while the player stays more than 25 m from the scene centre.
                DebugService.Log($@"[Assault] Watching for intrusion on assault; player at {Game.Player.Character.Position} (distance: {Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location)})");
            },
            () =>
            {
                // Reached once the player comes within 25 m, or once InProgress turns false. From
                // then on, the main loop leaves the thug's task alone; roughly 60% of the time he
                // flees the player, otherwise he fights the player.
                PlayerIntruded = true;
                if (Rng.NextDouble() < 0.6)
                {
                    thug.Task.FleeFrom(Game.Player.Character, -1);
                }
                else
                {
                    thug.Task.FightAgainst(Game.Player.Character);
                }
            },
            500
        ));

        // cleanup
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => InProgress,
            () => { },
            () =>
            {
                // Runs when InProgress turns false, whether from the despawn check, the main
                // loop's end or the failure guard below.
                if (sceneBlip != null && sceneBlip.Exists())
                {
                    sceneBlip.Alpha = 0;
                    sceneBlip.Delete();
                }
                foreach (var e in Spawned)
                    if (e.Exists()) e.MarkAsNoLongerNeeded();
                // Clearing the set means the next run tracks only its own victim and thug.
                Spawned.Clear();
            },
            1000
        ));

        // Additional failure guard if scene spawned in air/wall
        if (victim.Position.DistanceTo(CurrentEncounter.Location) > 12f)
        {
            // A victim more than 12 m from the centre means the teleport missed; only the fourth
            // such scene counted by this instance stops the run, and earlier ones keep playing.
            FailuresToStart++;
            if (FailuresToStart > 3) InProgress = false;
        }
    }

    /// <summary>
    /// Starts the punch schedule and, 400 ms later, puts the victim into the looping backward-flee
    /// clip, which the main loop then replays on every tick.
    /// </summary>
    private void StartBeatingLoop(Ped thug, Ped victim)
    {
        DebugService.Log($@"[Assault] Starting beating loop for thug {thug.Handle} and victim {victim.Handle}");
        // Play thug attack combo
        PlayThugCombo(thug, victim);

        // Victim cowers
        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(400, () =>
        {
            // The ped may have been removed during the 400 ms wait.
            if (!victim.Exists()) return;
            victim.RequestAndPlayAnim("random@mugging4", "flee_backward_loop_shopkeeper",
                1f, 1f, -1, 1, 0f);
        }));
    }

    /// <summary>
    /// True if the ped is playing any of the four unarmed melee clips the combo uses; the || chain
    /// stops at the first match.
    /// </summary>
    private bool IsAnyMeleeAnimPlaying(Ped p)
    {
        return SafeNative.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,
                       p, "melee@unarmed@streamed_core", "heavy_punch_a") ||
               SafeNative.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,
                       p, "melee@unarmed@streamed_core", "heavy_punch_b") ||
               SafeNative.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,
                       p, "melee@unarmed@streamed_core", "light_punch") ||
               SafeNative.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM,
                       p, "melee@unarmed@streamed_core", "ground_attack_on_spot");
    }

    /// <summary>
    /// Plays one light punch at once and schedules four more, while a PlayingAnim custom-data flag
    /// marks the thug as busy.
    /// </summary>
    private void PlayThugCombo(Ped thug, Ped victim)
    {
        if (!thug.Exists() || !victim.Exists()) return;
        thug.Task.ClearAll();
        DebugService.Log($@"[Assault] Playing thug combo for thug {thug.Handle} and victim {victim.Handle}");

        // Set PlayingAnim flag to true
        thug.SetCustomData("PlayingAnim", true);

        thug.RequestAndPlayAnim("melee@unarmed@streamed_core", "light_punch", 1f, 1f, -1, 0);
        // Each punch is scheduled by its own delay from now, not chained, so they start at 1, 2,
        // 2.5 and 3 seconds.
        PlayNextPunch("light_punch", thug, victim, 1000);
        PlayNextPunch("heavy_punch_a", thug, victim, 2000);
        PlayNextPunch("heavy_punch_b", thug, victim, 2500);
        PlayNextPunch("ground_attack_on_spot", thug, victim, 3000);

        // After last punch (approx + buffer), reset flag
        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(3500, () =>
        {
            // The flag clears on a fixed 3.5 s timer, whether or not the delayed punches have
            // played, because each punch may first chase and then wait 500 ms after turning.
            thug.SetCustomData("PlayingAnim", false);
        }));
    }

    /// <summary>
    /// After the delay, polls every 100 ms until the thug is within 1.5 m of the victim, then turns
    /// him and plays the clip 500 ms later. Each call runs its own poller, so punches with close
    /// delays can overlap.
    /// </summary>
    private void PlayNextPunch(string punch, Ped thug, Ped victim, int delay)
    {
        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(delay, () =>
        {
            // If not in punch range, chase and wait until within 1.5m
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => thug.DistanceTo(victim) > 1.5f,
                () =>
                {
                    if (!thug.IsWalking && !thug.IsRunning)
                    {
                        thug.Task.ClearAll();
                        // Targets the victim's position at this moment and is re-issued only once
                        // the thug has stopped walking or running.
                        thug.Task.GoTo(victim.Position);
                    }
                },
                () =>
                {
                    thug.Task.ClearAll();
                    thug.Task.TurnTo(victim); // face victim before punching
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
                    {
                        thug.RequestAndPlayAnim("melee@unarmed@streamed_core", punch, 1f, 1f, -1, 0);
                    }));
                },
                100
            ));
        }));
    }

    /// <summary>
    /// Damage for one 500 ms tick: a per-second value is drawn inclusively between the bounds
    /// (hence the +1), then halved by integer division with a floor of 1. With bounds 2 to 6, a
    /// draw of 5 gives 2 per tick, and a draw of 2 or 3 gives 1.
    /// </summary>
    private void ApplyTapDamage(Ped ped, int minPerSecond, int maxPerSecond)
    {
        if (!ped.Exists() || ped.IsDead) return;
        int dmgPerSec = Rng.Next(minPerSecond, maxPerSecond + 1);
        int perTick = Math.Max(1, dmgPerSec / 2);
        SafeNative.Call(Hash.APPLY_DAMAGE_TO_PED, ped, perTick, true, true, true);
    }

    private Alley ResolveAlley(Vector3 playerPos)
    {
        // Any exception from the registry is logged and turned into null, which Perform treats as
        // no alley.
        try { return AlleyRegistry.FindNearestAlley(playerPos); }
        catch (Exception ex)
        {
            DebugService.Log("[Assault] ResolveAlley failed: " + ex.Message);
            return null;
        }
    }

    // Returns nearest stretch to 'point' and the closest point T on that stretch.
    private AlleyStretch NearestStretch(Alley alley, Vector3 point, out float tOnSeg, out Vector3 closest)
    {
        // The out values default to t = 0 and the input point, so they are defined even when null
        // is returned for a null or empty alley.
        tOnSeg = 0f; closest = point;
        float best = float.MaxValue;
        AlleyStretch bestS = null;
        if (alley == null) return null;

        var p = new Vector2(point.X, point.Y);
        foreach (var s in alley.Stretches)
        {
            var a = new Vector2(s.Start.X, s.Start.Y);
            var b = new Vector2(s.End.X, s.End.Y);
            var cp = ClosestOnSegment2D(p, a, b, out float t);
            float d = (p - cp).Length();
            // Distance is measured in XY only. A strict less-than keeps the first of equally near
            // stretches, and the closest point keeps the query point's Z.
            if (d < best) { best = d; bestS = s; tOnSeg = t; closest = new Vector3(cp.X, cp.Y, point.Z); }
        }
        return bestS;
    }

    /// <summary>
    /// Projects p onto segment ab and clamps t to 0..1. With a=(0,0) and b=(10,0), p=(4,3) gives
    /// t=0.4 and (4,0), while p=(12,3) gives t=1.2, clamped to 1, and (10,0).
    /// </summary>
    private Vector2 ClosestOnSegment2D(Vector2 p, Vector2 a, Vector2 b, out float t)
    {
        var ab = b - a;
        float denom = ab.X * ab.X + ab.Y * ab.Y;
        // A segment with squared length of 1e-6 or less counts as its start point, which avoids
        // dividing by zero.
        if (denom <= 1e-6f) { t = 0f; return a; }
        t = ((p - a).X * ab.X + (p - a).Y * ab.Y) / denom;
        t = Util.Clamp(t, 0f, 1f);
        return a + ab * t;
    }

    /// <summary>
    /// Drops Z and normalises XY, so (3,4,7) becomes (0.6,0.8,0); an XY length under 0.0001 returns
    /// the zero vector instead of dividing.
    /// </summary>
    private Vector3 SafeFlatNormalize(Vector3 v)
    {
        v.Z = 0f;
        float m = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y);
        if (m < 0.0001f) return new Vector3(0f, 0f, 0f);
        return new Vector3(v.X / m, v.Y / m, 0f);
    }

    private float HeadingTowards(Vector3 from, Vector3 to)
    {
        // Heading in degrees from (0..360), where 0 is +Y (north)
        Vector3 d = to - from;
        // Atan2(-dx, dy) counts degrees counterclockwise from +Y: d=(0,1) gives 0, d=(-1,0) gives
        // 90, and d=(1,0) gives -90, which is wrapped below to 270.
        double h = Math.Atan2(-d.X, d.Y) * 180.0 / Math.PI;
        if (h < 0.0) h += 360.0;
        return (float)h;
    }

    /// <summary>
    /// Angle-only cone test around the gameplay camera direction; distance and obstacles are
    /// ignored, so a ped behind a wall but inside the cone counts as in view.
    /// </summary>
    private bool IsPedInPlayerFOV(Ped ped)
    {
        // Get player's forward vector (camera direction)
        Vector3 forward = GameplayCamera.Direction;

        // Get player's FOV in degrees (usually ~56)
        float fov = GameplayCamera.FieldOfView;

        // Get direction from player to ped
        Vector3 toPed = ped.Position - GameplayCamera.Position;
        // Normalised so that, with a unit camera direction, the dot product is the cosine of the
        // angle between them.
        toPed.Normalize();

        // Calculate angle between forward and toPed
        float dot = Vector3.Dot(forward, toPed);

        // Convert FOV to radians and compare
        float fovRad = (float)(fov * Math.PI / 180.0);
        // The cone's full width is FieldOfView; for example, 50 degrees gives a half-angle of 25
        // and a cosine of about 0.906.
        float cosFov = (float)Math.Cos(fovRad / 2.0);

        // If dot product is greater than cos(FOV / 2), it's inside the cone
        return dot > cosFov;
    }
}
