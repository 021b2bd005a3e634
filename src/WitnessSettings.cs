/// <summary>
/// Defaults for witnesses: enabled, how many at once, the chance to become one, report cooldown and
/// time, and two scope flags.
/// </summary>
public class WitnessSettings
{
    public bool Enabled { get; set; } = true;
    public int SimultaneousWitnesses { get; set; } = 3;
    public int PedChanceToBecomeWitness { get; set; } = 50;
    public int CooldownBetweenReports { get; set; } = 10;
    public int SecondsToReportCrime { get; set; } = 12;
    public bool PedestriansOnly { get; set; } = false;
    public bool DetectNeverWanted { get; set; } = false;
}
