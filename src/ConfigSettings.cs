/*
 * Reads the mod's ini settings into grouped settings objects, dumps them to the log, and creates
 * or extends the release ini. LoadSettings uses the dev ini when it is present and the release ini
 * otherwise. It keeps the loaded ScriptSettings in RawScriptSettings and copies each value into
 * the groups and into DynamicEventManager's static event toggles. Under a Util check it also
 * copies values into each gang of GangData. Every read passes a default, which is used when the
 * key is absent. EnsureSettingsFileExists touches only the release ini, and LogLoadedSettings
 * shows loaded values only after LoadSettings has run.
 */
using GTA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// LoadSettings assigns values onto the group objects created here and never replaces them, so code
/// holding a group reference sees the reloaded values.
/// </summary>
public class ConfigSettings
{
    /// <summary>
    /// Null until LoadSettings runs; afterwards it holds the ScriptSettings object loaded from
    /// whichever ini was chosen, so other code can read keys this class does not map.
    /// </summary>
    public ScriptSettings RawScriptSettings { get; private set; }
    public AuthSettings Auth { get; set; } = new AuthSettings();
    public GeneralSettings General { get; set; } = new GeneralSettings();
    public NpcCombatSettings NpcCombat { get; set; } = new NpcCombatSettings();
    public EnemiesSearchSettings EnemiesSearch { get; set; } = new EnemiesSearchSettings();
    public DynamicEventsSettings DynamicEvents { get; set; } = new DynamicEventsSettings();
    public BodyMarkersSettings BodyMarkers { get; set; } = new BodyMarkersSettings();
    public SecurityCamerasSettings SecurityCameras { get; set; } = new SecurityCamerasSettings();
    public WitnessSettings Witness { get; set; } = new WitnessSettings();
    /// <summary>
    /// Unlike the groups above, these two are public fields rather than properties.
    /// </summary>
    public EnhancedInteractionSettings EnhancedInteraction = new EnhancedInteractionSettings();
    public AdvancedThreatResponseSettings AdvancedThreatResponse = new AdvancedThreatResponseSettings();

    /// <summary>
    /// DevMode is not read from any key; it follows the presence of the dev ini at load time and
    /// also serves as the default for ExtremeLogging.
    /// </summary>
    public bool DevMode { get; set; } = false;
    public bool LogOnScreen { get; set; } = false;
    public bool ExtremeLogging { get; set; } = false;

    /// <summary>
    /// Internal, so instances can only be created inside this assembly.
    /// </summary>
    internal ConfigSettings() { }
    // Core Methods
    public void LoadSettings()
    {
        // The dev ini takes precedence; when it exists, the release ini is not read at all.
        var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyII.dev.ini");
        if (File.Exists(configPath))
        {
            DevMode = true;
            // Only the dev path makes this call; the release path leaves DebugService's state as
            // it is.
            DebugService.ToggleDebugMode(); // ON

            DebugService.PlainLog("[Config] Loaded dev config");
        }
        else
        {
            // DevMode is reset on every load, so a reload after the dev ini is removed reports
            // release mode.
            DevMode = false;
            // fallback to release config
            configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyII.ini");
        }

        DebugService.PlainLog($"[Config] Loading settings from: {configPath}");
        // Existence is only logged here; loading goes ahead either way.
        DebugService.PlainLog($"[Config] File exists: {File.Exists(configPath)}");

        ScriptSettings config = GTA.ScriptSettings.Load(configPath);
        // Stored before any value is read, so RawScriptSettings is set even if a later read
        // throws.
        this.RawScriptSettings = config;

        // General
        General.ModEnabled = config.GetValue("General", "MOD_ENABLED", true);
        DebugService.PlainLog($"[Config] MOD_ENABLED={General.ModEnabled}, DLC_VEHICLES={General.DlcVehiclesInTraffic}");
        General.Key = config.GetValue("General", "KEY", "");
        // PROCESSED_NPC_LIMIT and the two PROCESS_ keys are not written into a fresh ini; they
        // reach an existing file only through the missing-key pass of EnsureSettingsFileExists.
        General.ProcessedNpcLimit = config.GetValue("General", "PROCESSED_NPC_LIMIT", 15);
        General.ProcessEachNumberOfTicks = config.GetValue("General", "PROCESS_EACH_NUMBER_OF_TICKS", 10);
        General.ProcessTimeEqualsFPS = config.GetValue("General", "PROCESS_TIME_EQUALS_FPS", false);

        General.DisableDuringMission = config.GetValue("General", "DISABLE_DURING_MISSION", true);
        General.GangColoredBlips = config.GetValue("General", "GANG_COLORED_BLIPS", true);
        General.DynamicWeapons = config.GetValue("General", "DYNAMIC_WEAPONS", true);
        General.HideBlips = config.GetValue("General", "HIDE_BLIPS", false);
        // Chance values like this one are plain ints with no range check, so a value outside 0 to
        // 100 is passed through as written.
        General.TrafficAccidentReportChance = config.GetValue("General", "TRAFFIC_ACCIDENT_REPORT_CHANCE", 50);
        General.PedChanceToSurrenderVehicle = config.GetValue("General", "PED_CHANCE_TO_SURRENDER_VEHICLE", 50);
        General.DlcVehiclesInTraffic = config.GetValue("General", "DLC_VEHICLES_IN_TRAFFIC", true);
        General.FasterTraffic = config.GetValue("General", "FASTER_TRAFFIC_SPEEDS", true);
        General.DisableNotifications = config.GetValue("General", "DISABLE_NOTIFICATIONS", false);

        General.EnableFuelScenarioBlips = config.GetValue("General", "ENABLE_FUEL_SCENARIO_BLIPS", false);
        General.EnablePedGroupsBlips = config.GetValue("General", "ENABLE_PED_GROUPS_BLIPS", false);

        General.EnableFuelScenarios = config.GetValue("General", "ENABLE_FUEL_SCENARIOS", true);
        General.EnablePedGroups = config.GetValue("General", "ENABLE_PED_GROUPS", true);

        Auth.Email = config.GetValue("Auth", "Email", "na");
        Auth.ServerUrl = config.GetValue("Auth", "SERVER_URL", "https://mods.example");
        // The Keys default makes this a typed read, so the entry is taken as a Keys member name
        // such as None.
        General.ModToggleKey = config.GetValue("General", "MOD_TOGGLE_KEY", Keys.None);
        // LOG_ON_SCREEN lives in the General section but is stored on this class, not on General.
        LogOnScreen = config.GetValue("General", "LOG_ON_SCREEN", false);

        // NPC Combat
        NpcCombat.FleeChance = config.GetValue("NpcCombat", "FLEE_CHANCE", 25);
        NpcCombat.DisarmChance = config.GetValue("NpcCombat", "DISARM_CHANCE", 50);
        NpcCombat.WritheIfLowHpChance = config.GetValue("NpcCombat", "WRITHE_IF_LOW_HP_CHANCE", 50);
        // The key keeps its own spelling; renaming it would make existing files fall back to 600.
        NpcCombat.EnemiesPersistanceDistance = config.GetValue("NpcCombat", "ENEMIES_PERSISTANCE_DISTANCE", 600);
        NpcCombat.AlwaysShowBlipHeading = config.GetValue("NpcCombat", "ALWAYS_SHOW_BLIP_HEADING", true);
        NpcCombat.ReinforcementsEnabled = config.GetValue("NpcCombat", "REINFORCEMENTS_ENABLED", true);
        NpcCombat.ReinforcementVehiclesOnly = config.GetValue("NpcCombat", "REINFORCEMENT_VEHICLES_ONLY", false);
        // The ini key carries a _PERCENT suffix that the property name drops.
        NpcCombat.ReinforcementsSpawnChance = config.GetValue("NpcCombat", "REINFORCEMENTS_SPAWN_CHANCE_PERCENT", 50);
        NpcCombat.PreventAnimalAttacks = config.GetValue("NpcCombat", "PREVENT_ANIMAL_ATTACKS", false);
        NpcCombat.DisplayPersonalityBlips = config.GetValue("NpcCombat", "DISPLAY_PERSONALITY_BLIPS", false);

        // Search
        EnemiesSearch.PreciseSearchStartSeconds = config.GetValue("EnemiesSearch", "PRECISE_SEARCH_START_SECONDS", 7);
        // All three search timings are whole seconds read as ints.
        EnemiesSearch.WrongDirectionDurationSeconds = config.GetValue("EnemiesSearch", "WRONG_DIRECTION_DURATION_SECONDS", 5);
        EnemiesSearch.SearchDurationSeconds = config.GetValue("EnemiesSearch", "SEARCH_DURATION_SECONDS", 30);
        // The float default selects the float read, so ENEMY_FOV accepts fractional values; the
        // missing-key pass writes it as 75.
        EnemiesSearch.EnemyFov = config.GetValue("EnemiesSearch", "ENEMY_FOV", 75f);
        EnemiesSearch.StealthEnemyBlipsOpacity = config.GetValue("EnemiesSearch", "STEALTH_ENEMY_BLIPS_OPACITY", 30);
        EnemiesSearch.DebugDestinations = config.GetValue("EnemiesSearch", "DEBUG_DESTINATIONS", false);

        // Dynamic Events
        DynamicEvents.MinutesBetweenAllEvents = config.GetValue("DynamicEvents", "MINUTES_BETWEEN_ALL_EVENTS", 5);
        // Event spacing is limited three ways, globally, per kind and per place, each in minutes.
        DynamicEvents.MinutesBetweenEventsOfSameKind = config.GetValue("DynamicEvents", "MINUTES_BETWEEN_EVENTS_OF_SAME_KIND", 5);
        DynamicEvents.MinutesBetweenEventsAtSamePlace = config.GetValue("DynamicEvents", "MINUTES_BETWEEN_EVENTS_AT_SAME_PLACE", 60);
        // The fresh ini writes this value as 200, which still parses as a float.
        DynamicEvents.EventDespawnDistance = config.GetValue("DynamicEvents", "EVENT_DESPAWN_DISTANCE", 200f);
        DynamicEvents.DisableBlips = config.GetValue("DynamicEvents", "DISABLE_BLIPS", false);
        DynamicEvents.GangWarParticipantBlips = config.GetValue("DynamicEvents", "GANG_WAR_PARTICIPANT_BLIPS", false);
        // The property name InstaStart differs from its key, INSTANTLY_START_EVENTS.
        DynamicEvents.InstaStart = config.GetValue("DynamicEvents", "INSTANTLY_START_EVENTS", false);

        // Dead Bodies
        BodyMarkers.Enabled = config.GetValue("BodyMarkers", "ENABLED", true);
        BodyMarkers.HideOnDistance = config.GetValue("BodyMarkers", "HIDE_ON_DISTANCE", true);
        BodyMarkers.DistanceToHide = config.GetValue("BodyMarkers", "DISTANCE_TO_HIDE", 600);

        // Security Cameras
        SecurityCameras.Enabled = config.GetValue("SecurityCameras", "ENABLED", true);
        SecurityCameras.DrawFov = config.GetValue("SecurityCameras", "DRAW_FOV", false);
        SecurityCameras.CanStopReport = config.GetValue("SecurityCameras", "CAN_STOP_REPORT", true);
        SecurityCameras.DetectionDistance = config.GetValue("SecurityCameras", "DETECTION_DISTANCE", 40f);

        // The property is CrimeReportSeconds, but the key is REPORT_SECONDS.
        SecurityCameras.CrimeReportSeconds = config.GetValue("SecurityCameras", "REPORT_SECONDS", 3);

        // Witness
        Witness.Enabled = config.GetValue("Witness", "ENABLED", true);
        // Witness ENABLED, SECONDS_TO_REPORT_CRIME, PEDESTRIANS_ONLY and DETECT_NEVER_WANTED are
        // read here but written by neither path of EnsureSettingsFileExists, so they keep their
        // defaults unless added by hand.
        Witness.SimultaneousWitnesses = config.GetValue("Witness", "SIMULTANEOUS_WITNESSES", 3);
        Witness.CooldownBetweenReports = config.GetValue("Witness", "COOLDOWN_BETWEEN_REPORTS", 10);
        Witness.PedChanceToBecomeWitness = config.GetValue("Witness", "PED_CHANCE_TO_BECOME_WITNESS", 50);
        Witness.SecondsToReportCrime = config.GetValue("Witness", "SECONDS_TO_REPORT_CRIME", 12);
        Witness.PedestriansOnly = config.GetValue("Witness", "PEDESTRIANS_ONLY", false);
        Witness.DetectNeverWanted = config.GetValue("Witness", "DETECT_NEVER_WANTED", false);

        // Enhanced Interaction
        this.EnhancedInteraction.Enabled = config.GetValue("EnhancedInteraction", "ENABLED", true);

        // Advanced Threat Response
        this.AdvancedThreatResponse.Enabled = config.GetValue("AdvancedThreatResponse", "ENABLED", true);

        // Dynamic Events Pool
        foreach (string eventName in Enum.GetNames(typeof(DynamicEventManager.EventTypes)))
        {
            // Every name from GetNames parses back to its enum value, so no name is skipped; each
            // event kind is looked up under its enum name, and an event with no entry in
            // DynamicEventsPool defaults to enabled.
            if (Enum.TryParse(eventName, out DynamicEventManager.EventTypes eventType))
            {
                DynamicEventManager.EventsToggleState[eventType] = config.GetValue("DynamicEventsPool", eventName, true);
            }
        }

        // Only a selection of values is logged here; LogLoadedSettings gives the fuller dump.
        DebugService.PlainLog($"[Config] DEV_MODE: {DevMode}");
        DebugService.PlainLog($"[Config] General.ModToggleKey: {General.ModToggleKey}");
        DebugService.PlainLog($"[Config] General.DlcVehiclesInTraffic: {General.DlcVehiclesInTraffic}");
        DebugService.PlainLog($"[Config] General.FasterTraffic: {General.FasterTraffic}");
        DebugService.PlainLog($"[Config] NpcCombat.ReinforcementsEnabled: {NpcCombat.ReinforcementsEnabled}");
        DebugService.PlainLog($"[Config] DynamicEvents.MinutesBetweenAllEvents: {DynamicEvents.MinutesBetweenAllEvents}");
        DebugService.PlainLog($"[Config] Witness.Enabled: {Witness.Enabled}");
        DebugService.PlainLog($"[Config] EnhancedInteraction.Enabled: {EnhancedInteraction.Enabled}");

        // Gang blip colors, aliases and vehicle colors are read only when either Util check
        // returns false; otherwise every gang keeps the values it already holds.
        if (!Util.HoodcoreExist() || !Util.HoodcoreDirExist())
        {
            // Each gang object in GangData.Gangs is changed in place.
            foreach (var gang in GangData.Gangs)
            {
                // 85 is the fallback for a gang with no entry; the int-to-BlipColor cast is
                // unchecked, so any number is accepted.
                int blipColor = config.GetValue("GangBlipColors", gang.Name, 85);
                gang.blipColor = (BlipColor)blipColor;

                // Alias falls back to the gang's Name, so a missing entry leaves the two equal.
                string gangAlias = config.GetValue("GangAliases", gang.Name, gang.Name);
                gang.Alias = gangAlias;

                // With no entry, the default "0" yields a one-item list holding color value 0,
                // whereas an empty or whitespace entry yields an empty list.
                var colorStr = Config.RawScriptSettings.GetValue<string>("GangVehicleColors", gang.Name, "0");
                if (string.IsNullOrWhiteSpace(colorStr))
                    gang.VehicleColors = new List<VehicleColor>();
                else
                {
                    // For "12, x,,5", the split gives "12", " x" and "5" (the empty token is
                    // removed); trimming gives "12", "x" and "5"; "x" fails TryParse and is
                    // dropped, leaving colors 12 and 5 in file order. Numbers too large for an int
                    // also fail TryParse and are dropped.
                    gang.VehicleColors = colorStr
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim())
                        .Where(s => int.TryParse(s, out _))
                        .Select(s => (VehicleColor)int.Parse(s))
                        .ToList();
                }
            }
        }

        // Read last so that DevMode is already settled; without an entry, extreme logging follows
        // the dev ini, and an explicit value in the Settings section overrides it either way.
        ExtremeLogging = config.GetValue("Settings", "EXTREME_LOGGING", DevMode);
    }
    public void LogLoadedSettings()
    {
        DebugService.Log("\n=============== LOADED SETTINGS ====================");

        // Only these six groups are dumped; Auth, Witness, EnhancedInteraction and
        // AdvancedThreatResponse do not appear.
        object[] groups =
        {
                General, NpcCombat, EnemiesSearch, DynamicEvents,
                BodyMarkers, SecurityCameras
            };

        foreach (var group in groups)
        {
            var type = group.GetType();
            // GetProperties returns public properties only, so fields on a group would not be
            // listed.
            var props = type.GetProperties();
            DebugService.Log($"--- {type.Name} ---\n");
            foreach (var prop in props)
            {
                var val = prop.GetValue(group, null);
                // Interpolation turns a null value into an empty string, so a null property prints
                // as a bare name.
                DebugService.Log($"\n{prop.Name}: {val}");
            }
        }
        DebugService.Log("\n===================================================", null, true);
    }
    /// <summary>
    /// A fresh file is written section by section; missing keys of an existing file are matched
    /// and appended by name only, with no section awareness.
    /// </summary>
    public void EnsureSettingsFileExists()
    {
        // Only the release ini is created or extended here; the dev ini that LoadSettings prefers
        // is never touched.
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyII.ini");

        // A missing file gets a fixed set of keys; keys left out of it are still read by
        // LoadSettings through their defaults.
        if (!File.Exists(path))
        {
            // A fresh file puts every key under the section that LoadSettings reads it from.
            using (StreamWriter sw = File.CreateText(path))
            {
                sw.WriteLine("[General]");
                sw.WriteLine("MOD_ENABLED=true");
                sw.WriteLine("; NPC have blip color corresponding to their gang");
                sw.WriteLine("GANG_COLORED_BLIPS=true");
                sw.WriteLine("; Gang members will possess different weapons based on rarity (AK - rarest, SMG - less common, Pistol - common and so on");
                sw.WriteLine("DYNAMIC_WEAPONS=true");
                sw.WriteLine("; Chance that NPC will report to police if you hit their car");
                sw.WriteLine("TRAFFIC_ACCIDENT_REPORT_CHANCE=50");
                sw.WriteLine("; Disable mod during mission");
                sw.WriteLine("DISABLE_DURING_MISSION=true");
                sw.WriteLine("DISABLE_NOTIFICATIONS=false");
                sw.WriteLine("ENABLE_FUEL_SCENARIO_BLIPS=false");
                sw.WriteLine("ENABLE_PED_GROUPS_BLIPS=false");
                sw.WriteLine("ENABLE_FUEL_SCENARIOS=true");
                sw.WriteLine("ENABLE_PED_GROUPS=true");
                // None is written as the Keys member name, which the typed read in LoadSettings
                // parses back to Keys.None.
                sw.WriteLine("MOD_TOGGLE_KEY=None");
                sw.WriteLine("PED_CHANCE_TO_SURRENDER_VEHICLE=50");
                sw.WriteLine("[NpcCombat]");
                sw.WriteLine("; set to '0' to disable");
                sw.WriteLine("DISARM_CHANCE=50");
                sw.WriteLine("; Chance for npc to flee if is low on hp; set to '0' to disable");
                sw.WriteLine("FLEE_CHANCE=25");
                sw.WriteLine("; If NPC's health is low, what is chance they would writhe");
                sw.WriteLine("WRITHE_IF_LOW_HP_CHANCE=50");
                sw.WriteLine("ENEMIES_PERSISTANCE_DISTANCE=600");
                sw.WriteLine("ALWAYS_SHOW_BLIP_HEADING=true");
                sw.WriteLine("REINFORCEMENTS_ENABLED=true");
                sw.WriteLine("[EnemiesSearch]");
                sw.WriteLine("; For how long will enemies search after the contact loss");
                sw.WriteLine("SEARCH_DURATION_SECONDS=30");
                sw.WriteLine("; How much time must pass after the contact loss for search to start");
                sw.WriteLine("PRECISE_SEARCH_START_SECONDS=7");
                sw.WriteLine("; For how long will npc go in wrong direction");
                sw.WriteLine("WRONG_DIRECTION_DURATION_SECONDS=5");
                sw.WriteLine("HIDE_OUT_OF_SIGHT_STEALTH_ENEMY_BLIPS=true");
                sw.WriteLine("[BodyMarkers]");
                sw.WriteLine("; Enable body markers");
                sw.WriteLine("ENABLED=true");
                sw.WriteLine("; Hide body markers on distance");
                sw.WriteLine("HIDE_ON_DISTANCE=true");
                sw.WriteLine("; Distance to hide body markers");
                sw.WriteLine("DISTANCE_TO_HIDE=600");
                sw.WriteLine("[Witness]");
                sw.WriteLine("SIMULTANEOUS_WITNESSES=3");
                sw.WriteLine("COOLDOWN_BETWEEN_REPORTS=10");
                sw.WriteLine("PED_CHANCE_TO_BECOME_WITNESS=50");
                sw.WriteLine("[DynamicEvents]");
                sw.WriteLine("MINUTES_BETWEEN_ALL_EVENTS=5");
                sw.WriteLine("MINUTES_BETWEEN_EVENTS_OF_SAME_KIND=5");
                sw.WriteLine("MINUTES_BETWEEN_EVENTS_AT_SAME_PLACE=60");
                // The fresh file has no GangFirearmsPool section, so a later missing-key pass over
                // it appends at the end of the file.
                sw.WriteLine("EVENT_DESPAWN_DISTANCE=200");
            }
        }
        else
        {
            // append any missing KEY=VALUE lines here
            var requiredLines = new HashSet<string>
                {
                    $"PROCESS_EACH_NUMBER_OF_TICKS=10",
                    $"PROCESS_TIME_EQUALS_FPS=false",
                    $"PROCESSED_NPC_LIMIT=15",
                    $"HIDE_BLIPS=false",
                    $"ENEMY_FOV=75",
                    $"GANG_COLORED_BLIPS=true",
                    $"WRITHE_IF_LOW_HP_CHANCE=50",
                    $"DYNAMIC_WEAPONS=true",
                    $"TRAFFIC_ACCIDENT_REPORT_CHANCE=50",
                    $"DISABLE_DURING_MISSION=true",
                    $"BODY_MARKERS_ENABLED=true",
                    $"BODY_MARKERS_HIDE_ON_DISTANCE=true",
                    $"BODY_MARKERS_DISTANCE_TO_HIDE=600",
                    $"ALWAYS_SHOW_BLIP_HEADING=true",
                    $"ENEMIES_PERSISTANCE_DISTANCE=600",
                    $"SIMULTANEOUS_WITNESSES=3",
                    $"COOLDOWN_BETWEEN_REPORTS=10",
                    $"PED_CHANCE_TO_BECOME_WITNESS=50",
                    $"REINFORCEMENTS_ENABLED=true",
                    $"PED_CHANCE_TO_SURRENDER_VEHICLE=50",
                    $"MINUTES_BETWEEN_ALL_EVENTS=5",
                    $"MINUTES_BETWEEN_EVENTS_OF_SAME_KIND=5",
                    $"MINUTES_BETWEEN_EVENTS_AT_SAME_PLACE=60",
                    $"EVENT_DESPAWN_DISTANCE=200",
                    $"DISABLE_NOTIFICATIONS=false",
                    $"ENABLE_FUEL_SCENARIO_BLIPS=false",
                    $"ENABLE_PED_GROUPS_BLIPS=false",
                    $"ENABLE_FUEL_SCENARIOS=true",
                    $"ENABLE_PED_GROUPS=true",
                    $"HIDE_OUT_OF_SIGHT_STEALTH_ENEMY_BLIPS=true",
                };

            // A required key counts as present if a line of the file holds that key.
            var lines = File.ReadAllLines(path); // Read all lines
                                                 // Find the index of the [GangFirearmsPool] section
            int sectionIndex = Array.FindIndex(lines,
                line => line.Trim().Equals("[GangFirearmsPool]", StringComparison.OrdinalIgnoreCase));
            // sectionIndex is -1 when no trimmed line equals [GangFirearmsPool] under a
            // case-insensitive comparison; either way, added lines land under whichever section
            // header precedes them.
            if (sectionIndex == -1)
            {
                // If the section wasn't found, just append at the end (safety net)
                using (StreamWriter sw = new StreamWriter(path, true))
                {
                    // Missing keys are written with their default values, in the set's enumeration
                    // order, and existing lines are left as they are.
                    foreach (var requiredParam in requiredLines)
                    {
                        // A key counts as present when the text before the first '=' of some line,
                        // once trimmed, equals it exactly and case-sensitively. For example, "
                        // DISARM_CHANCE = 20" matches DISARM_CHANCE, while "disarm_chance=20" and
                        // ";DISARM_CHANCE=20" do not, and a line with no '=' is compared whole.
                        if (!lines.Any(line => line.Split('=')[0].Trim() == requiredParam.Split('=')[0]))
                        {
                            sw.WriteLine(requiredParam);
                        }
                    }

                }
            }
            else
            {
                // Insert missing requirements right before [GangFirearmsPool]
                var updatedLines = new List<string>(lines);

                // The presence check runs against the original lines, not updatedLines, and the
                // set holds each key only once, so no key is inserted twice; this branch always
                // rewrites the whole file, even when nothing is missing.
                foreach (var requiredParam in requiredLines)
                {
                    if (!lines.Any(line => line.Split('=')[0].Trim() == requiredParam.Split('=')[0]))
                    {
                        // With the header at index 40 and two keys missing, the first key goes to
                        // 40 and pushes the header to 41; the index becomes 41, the second key
                        // goes to 41, and both keys end up ahead of the header in insertion order.
                        updatedLines.Insert(sectionIndex, requiredParam);
                        sectionIndex++; // Update index so the next parameter goes after this one
                    }
                }

                // Write the updated lines back to the file
                File.WriteAllLines(path, updatedLines);
            }
        }
    }
}
