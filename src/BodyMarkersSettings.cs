/// <summary>
/// Defaults for body markers: enabled, and hidden past a distance setting of 600.
/// </summary>
public class BodyMarkersSettings
{
    public int DistanceToHide { get; set; } = 600;
    public bool Enabled { get; set; } = true;
    public bool HideOnDistance { get; set; } = true;
}
