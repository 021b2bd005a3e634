// The contracts that the gang data adapters, scenario groups and dynamic events implement.
using System.Collections.Generic;
using GTA;

/// <summary>
/// Gangs and gang lookups are typed as object, and IsPedAndGangSame takes a dynamic gang, so
/// callers cast or bind at run time and a type mistake shows up only then; HudColorByHash returns a
/// nullable int, so an implementation can report no colour.
/// </summary>
public interface IGangData
{
    List<object> Gangs { get; }
    object FindGangBy(object attr, object val);
    object GetPedGang(Ped p);
    bool IsPedAndPlayerSameGang(Ped npc);
    bool IsPedAndPedSameGang(Ped npc1, Ped npc2);
    bool IsPedGangMember(Ped npc);
    bool IsPedAndGangSame(Ped npc, dynamic gang);
    bool IsPedCop(Ped npc);
    RelationshipGroup HashByName(string gangName);
    string NameByHash(RelationshipGroup hash);
    int? HudColorByHash(RelationshipGroup hash);
}

public interface IScenarioGroup
{
    string Name { get; }
    ScenarioGroupBase.Scenario CurrentScenario { get; set; }
    bool PrerequisitesSatisfied();
    void Start();
    void Stop();
}

public interface IDynamicEventWithEncounter
{
    string Name { get; }
    DynamicEventBase.EventEncounter CurrentEncounter { get; set; }
    /// <summary>
    /// This is a set, so an encounter added twice is held once, judged by EventEncounter's own
    /// equality.
    /// </summary>
    HashSet<DynamicEventBase.EventEncounter> Encounters { get; }
}
