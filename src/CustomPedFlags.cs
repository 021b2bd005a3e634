/*
 * Assigns six role names, such as buyer, dealer and event ped, to existing PedConfigFlagToggles
 * values that stand as tags for those roles.
 */
using GTA;

public static class CustomPedFlags
{
    /// <summary>
    /// The fields are static but not readonly, so assigning one at run time changes the flag for
    /// every later use.
    /// </summary>
    public static PedConfigFlagToggles HoodcoreBuyer = PedConfigFlagToggles.CanPerformUncuff;
    public static PedConfigFlagToggles HoodcoreDealer = PedConfigFlagToggles.ForceExitToSkyDive;
    public static PedConfigFlagToggles HoodcoreCompanion = PedConfigFlagToggles.UsingAlternateLowriderLeans;
    public static PedConfigFlagToggles OwnedByHoodcore = PedConfigFlagToggles.NeverReactToPedOnRoof;
    public static PedConfigFlagToggles IdentiSwitchPed = PedConfigFlagToggles.AICanDrivePlayerAsRearPassenger;
    public static PedConfigFlagToggles EventPed = PedConfigFlagToggles.WillRemainOnBoatAfterMissionEnds;
}
