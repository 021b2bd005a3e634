/*
 * Drives the mod from the game's script tick. The constructor sets up HTTP settings, debug mode
 * and the dynamic events, and builds a per-class cache of non-base-game vehicle models. Each tick
 * then passes through OnTick, ProcessWithAuth and Process. ProcessWithAuth stops the tick while
 * old library files sit beside the script; otherwise it sets the static AdvancedEdition flag from
 * hashed credentials or the license manager before Process runs. Process applies its gates and
 * runs light per-frame work, then limits heavier managers to one pass per 100 ms of game time
 * through _nextRunMs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Contexts;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using BrileTec.GTA5.Scripts.TrafficDetection;

public class ImmersifyII : Script
{
    public static readonly float Radius = 2.0f;
    private BodyMarkersManager bodyMarkersManager;
    private string LastReportedError;
    public static readonly BlipSprite EnemyBlipSprite = BlipSprite.Enemy;
    private const int HeartbeatInterval = 60000; // 60 seconds in milliseconds
    /// <summary>
    /// Compared against the uppercase hex SHA-256 of Config.General.Key, as produced by Sha256, so
    /// the plain key never appears here. A match only counts when Config.DevMode is also on.
    /// </summary>
    private const string HKK = "DEV_KEY_SHA256_PLACEHOLDER";
    /// <summary>
    /// Compared against the uppercase hex SHA-256 of Config.Auth.Email. A match sets
    /// AdvancedEdition without any license check or DevMode requirement.
    /// </summary>
    private const string GrantedEmail = "ADMIN_EMAIL_SHA256_PLACEHOLDER";
    private const int LicenseHeartbeatInterval = 300000; // every 5 minutes
    /// <summary>
    /// Static so ReportError and Process can read it. ProcessWithAuth rewrites it on each tick that
    /// gets past the old-file check, except when the license state is Unstarted.
    /// </summary>
    public static bool AdvancedEdition = false; // True only for HKK or verified subscribers
    /// <summary>
    /// Minimum gap in game-time milliseconds between two runs of the throttled part of Process,
    /// about 10 runs per second.
    /// </summary>
    private const int TICK_MS = 100;
    private bool UsingScenario = false;
    private string CurrentScenario = null;
    /// <summary>
    /// Each executor below is only updated from the throttled part of Process, so its interval is
    /// honoured at a granularity of no finer than TICK_MS.
    /// </summary>
    private PeriodicExecutor CustomDataCleaner = new PeriodicExecutor(CleanCustomData, 10000);
    private PeriodicExecutor TrafficSpeedsSetter = new PeriodicExecutor(() => DriverSpeedsManager.Process(), 5000);
    private PeriodicExecutor DlcTrafficUpdater = new PeriodicExecutor(() => DlcTrafficManager.Process(), 5000);
    private SecurityCameras SecurityCamerasMgr = new SecurityCameras();
    private TrafficAccidents TrafficAccidentsMgr = new TrafficAccidents();
    private bool isInitialized = false;
    private bool isAuthenticated = false;
    private bool authFailed = false;
    private int lastHeartbeatSent = 0;
    private bool heartbeatFailed = false;
    private bool ShowedAuthFailError = false;
    private bool ShowedEmailNotFoundError = false;
    /// <summary>
    /// Set on the first tick that takes the license path, so the license file is looked for and
    /// verification started once per session, not every tick.
    /// </summary>
    private bool licenseAuthDecided = false;
    private bool useLicenseAuth = false;
    private bool licenseShownNotice = false;
    /// <summary>
    /// Paired with licenseShownNotice so the Standard-edition notice reappears only when the
    /// license state changes, not on every tick.
    /// </summary>
    private LicenseManager.AuthState lastLicenseStateShown = LicenseManager.AuthState.Unstarted;
    private int lastLicenseHeartbeatSent = 0;
    /// <summary>
    /// Flips once the edition-specific events are registered. AdvancedEdition as it stands on that
    /// first pass picks the variant, and a later change does not re-register them.
    /// </summary>
    private bool SetAdvancedDynamicEvents = false;
    /// <summary>
    /// Starting at -1 makes the first check pass as soon as GameTime reaches 499, since 499 - (-1)
    /// = 500.
    /// </summary>
    private int TrafficSpeedsSetterTickLastChecked = -1;
    private bool LastStealthOn = false;
    private bool ShowedStealthWarning = false;

    /// <summary>
    /// Runs on every tick, so removing the old files lets Process run again on the next tick
    /// without a restart.
    /// </summary>
    private bool DeprecatedFilesFound()
    {
        string basePath = AppDomain.CurrentDomain.BaseDirectory;

        string consciousnessPath = Path.Combine(basePath, "Consciousness.dll");
        string immersifyPath = Path.Combine(basePath, "Immersify.dll");

        return File.Exists(consciousnessPath) || File.Exists(immersifyPath);
    }

    private static bool _modManuallyDisabled = false;

    /// <summary>
    /// A value of -1 means the warning buzz has not played. It is never reset, so the buzz plays
    /// once per session while the text notice repeats each tick.
    /// </summary>
    private int BuzzId = -1;

    public ImmersifyII()
    {
        // Forces TLS 1.2 and drops the Expect: 100-continue handshake for
        // ServicePointManager-based HTTPS requests made from this process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.Expect100Continue = false;

        Tick += OnTick;
        // Registered before OnAbort, so _aborted is already true when cleanup runs and later ticks
        // return early from Process.
        Aborted += (s, e) => _aborted = true;
        Aborted += OnAbort;

        if (Config.DevMode)
        {
            DebugService.ToggleDebugMode(DebugService.DebugMode.ON);
            DebugService.ToggleExtremeLogging(Convert.ToInt32(Config.ExtremeLogging));
        }

        // Both Hoodcore checks must pass before gang data switches to its dynamic source.
        if (Util.HoodcoreExist() && Util.HoodcoreDirExist())
        {
            GangData.UseDynamic();
        } 

        bodyMarkersManager = new BodyMarkersManager();

        ReinforcementsManager.EnemiesCache = Combat.Enemies;

        EventDataManager.LoadEventData();

        // The interval is configured in minutes and passed multiplied by 60, so 5 minutes becomes
        // 300.
        DynamicEventManager.RegisterEvent(new ShopRobbery(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
        DynamicEventManager.RegisterEvent(new PedPickup(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
        DynamicEventManager.RegisterEvent(new BreakingBad(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
        DynamicEventManager.RegisterEvent(new HostageSituation(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
        DynamicEventManager.RegisterEvent(new DriveBy(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));

        // Start loading ModelsByClass cache
        foreach (var vehHash in Enum.GetValues(typeof(VehicleHash)).Cast<VehicleHash>())
        {
            // Builds DlcTrafficManager.ModelsByClassCache by appending each VehicleHash that
            // passes every filter below to the list for its vehicle class. A class's list is
            // created when its first model arrives, so classes with no passing models get no key.
            string name = vehHash.ToString();

            // Trailer detection is by enum name, ignoring case, so any name containing trailer is
            // skipped along with the base-game set.
            if (BaseGameVehicles.NonDlc.Contains(vehHash) || name.ToLower().Contains("trailer"))
            {
                continue;
            }

            int vehHashRaw = (int)vehHash;

            // Is valid model
            bool isValid = Function.Call<bool>(Hash.IS_MODEL_VALID, vehHashRaw);
            if (!isValid) continue;

            // Is model in cd image (Bike_001 doesn't count)
            bool isInCdImage = Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, vehHashRaw);
            if (!isInCdImage) continue;

            // Check if model is a vehicle
            bool isVehicle = Function.Call<bool>(Hash.IS_MODEL_A_VEHICLE, vehHashRaw);
            if (!isVehicle) continue;

            // No boats
            bool isBoat = Function.Call<bool>(Hash.IS_THIS_MODEL_A_BOAT, vehHashRaw);
            if (isBoat) continue;

            // No weird helicopters
            bool isHeli = Function.Call<bool>(Hash.IS_THIS_MODEL_A_HELI, vehHashRaw);
            if (isHeli) continue;

            bool isPlane = Function.Call<bool>(Hash.IS_THIS_MODEL_A_PLANE, vehHashRaw);
            if (isPlane) continue;

            bool isTrain = Function.Call<bool>(Hash.IS_THIS_MODEL_A_TRAIN, vehHashRaw);
            if (isTrain) continue;

            int vehClassInt = SafeNative.Call<int>(Hash.GET_VEHICLE_CLASS_FROM_NAME, vehHashRaw);

            if (!DlcTrafficManager.ModelsByClassCache.ContainsKey((VehicleClass)vehClassInt))
                DlcTrafficManager.ModelsByClassCache[(VehicleClass)vehClassInt] = new List<VehicleHash>();

            DlcTrafficManager.ModelsByClassCache[(VehicleClass)vehClassInt].Add(vehHash);
        }
    }

    /// <summary>
    /// Any result other than true marks the heartbeat failed and clears ShowedAuthFailError, so the
    /// next authentication failure can show its notice again.
    /// </summary>
    private async Task SendHeartbeat()
    {
        var isHeartbeatOk = await ApiClient.Heartbeat();
        if (isHeartbeatOk != true)
        {
            ShowedAuthFailError = false;
            heartbeatFailed = true;
        }
    }

    /// <summary>
    /// Uses Config.Auth.Email: success sets isAuthenticated, while a false result or an exception
    /// sets authFailed. The false-result notice is skipped once either earlier notice has shown,
    /// but an exception always notifies and overwrites the log file with the exception text.
    /// </summary>
    private async Task AuthenticateAndSetup()
    {
        try
        {
            var (success, message) = await ApiClient.Authenticate(Config.Auth.Email);
            if (success)
            {
                isAuthenticated = true;
                GTA.UI.Notification.Show("[Immersify II] Advanced edition activated", false);
            }
            else
            {
                authFailed = true;
                if (!ShowedAuthFailError && !ShowedEmailNotFoundError)
                {
                    GTA.UI.Notification.Show($"[Immersify II] Standard edition enabled. (Couldn't verify Advanced access)", false);
                    ShowedAuthFailError = true;
                }
            }
        }
        catch (Exception ex)
        {
            authFailed = true;
            GTA.UI.Notification.Show("[Immersify II] Standard edition enabled. (Couldn't verify Advanced access. Check immersify_auth_error.log)", false);
            File.WriteAllText("scripts/immersify_auth_error.log", ex.ToString());
        }
    }

    private bool _aborted = false;
    private int _nextRunMs = 0;

    /// <summary>
    /// Every exception from a tick is caught here so the script keeps ticking. The notice shows on
    /// each failing tick, but ReportError runs only when the text differs from the last reported
    /// one, and its task is not awaited.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        try
        {
            ProcessWithAuth(sender, e);
        }
        catch (Exception err)
        {
            GTA.UI.Notification.Show("ImmersifyII has flatlined, check ImmersifyII.log!", false);

            if (LastReportedError != err.ToString())
            {
                LastReportedError = err.ToString();
                ReportError(err.ToString());
            }

            DebugService.ToggleDebugMode(DebugService.DebugMode.ON);
            DebugService.PlainLog(err.ToString(), true);
        }
    }

    /// <summary>
    /// Example with TICK_MS 100: at GameTime 1000 with _nextRunMs 0 it returns true and sets 1100;
    /// at 1050 it returns false; at 1100 it returns true again. Each true result moves the window,
    /// so it is called once per tick.
    /// </summary>
    private bool ShouldRunNow()
    {
        int now = Game.GameTime;
        if (now < _nextRunMs) return false;
        _nextRunMs = now + TICK_MS;
        return true;
    }

    private void ProcessWithAuth(object sender, EventArgs e)
    {
        // Updated before any early return so delayed actions, such as stopping the buzz below,
        // still fire while the mod is blocked.
        GlobalAsync.Update();

        if (DeprecatedFilesFound())
        {
            if (BuzzId == -1)
            {
                BuzzId = Audio.PlaySoundFrontend("DOOR_BUZZ", "MP_PLAYER_APARTMENT");
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, () =>
                {
                    GTA.Audio.StopSound(BuzzId);
                    GTA.Audio.ReleaseSound(BuzzId);
                }));
            }


            string notification = "[ImmersifyII] Error! Found depreacted files (Consciousness.dll or Immersify.dll) in your folder. Please remove it to use Immersify II";
            GTA.UI.Notification.Show(notification, true);

            return;
        }

        // Takes the license path unless the key hash matches with DevMode on, or the email hash
        // matches. Example: a matching key with DevMode off still takes the license path.
        if ((Sha256(Config.General.Key) != HKK || !Config.DevMode) && Sha256(Config.Auth.Email) != GrantedEmail)
        {
            // Decide license vs old token auth once per session
            if (!licenseAuthDecided)
            {
                licenseAuthDecided = true;
                // Without a license file verification is never started, AdvancedEdition is set
                // false and the notice shows once.
                if (LicenseManager.LicenseFileExists())
                {
                    LicenseManager.StartAsync();
                    GTA.UI.Notification.Show("[Immersify II] Verifying license...", false);
                }
                else
                {
                    AdvancedEdition = false;
                    if (!ShowedEmailNotFoundError)
                    {
                        ShowedEmailNotFoundError = true;
                        GTA.UI.Notification.Show("[Immersify II] Standard edition active. Download license from mods.example/account to unlock Advanced.", false);
                    }
                }
            }

            if (LicenseManager.State != LicenseManager.AuthState.Unstarted)
            {
                var state = LicenseManager.State;
                // While verification is Starting the tick returns before Process, so no gameplay
                // logic runs until the license manager leaves that state.
                if (state == LicenseManager.AuthState.Starting) { AdvancedEdition = false; return; }
                bool adv = LicenseManager.IsAuthorized();
                AdvancedEdition = adv;
                if (!adv)
                {
                    if (!licenseShownNotice || lastLicenseStateShown != state)
                    {
                        licenseShownNotice = true;
                        lastLicenseStateShown = state;
                        // LastError is preferred, and the state name is shown only when it is
                        // null.
                        GTA.UI.Notification.Show($"[Immersify II] Standard edition enabled. License: {LicenseManager.LastError ?? state.ToString()}", false);
                    }
                }
                else if (state == LicenseManager.AuthState.AuthorizedOnline && Game.GameTime - lastLicenseHeartbeatSent >= LicenseHeartbeatInterval)
                {
                    // Because lastLicenseHeartbeatSent starts at 0, the first heartbeat goes out
                    // once GameTime reaches 300000, then every 300000 ms while authorized online.
                    // HeartbeatAsync is not awaited.
                    lastLicenseHeartbeatSent = Game.GameTime;
                    LicenseManager.HeartbeatAsync();
                }
            }
        }
        else
        {
            AdvancedEdition = true; // HKK or Admin account
        }
        Process(sender, e);
    }

    /// <summary>
    /// Sends only in the Advanced edition. Any exception from the API call is swallowed so
    /// reporting can't throw out of the tick's catch block.
    /// </summary>
    private async Task ReportError(string message)
    {
        if (!AdvancedEdition)
        {
            return;
        }

        try
        {
            var isReportSent = await ApiClient.ErrorReport(message);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Removes whatever GarbageCleaner tracks, which includes every ped made through CreatePed.
    /// </summary>
    private void OnAbort(object sender, EventArgs e)
    {
        GarbageCleaner.Clean();
    }

    /// <summary>
    /// Gates run in order: aborted, manual toggle, config enable, loading or paused, cutscene, then
    /// mission. Anything above ShouldRunNow runs every frame, and the rest runs at most every
    /// TICK_MS.
    /// </summary>
    private void Process(object sender, EventArgs e)
    {
        // Abort if process is being closed
        if (_aborted) return;

        // Manual toggle (does not search players)
        if (Config.General.ModToggleKey != System.Windows.Forms.Keys.None &&
            Game.IsKeyPressed(Config.General.ModToggleKey))
        {
            // Each press flips the state. The Wait below pauses this script for 200 ms, and a key
            // still held after that flips it back.
            _modManuallyDisabled = !_modManuallyDisabled;
            string stateTxt = _modManuallyDisabled ? "~r~disabled" : "~g~enabled";
            GTA.UI.Screen.ShowHelpText($"Immersify II {stateTxt}");
            // Avoid rapid multiple toggles in one keypress
            Script.Wait(200);
        }

        if (!Config.General.ModEnabled || _modManuallyDisabled)
            return;

        if (Game.IsLoading || Game.IsPaused)
        {
            return;
        }

        if (Game.IsCutsceneActive) return;

        if (Config.General.DisableDuringMission && Game.IsMissionActive)
        {
            return;
        }

        // Done here rather than in the constructor because AdvancedEdition is only known after
        // ProcessWithAuth has run.
        if(!SetAdvancedDynamicEvents)
        {
            if (AdvancedEdition)
            {
                DynamicEventManager.RegisterEvent(new MuggingAdvanced(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
                DynamicEventManager.RegisterEvent(new GangWarAdvanced(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
                DynamicEventManager.RegisterEvent(new AssaultAdvanced(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
            }
            else
            {
                DynamicEventManager.RegisterEvent(new Mugging(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
                DynamicEventManager.RegisterEvent(new GangWar(Config.DynamicEvents.MinutesBetweenEventsOfSameKind * 60));
            }

            SetAdvancedDynamicEvents = true;
        }

        // DEBUG INFO
        if (Config.DevMode)
        {
            if (World.PedCapacity == World.PedCount) Notification.Show("World ped limit reached!");
            if (World.VehicleCapacity == World.VehicleCount) Notification.Show("World vehicle limit reached!");
        }

        if (Config.LogOnScreen) DebugService.DrawLogsOnScreen();

        // Tracks the edge into stealth. The help text shows only on the first entry per session
        // and is skipped when notifications are disabled.
        bool stealthNow = Game.Player.Character.IsInStealthMode;
        if (LastStealthOn != stealthNow)
        {
            LastStealthOn = stealthNow;
            if (stealthNow)
            {
                // Entered stealth
                if (!Config.General.DisableNotifications && !ShowedStealthWarning)
                {
                    GTA.UI.Screen.ShowHelpText("Enhanced interactions are disabled in stealth mode");
                    ShowedStealthWarning = true;
                }
            }
        }

        if (Config.EnhancedInteraction.Enabled)
        {
            InteractionsManager.Process();
        }

        if (Config.AdvancedThreatResponse.Enabled)
        {
            // Own player threat logic still first (cheap), then driver threats
            ThreatResponder.Process();
            DriversThreatResponder.Process();
        }

        // Frame throttling (runs heavy gameplay logic at ~10Hz)
        if (!ShouldRunNow()) return;

        // Everything below executes ~10 times per second
            Combat.Track();

            CustomDataCleaner.Update();

            GarbageCleaner.Cleaner.Update();

            BodyResponder.Process();

            TrafficAccidentsMgr.Process();

            DynamicEventManager.Process();

            ScenarioGroupsManager.Process();

            if (AdvancedEdition)
            {
                // Re-evaluated at most every 500 ms: in a vehicle speeds are set every 1000, on
                // foot every 5000.
                if (Game.GameTime - TrafficSpeedsSetterTickLastChecked >= 500)
                {
                    TrafficSpeedsSetterTickLastChecked = Game.GameTime;

                    if (Game.Player.Character.IsInVehicle())
                        TrafficSpeedsSetter._intervalMilliseconds = 1000;
                    else
                        TrafficSpeedsSetter._intervalMilliseconds = 5000;
                }

                if (Config.General.FasterTraffic) TrafficSpeedsSetter.Update();

                if (Config.General.DlcVehiclesInTraffic) DlcTrafficUpdater.Update();
            }

            bodyMarkersManager.Process(Config.BodyMarkers.Enabled);

            if (Config.SecurityCameras.Enabled)
            {
                SecurityCamerasMgr.Process();

                CrimeDetector.Detect();
            }

            if (Game.WasCheatStringJustEntered("amnesia") || Game.WasCheatStringJustEntered("AMNESIA"))
            {
                GTA.UI.Screen.ShowHelpText("Cheat activated.\nEnemies' memory erased!");
                // Each enemy is released with tasks cleared and ignores events for 2000 ms. The
                // foreach variable is a fresh one per iteration, so every delayed action restores
                // its own enemy and removes its blip.
                foreach (var enemy in Combat.Enemies)
                {
                    enemy.Release(clearTask: true);
                    enemy.Actor.BlockPermanentEvents = true;
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, new Action(() =>
                    {
                        enemy.Actor.BlockPermanentEvents = false;
                        enemy.Actor.AttachedBlip?.Delete();
                    })));
                }
            }

            // Disable ped weapons in favour of ImmersifyII pedweaponrs. Only executed when 'Hoodcore' folder is not found
            if (!Util.HoodcoreExist()) PedWeaponsManager.Instance.Process();

            if (Game.WasCheatStringJustEntered("cantcme") || Game.WasCheatStringJustEntered("CANTCME"))
            {
                GTA.UI.Screen.ShowHelpText("Cameras went blind");
                SecurityCamerasMgr.DestroyAllCameras();
            }
    }

    private static void CleanCustomData()
    {
        int deleted = 0;

        // Keys are copied with ToList so entries can be removed while iterating. A handle whose
        // entity is null or no longer exists is dropped.
        foreach (var handle in EntityExtensions.entityData.Keys.ToList())
        {
            var entity = Entity.FromHandle(handle);
            if (entity == null || !entity.Exists())
            {
                EntityExtensions.entityData.Remove(handle);
                deleted++;
            }
        }

        if (deleted > 0) DebugService.Log($"[CleanCustomData] Cleaned " + deleted + " entries in custom data!");
    }
        
    /// <summary>
    /// Marks the ped as owned and registers it with GarbageCleaner, so OnAbort cleanup removes it.
    /// </summary>
    public static Ped CreatePed(Model model, Vector3 position, float heading = 0.0f)
    {
        Ped ped = World.CreatePed(model, position, heading);

        ped.SetOwnedByImmersify();

        GarbageCleaner.AddEntity(ped);

        return ped;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and writes them as 64 uppercase hex characters, two per byte, so byte
    /// 10 becomes 0A. A null input makes GetBytes throw.
    /// </summary>
    public static string Sha256(string input)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = sha256.ComputeHash(bytes);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}

/// <summary>
/// Wraps Function.Call. The call is skipped when the first argument tests as an Entity or int
/// handle that fails the checks below. Any exception from the native shows a 2500 ms subtitle
/// instead of propagating.
/// </summary>
public static class SafeNative
{
    public static void Call(Hash hash, params InputArgument[] args)
    {
        // Check if the first argument is an entity and valid
        if (args.Length > 0)
        {
            object first = args[0];
            if (first is Entity entity)
            {
                if (!IsValidEntity(entity)) return;
            }
            else if (first is int handle)
            {
                if (!IsValidEntityHandle(handle)) return;
            }
        }

        try
        {
            Function.Call(hash, args);
        }
        catch (Exception ex)
        {
            GTA.UI.Screen.ShowSubtitle($"[ERROR] Function.Call failed: {hash} - {ex.Message}", 2500);
        }
    }

    /// <summary>
    /// Same checks as Call, returning default(T) when the call is skipped or throws, so callers get
    /// false, 0 or null rather than an exception.
    /// </summary>
    public static T Call<T>(Hash hash, params InputArgument[] args)
    {
        if (args.Length > 0)
        {
            object first = args[0];
            if (first is Entity entity)
            {
                if (!IsValidEntity(entity)) return default;
            }
            else if (first is int handle)
            {
                if (!IsValidEntityHandle(handle)) return default;
            }
        }

        try
        {
            return Function.Call<T>(hash, args);
        }
        catch (Exception ex)
        {
            GTA.UI.Screen.ShowSubtitle($"[ERROR] Function.Call failed: {hash} - {ex.Message}", 2500);
            return default;
        }
    }

    private static bool IsValidEntity(Entity entity)
    {
        // Handle 0 is rejected even when Exists reports true.
        return entity != null && entity.Exists() && entity.Handle != 0;
    }

    private static bool IsValidEntityHandle(int handle)
    {
        // Handle 0 short-circuits before the native existence check.
        return handle != 0 && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle);
    }
}
