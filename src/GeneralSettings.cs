/*
 * Holds the mod's general switches with their defaults: whether it runs, how often and on how many
 * NPCs it processes, blip and notification options, traffic features and two chance values. The
 * toggle key uses the Windows Forms Keys type and defaults to Keys.None, so no key is bound unless
 * the settings supply one.
 */
using System.Windows.Forms;

public class GeneralSettings
{
    public bool ModEnabled { get; set; } = true;
    public string Key { get; set; } = "";
    public int ProcessEachNumberOfTicks { get; set; } = 10;
    public bool ProcessTimeEqualsFPS { get; set; } = false;
    public int ProcessedNpcLimit { get; set; } = 15;
    public bool DisableDuringMission { get; set; } = true;
    public bool HideBlips { get; set; } = true;
    public bool GangColoredBlips { get; set; } = true;
    public bool DynamicWeapons { get; set; } = true;
    public bool DisableNotifications { get; set; } = false;
    public Keys ModToggleKey { get; set; } = Keys.None;
    public bool EnableFuelScenarioBlips { get; set; } = false;
    public bool EnablePedGroupsBlips { get; set; } = false;
    public bool EnableFuelScenarios { get; set; } = false;
    public bool EnablePedGroups { get; set; } = false;
    public int TrafficAccidentReportChance { get; set; } = 50;
    public int PedChanceToSurrenderVehicle { get; set; } = 50;
    public bool FasterTraffic { get; set; } = true;
    public bool DlcVehiclesInTraffic { get; set; } = true;
}
