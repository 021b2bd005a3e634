/*
 * Stages a graffiti scene by taking over an existing nearby ped rather than spawning one. The
 * group qualifies when the player is alive, out of combat, not wanted, and within 50 units of a
 * trigger position; being in a vehicle does not disqualify. Start looks for a ped passing the
 * scene's filter, first near the scene location and then near the player. If none is found the
 * scene finishes at once. Otherwise the ped is moved to the spot, made persistent, set to play a
 * spray-can animation and given an attention blip. Cleanup clears the ped's tasks before the base
 * releases the spawned entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public class GraffityScenarioGroup : ScenarioGroupBase, IScenarioGroup
{
    public override string Name => "Graffity";

    public override string Description => "Places one or more graffitis at a spot doing ambient idles.";

    public ScenarioGroupBase.Scenario CurrentScenario { get; set; }

    public GraffityScenarioGroup()
    {
        _scenarios = new HashSet<ScenarioGroupBase.Scenario>
        {
            new GraffityScenario("Graffity-1", new Vector3(-19.84057f, -1397.343f, 29.36553f), "Strawberry car wash", this, new HashSet<Vector3> { new Vector3(77.26516f, -1355.486f, 29.4578f) }, p => p.IsAlive && !p.IsInVehicle() && !p.IsInCombat && !p.IsFleeing && GangData.IsPedGangMember(p) && (!p.IsPersistent || p.IsOwnedByDralanixScripts()), 30, 1, 96.72793f),
        };

        CurrentScenario = _scenarios.Count > 0
            ? _scenarios.First()
            : null;
    }

    public override bool PrerequisitesSatisfied()
    {
        if (!Game.Player.Character.IsAlive || Game.Player.Character.IsInCombat || Game.Player.WantedLevel > 0) return false;

        // Check if character is near any of the scenarios
        foreach (var scenario in Scenarios.Cast<GraffityScenario>())
        {
            // Every scenario in the set must be a GraffityScenario for the Cast above to succeed.
            foreach (var pos in scenario.PlayerSpotTriggerPositions)
            {
                if (Game.Player.Character.Position.DistanceTo(pos) <= 50)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public override void Start()
    {
    }

    public override void Stop()
    {
    }

    static readonly List<PedHash> ActorHashes = new List<PedHash>
    {
        PedHash.Tramp01,
        PedHash.Tramp01AMM,
        PedHash.Tramp01AMO,
        PedHash.TrampBeac01AFM,
        PedHash.TrampBeac01AMM
    };

    class GraffityScenario : ScenarioGroupBase.Scenario
    {
        float Heading;
        public HashSet<Vector3> PlayerSpotTriggerPositions;
        public int PlannedPedCount { get; }
        /// <summary>
        /// Set by Start to an existing world ped that matches PedFilter; this ped is never spawned
        /// by the scene.
        /// </summary>
        Ped Artist;     
        public Func<Ped, bool> PedFilter;

        /// <summary>
        /// The getter always returns 100, so the constructor's radius has no effect on the base
        /// Tick distance check or on the manager's range check.
        /// </summary>
        public override float Radius => 100f;

        private readonly List<Ped> _spawnedPeds = new List<Ped>();

        public GraffityScenario(string id, Vector3 location, string locationName, GraffityScenarioGroup group, HashSet<Vector3> playerSpotTriggerPositions, Func<Ped, bool> pedFilter, float radius = 50f, int plannedPedCount = 1, float heading = 0)
            : base(id, location, locationName, group, radius)
        {
            PlannedPedCount = Math.Max(1, plannedPedCount);
            Heading = heading;
            PlayerSpotTriggerPositions = playerSpotTriggerPositions;
            PedFilter = pedFilter;
        }

        public override void Tick()
        {
            base.Tick();
        }

        public override void Cleanup()
        {
            // Stops the artist's animation before the base Cleanup marks it as no longer needed.
            if (Artist != null && Artist.Exists()) Artist.Task.ClearAll();
            base.Cleanup();
        }

        public override void Start()
        {
            // An artist of an earlier run is not reused.
            Artist = null;
            // First search: peds within 40 units of the scene location, where the first match
            // wins.
            foreach (var ped in World.GetNearbyPeds(Location, 40f))
            {
                if (PedFilter(ped))
                {
                    Artist = ped;
                    break;
                }
            }

            // Fallback: up to 10 passes over peds within 40 units of the player, each pass
            // stopping at the first match.
            int tries = 10;
            while (Artist == null && tries > 0)
            {
                foreach (var ped in World.GetNearbyPeds(Game.Player.Character, 40f))
                {
                    if (PedFilter(ped))
                    {
                        Artist = ped;
                        break;
                    }
                }
                tries--;
            }

            // With no artist the scene finishes immediately, and the manager cleans it up and
            // starts its cooldown on the next Process call.
            if (Artist == null)
            {
                DebugService.Log($"[ScenarioGroup | {this}] Terminating scenario: No artist found!");
                IsFinished = true;
                return;
            }

            // The ped is made persistent and registered so it is not despawned mid-animation; it
            // joins SpawnedEntities, so the base Cleanup releases it.
            Artist.Position = Location;
            Artist.Heading = Heading;
            Artist.IsPersistent = true;
            Artist.SetOwnedByImmersify(true);
            GarbageCleaner.AddPersistentEntity(Artist);        
            SpawnedEntities.Add(Artist);

            Artist.RequestAndPlayAnim("anim@scripted@freemode@postertag@graffiti_spray@male@", "spray_can_var_01_male", 1f, 1f, -1, 1, 1f);

            // The blip marks the taken-over ped.
            _AttentionBlip = new AttentionBlip(Artist, 0.35f);
            SafeNative.Call(unchecked((Hash)(-946468902916760614L)));
        }
    }
}
