/*
 * Defines the base shapes for scenario groups and their scenarios. A group exposes a name, a
 * description, its scenario set and an eligibility check. Each scenario holds its location,
 * radius, spawned entities and a finished flag. The manager calls Start on a scenario, then Tick
 * on each update while it is unfinished, then Cleanup once it reports finished. The base Tick sets
 * IsFinished when the player moves beyond Radius or the anchor entity dies or disappears.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;

public abstract class ScenarioGroupBase
{
    public abstract string Name { get; }
    public abstract string Description { get; }

    public abstract class Scenario
    {
        public string Id { get; private set; }
        public Vector3 Location { get; set; }
        public List<Entity> SpawnedEntities { get; private set; } = new List<Entity>();
        public string LocationName { get; set; }
        /// <summary>
        /// Virtual so a subclass can fix its own value; such an override's getter ignores the
        /// radius passed here.
        /// </summary>
        public virtual float Radius { get; set; }
        public bool IsFinished { get; set; }
        public ScenarioGroupBase Group { get; private set; }
        /// <summary>
        /// Optional: when set, its death or disappearance ends the scenario.
        /// </summary>
        public Entity AnchorEntity;
        public AttentionBlip _AttentionBlip;

        public Scenario(string id, Vector3 location, string locationName, ScenarioGroupBase group, float radius = 50f)
        {
            Id = id;
            Location = location;
            LocationName = locationName;
            Radius = radius;
            Group = group;
        }

        public virtual void Cleanup()
        {
            // Entities are handed back to the game as no longer needed, not deleted, and null or
            // vanished ones are skipped.
            foreach (var entity in SpawnedEntities)
            {
                if (entity != null && entity.Exists())
                {
                    entity.MarkAsNoLongerNeeded();
                }
            }
            if (_AttentionBlip != null)
            {
                _AttentionBlip.Delete();
            }
        }

        public virtual void Tick()
        {
            // Both checks run on every tick and either one can set IsFinished; nothing here sets
            // it back to false.
            if (Game.Player.Character.DistanceTo(Location) > Radius)
            {
                DebugService.Log($"[ScenarioGroup | {this}] Terminating scenario: Player is too far from location");
                IsFinished = true;
            }

            if (AnchorEntity != null)
            {
                if (AnchorEntity.IsDead || !AnchorEntity.Exists())
                {
                    DebugService.Log($"[ScenarioGroup | {this}] Terminating scenario: Anhcor entity is dead");
                    IsFinished = true;
                }
            }
        }

        public abstract void Start();
    }

    protected HashSet<Scenario> _scenarios = new HashSet<Scenario>();
    public virtual HashSet<Scenario> Scenarios => _scenarios;

    public abstract bool PrerequisitesSatisfied();
    public abstract void Start();
    public abstract void Stop();
}
