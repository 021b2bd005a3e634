/// <summary>
/// A single switch for enhanced interaction, which is on by default.
/// </summary>
public class EnhancedInteractionSettings
{
    public bool Enabled { get; set; } = true;
}
