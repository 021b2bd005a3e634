/*
 * Gives static, thread-locked access to one shared settings object that is created and loaded on
 * first use. Every static property reads through the Instance getter, so whichever property is
 * touched first triggers LoadSettings, and all later reads return sections of that same object.
 * SetLogOnScreen changes the flag on the loaded object under the same lock.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.UI;

public static class Config
{
    /// <summary>
    /// Guards both the creation of _instance and the write done by SetLogOnScreen.
    /// </summary>
    private static readonly object _lock = new object();

    private static ConfigSettings _instance;

    // Properties for cleaner syntax
    public static GeneralSettings General => Instance.General;
    public static NpcCombatSettings NpcCombat => Instance.NpcCombat;
    public static EnemiesSearchSettings EnemiesSearch => Instance.EnemiesSearch;
    public static DynamicEventsSettings DynamicEvents => Instance.DynamicEvents;
    public static BodyMarkersSettings BodyMarkers => Instance.BodyMarkers;
    public static SecurityCamerasSettings SecurityCameras => Instance.SecurityCameras;
    public static WitnessSettings Witness => Instance.Witness;
    public static EnhancedInteractionSettings EnhancedInteraction => Instance.EnhancedInteraction;
    public static AdvancedThreatResponseSettings AdvancedThreatResponse => Instance.AdvancedThreatResponse;
    public static AuthSettings Auth => Instance.Auth;
    public static ScriptSettings RawScriptSettings => Instance.RawScriptSettings;
    public static bool DevMode => Instance.DevMode;
    public static bool LogOnScreen => Instance.LogOnScreen;
    public static bool ExtremeLogging => Instance.ExtremeLogging;
    public static Action LogLoadedSettings => Instance.LogLoadedSettings;

    public static void SetLogOnScreen(bool value)
    {
        lock (_lock)
        {
            DebugService.Log($"Setting LogOnScreen: {value}", null, true);

            // The Instance getter takes _lock again here; C# locks are reentrant for the same
            // thread, so this does not deadlock.
            Instance.LogOnScreen = value;
        }
    }

    // Lazy-loaded singleton
    private static ConfigSettings Instance
    {
        get
        {
            lock (_lock)
            {
                // The object is created and loaded inside the lock, so concurrent first reads load
                // the settings only once.
                if (_instance == null)
                {
                    _instance = new ConfigSettings();
                    _instance.LoadSettings();
                }
                return _instance;
            }
        }
    }
}
