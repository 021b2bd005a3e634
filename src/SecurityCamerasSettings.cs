/// <summary>
/// Defaults for security cameras: enabled, field-of-view drawing, report stopping, detection
/// distance and report time.
/// </summary>
public class SecurityCamerasSettings
{
    public bool Enabled { get; set; } = true;
    public bool DrawFov { get; set; } = false;
    public bool CanStopReport { get; set; } = true;
    public float DetectionDistance { get; set; } = 40;
    public int CrimeReportSeconds { get; set; } = 3;
}
