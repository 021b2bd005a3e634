/*
 * Defines a group with one scene at the car wash location. Like the graffiti group, it qualifies
 * when the player is alive, out of combat, not wanted, and within 50 units of a trigger position.
 * The scene stores a gang-member filter, a heading and a ped count, but its Start and Tick bodies
 * are empty. Because its Tick does not call base.Tick, the distance and anchor checks never set
 * IsFinished for this scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public class SwattedScenarioGroup : ScenarioGroupBase, IScenarioGroup
{
    public override string Name => "Swatted";

    public override string Description => "Places one or more swated at a spot doing ambient idles.";

    static readonly List<PedHash> ActorHashes = new List<PedHash>
    {
        PedHash.Tramp01,
        PedHash.Tramp01AMM,
        PedHash.Tramp01AMO,
        PedHash.TrampBeac01AFM,
        PedHash.TrampBeac01AMM
    };

    public ScenarioGroupBase.Scenario CurrentScenario { get; set; }

    public SwattedScenarioGroup()
    {
        _scenarios = new HashSet<ScenarioGroupBase.Scenario>
        {
            new SwattedScenario("Swatted-1", new Vector3(-19.84057f, -1397.343f, 29.36553f), "Strawberry car wash", this, new HashSet<Vector3> { new Vector3(77.26516f, -1355.486f, 29.4578f) }, p => GangData.IsPedGangMember(p), 30, 1, 96.72793f),
        };

        CurrentScenario = _scenarios.Count > 0
            ? _scenarios.First()
            : null;
    }

    public override bool PrerequisitesSatisfied()
    {
        // Being in a vehicle is not checked here, unlike in the beggars group.
        if (!Game.Player.Character.IsAlive || Game.Player.Character.IsInCombat || Game.Player.WantedLevel > 0) return false;

        // Check if character is near any of the scenarios
        foreach (var scenario in Scenarios.Cast<SwattedScenario>())
        {
            // Every scenario in the set must be a SwattedScenario for the Cast above to succeed.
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
        var scenario = CurrentScenario as SwattedScenario;
        if (scenario == null) return;
    }

    public override void Stop()
    {
    }

    class SwattedScenario : ScenarioGroupBase.Scenario
    {
        public int PlannedPedCount { get; }
        float Heading;
        public HashSet<Vector3> PlayerSpotTriggerPositions;
        public Func<Ped, bool> PedFilter;

        Ped Artist;

        /// <summary>
        /// The getter always returns 80, regardless of the constructor's radius.
        /// </summary>
        public override float Radius => 80f;

        private readonly List<Ped> _spawnedPeds = new List<Ped>();

        public SwattedScenario(string id, Vector3 location, string locationName, SwattedScenarioGroup group, HashSet<Vector3> playerSpotTriggerPositions, Func<Ped, bool> pedFilter, float radius = 50f, int plannedPedCount = 1, float heading = 0)
            : base(id, location, locationName, group, radius)
        {
            // Clamped so the stored count is at least 1.
            PlannedPedCount = Math.Max(1, plannedPedCount);
            Heading = heading;
            PlayerSpotTriggerPositions = playerSpotTriggerPositions;
            PedFilter = pedFilter;
        }

        public override void Tick()
        {
        }

        public override void Start()
        {
        }
    }
}
