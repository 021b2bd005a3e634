/*
 * Runs one scenario at a time through Process, which is called on each update. While a scenario is
 * active it is ticked. Once it reports finished, it is cleaned up, its group is remembered and a
 * 60-second cooldown starts. After the cooldown, the next scenario is picked from groups other
 * than the last one whose prerequisites hold, keeping only scenarios inside their own Radius, and
 * then started.
 */
using System.Collections.Generic;
using System.Linq;
using GTA;

public static class ScenarioGroupsManager
{
    private static readonly List<ScenarioGroupBase> _scenarioGroups = new List<ScenarioGroupBase> { new BeggarsScenarioGroup(), new GraffityScenarioGroup() };
    public static IEnumerable<ScenarioGroupBase> ScenarioGroups => _scenarioGroups;

    /// <summary>
    /// Excluded from the next pick, so the same group never runs twice in a row.
    /// </summary>
    private static ScenarioGroupBase LastScenarioGroup;
    private static ScenarioGroupBase.Scenario CurrentScenario;

    /// <summary>
    /// -1 means no scenario has finished yet, so the first pick skips the cooldown.
    /// </summary>
    private static int LastScenarioHappenedAt = -1;
    private static int DelayBetweenScenariosInMilliseconds = 60000;

    public static void Process()
    {
        // Once a finished scenario is handled, control falls through to the cooldown check in the
        // same call.
        if (CurrentScenario != null && CurrentScenario.IsFinished)
        {
            DebugService.Log($"[ScenarioGroupsManager] Scenario {CurrentScenario.Id} finished.");
            LastScenarioHappenedAt = Game.GameTime;
            LastScenarioGroup = CurrentScenario.Group;
            CurrentScenario.Cleanup();
            CurrentScenario = null;
        }
        else if (CurrentScenario != null && !CurrentScenario.IsFinished)
        {
            CurrentScenario.Tick();
            return;
        }

        // GameTime is in milliseconds. For example, with a finish at 120000 and a check at 150000,
        // the gap of 30000 is below 60000, so the manager waits.
        if (LastScenarioHappenedAt != -1 && (Game.GameTime - LastScenarioHappenedAt < DelayBetweenScenariosInMilliseconds))
        {
            DebugService.Log($"[ScenarioGroupsManager] Waiting for delay between scenarios.; LastScenarioHappenedAt: {LastScenarioHappenedAt} |  Game.GameTime - LastScenarioHappenedAt: {Game.GameTime - LastScenarioHappenedAt}");
            return;
        };

        CurrentScenario = GetClosestScenario();
        if (CurrentScenario == null)
        {
            DebugService.Log($"[ScenarioGroupsManager] No suitable scenario found.");
            return;
        }

        // A scene that ran before starts again unfinished.
        CurrentScenario.IsFinished = false;
        CurrentScenario.Start();

    }

    private static ScenarioGroupBase.Scenario GetClosestScenario()
    {
        var pos = Game.Player.Character.Position;

        // Filter groups
        var groups = _scenarioGroups
            .Where(g => g != LastScenarioGroup && g.PrerequisitesSatisfied())
            .ToList();
        DebugService.Log($"[ScenarioGroupsManager] Groups after filter: {groups.Count} | {string.Join(", ", groups.Select(g => g.Name))}");

        // Flatten scenarios
        var allScenarios = groups.SelectMany(g => g.Scenarios).ToList();
        DebugService.Log($"[ScenarioGroupsManager] Scenarios total: {allScenarios.Count}");

        // Compute distances
        var withDist = allScenarios.Select(s => new { Scenario = s, Dist = pos.DistanceTo(s.Location) }).ToList();
        DebugService.Log($"[ScenarioGroupsManager] Distances computed. Example: {string.Join(", ", withDist.Take(5).Select(x => $"{x.Scenario.Id}:{x.Dist:F1}"))}");

        // Radius check
        var inRange = withDist.Where(x => x.Dist <= x.Scenario.Radius).ToList();
        DebugService.Log($"[ScenarioGroupsManager] In range: {inRange.Count} (radius check)");

        // Order
        var ordered = inRange.OrderBy(x => x.Dist).ToList();
        DebugService.Log($"[ScenarioGroupsManager] Ordered. Closest few: {string.Join(", ", ordered.Take(5).Select(x => $"{x.Scenario.Id}:{x.Dist:F1}"))}");

        // Take top 3 & shuffle most part of the closest ones
        var closest = ordered.Take(3).Select(x => x.Scenario).ToList();
        closest.Shuffle();
        DebugService.Log($"[ScenarioGroupsManager] Closest picked: {string.Join(", ", new[] { closest.Select(s => s.Id).FirstOrDefault() })}");

        // Null when nothing is in range, which Process reports and then retries on a later call.
        return closest.FirstOrDefault();
    }

}
