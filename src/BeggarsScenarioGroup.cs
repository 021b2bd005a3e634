/*
 * Offers one beggar scene at a fixed spot. The group qualifies only when the player is on foot,
 * alive, out of combat, not wanted, and within 3 units of one of the scene's trigger positions.
 * Starting the scene spawns the planned number of tramp peds. The first ped stands exactly at the
 * location and heading, becomes the interactable ped and gets an attention blip, while the rest
 * are scattered around it. Every spawned ped goes into SpawnedEntities, so the base Cleanup
 * releases it, and is also registered with GarbageCleaner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public class BeggarsScenarioGroup : ScenarioGroupBase, IScenarioGroup
{
    public override string Name => "Beggars";

    public override string Description => "Places one or more beggars at a spot doing ambient idles.";

    public ScenarioGroupBase.Scenario CurrentScenario { get; set; }

    public BeggarsScenarioGroup()
    {
        // The single scene: radius 30, two peds, heading about 196 degrees, with three trigger
        // positions along the alley.
        _scenarios = new HashSet<ScenarioGroupBase.Scenario>
        {
            new BeggarsScenario("Beggars-1", new Vector3(17.37609f, -1347.849f, 29.29143f), "Strawberry 24/7 Alley", this, new HashSet<Vector3> { new Vector3(50.54285f, -1352.423f, 29.29385f), new Vector3(28.72013f, -1347.589f, 29.49702f), new Vector3(2.713379f, -1352.049f, 29.32578f) }, 30, 2, 195.7476f),
        };

        // With one entry in the set, CurrentScenario is that entry.
        CurrentScenario = _scenarios.Count > 0
            ? _scenarios.First()
            : null;
    }

    public override bool PrerequisitesSatisfied()
    {
        // Any disqualifying player state returns false before the distance checks run.
        if (Game.Player.Character.IsInVehicle() || !Game.Player.Character.IsAlive || Game.Player.Character.IsInCombat || Game.Player.WantedLevel > 0) return false;

        // Check if character is near any of the scenarios
        foreach (var scenario in Scenarios.Cast<BeggarsScenario>())
        {
            // Every scenario in the set must be a BeggarsScenario, since the Cast throws
            // otherwise; the group qualifies as soon as any trigger position is within 3 units.
            foreach (var pos in scenario.PlayerSpotTriggerPositions)
            {
                if (Game.Player.Character.Position.DistanceTo(pos) <= 3)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public override void Start()
    {
        var scenario = CurrentScenario as BeggarsScenario;
        if (scenario == null) return;
    }

    public override void Stop()
    {
    }

    /// <summary>
    /// Model pool; each spawned ped uses one picked at random.
    /// </summary>
    static readonly List<PedHash> ActorHashes = new List<PedHash>
    {
        PedHash.Tramp01,
        PedHash.Tramp01AMM,
        PedHash.Tramp01AMO,
        PedHash.TrampBeac01AFM,
        PedHash.TrampBeac01AMM
    };

    class BeggarsScenario : ScenarioGroupBase.Scenario
    {
        public int PlannedPedCount { get; }
        float Heading;
        public HashSet<Vector3> PlayerSpotTriggerPositions;

        private readonly List<Ped> _spawnedPeds = new List<Ped>();

        Ped InteractablePed;

        public BeggarsScenario(string id, Vector3 location, string locationName, BeggarsScenarioGroup group, HashSet<Vector3> playerSpotTriggerPositions, float radius = 50f, int plannedPedCount = 1, float heading = 0)
            : base(id, location, locationName, group, radius)
        {
            // At least one ped is spawned even when zero or a negative count is passed.
            PlannedPedCount = Math.Max(1, plannedPedCount);
            Heading = heading;
            PlayerSpotTriggerPositions = playerSpotTriggerPositions;
        }

        /// <summary>
        /// Ends the scene as the base does, once the player is past Radius.
        /// </summary>
        public override void Tick()
        {
            base.Tick();
        }

        public override void Start()
        {
            for (int i = 0; i < PlannedPedCount; i++)
            {
                // While InteractablePed is still null, the ped takes the exact Location and
                // Heading; once it is set, later peds land within 3 units and face Heading ± 30
                // degrees.
                var pos = InteractablePed == null ? Location : Location.Around(3);
                var heading = InteractablePed == null ? Heading : Heading + Util.RandomFloat(-30, 30);
                DebugService.Log($"[{this}] SpawnedActor");
                var ped = World.CreatePed(ActorHashes[Util.RandomInt(ActorHashes.Count)],
                pos,
                heading);

                // Listing the ped here lets the base Cleanup mark it as no longer needed when the
                // scene ends.
                SpawnedEntities.Add(ped);

                GarbageCleaner.AddEntity(ped);

                if (InteractablePed == null)
                {
                    InteractablePed = ped;
                    // Only the first ped gets a blip and becomes the interactable ped.
                    _AttentionBlip = new AttentionBlip(InteractablePed, 0.35f);
                    SafeNative.Call(unchecked((Hash)(-946468902916760614L)));
                }
            }
        }
    }
}
