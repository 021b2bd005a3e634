/// <summary>
/// Holds one on/off flag, true unless the ini sets it otherwise.
/// </summary>
public class AdvancedThreatResponseSettings
    {
        public bool Enabled { get; set; } = true;
    }
