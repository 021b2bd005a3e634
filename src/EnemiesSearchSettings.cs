/// <summary>
/// Defaults for enemy searches: durations in seconds, a blip opacity, a field-of-view value and a
/// debug switch for destinations.
/// </summary>
public class EnemiesSearchSettings
{
    public int SearchDurationSeconds { get; set; } = 30;
    public int PreciseSearchStartSeconds { get; set; } = 7;
    public int WrongDirectionDurationSeconds { get; set; } = 5;
    public int StealthEnemyBlipsOpacity { get; set; } = 30;
    public float EnemyFov { get; set; } = 75;
    public bool DebugDestinations { get; set; } = false;
}
