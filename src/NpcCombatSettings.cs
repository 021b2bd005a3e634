/// <summary>
/// Tunes NPC combat with default chances and distances; ReinforcementsManager compares its rolled
/// 1..99 backup chance against ReinforcementsSpawnChance and stops spawning when the nearest enemy
/// is at EnemiesPersistanceDistance or farther.
/// </summary>
public class NpcCombatSettings
{
    public int FleeChance { get; set; } = 25;
    public int DisarmChance { get; set; } = 50;
    public int DragBodiesChance { get; set; } = 100;
    public int WritheIfLowHpChance { get; set; } = 50;
    public int EnemiesPersistanceDistance { get; set; } = 600;
    public bool ReinforcementsEnabled { get; set; } = true;
    public bool ReinforcementVehiclesOnly { get; set; } = false;
    public int ReinforcementsSpawnChance { get; set; } = 50;
    public bool AlwaysShowBlipHeading { get; set; } = true;
    public bool PreventAnimalAttacks { get; set; } = false;
    public bool DisplayPersonalityBlips { get; set; } = false;
}
