// The script's own model and ambient speech constants.
using GTA;

public static class InternalModels
{
    public static readonly Model HumanPed = PedHash.FreemodeMale01;
}

public static class SpeechLabels
{
    /// <summary>
    /// The labels are handed over as text, so each must be spelled exactly as the game names that
    /// speech.
    /// </summary>
    public const string GenericNo = "GENERIC_NO";
    public const string GenericYes = "GENERIC_YES";
    public const string GenericShockedMed = "GENERIC_SHOCKED_MED";
    public const string GenericFrightenedHigh = "GENERIC_FRIGHTENED_HIGH";
}
