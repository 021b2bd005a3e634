/// <summary>
/// Defaults for dynamic events: minute cooldowns per place, per kind and overall, a despawn
/// distance, blip switches and an instant-start flag.
/// </summary>
public class DynamicEventsSettings
{
    public int MinutesBetweenEventsAtSamePlace { get; set; } = 60;
    public int MinutesBetweenEventsOfSameKind { get; set; } = 5;
    public int MinutesBetweenAllEvents { get; set; } = 5;
    public float EventDespawnDistance { get; set; } = 200f;
    public bool DisableBlips { get; set; } = false;
    public bool GangWarParticipantBlips { get; set; } = false;
    public bool InstaStart { get; set; } = false;
}
