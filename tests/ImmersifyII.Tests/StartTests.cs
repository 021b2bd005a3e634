// The script's start, settings and licence check, driven as the host drives them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA;
using Xunit;

/// <summary>
/// Runs the script through Harness the way the host would: Start, frame ticks, key presses and
/// Abort. Settings and licence outcomes are read back from static state.
/// </summary>
public class StartTests
{
    /// <summary>
    /// Reads the private static "events" list of DynamicEventManager by reflection. The cast throws
    /// if that field's type changes.
    /// </summary>
    private static List<string> RegisteredEvents() =>
        ((List<DynamicEventBase>)Harness.Static(typeof(DynamicEventManager), "events")).Select(e => e.Name).ToList();

    [Fact]
    public void Start_RegistersEventsBuildsCacheTicksAndCleansUpOnAbort()
    {
        using (var h = new Harness())
        {
            h.Start();
            Assert.Contains("ShopRobbery", RegisteredEvents());
            Assert.Contains("HostageSituation", RegisteredEvents());
            // Start fills the class-to-model cache, which must contain Comet4 and not Cavalcade.
            Assert.Contains(VehicleHash.Comet4, DlcTrafficManager.ModelsByClassCache.SelectMany(c => c.Value));
            Assert.DoesNotContain(VehicleHash.Cavalcade, DlcTrafficManager.ModelsByClassCache.SelectMany(c => c.Value));

            // Twenty ticks bring no crash notice and exactly one standard-edition notice. GangWar
            // is registered by then, even though it is only checked after ticking.
            h.Frames(20);
            Assert.DoesNotContain(Harness.Shown, s => s.Contains("flatlined"));
            Assert.Single(Harness.Shown, s => s.Contains("Standard edition active"));
            Assert.Contains("GangWar", RegisteredEvents());

            var ped = ImmersifyII.CreatePed(PedHash.Tramp01, h.Player.Position);
            ped.IsPersistent = true;
            var blip = ped.AddBlip();
            // The blip is handed to GarbageCleaner, so Abort must delete it and also release the
            // persistent ped.
            GarbageCleaner.AddBlip(blip);
            ScriptHost.Abort();
            Assert.False(blip.Exists());
            Assert.False(ped.IsPersistent);
        }
    }

    [Fact]
    public void Settings_ReachTheScriptAndMissingKeysFallBack()
    {
        using (var h = new Harness("General.MOD_TOGGLE_KEY=F10", "DynamicEventsPool.ShopRobbery=false"))
        {
            h.Start();
            Assert.Equal(Keys.F10, Config.General.ModToggleKey);
            // An event turned off in the pool is never registered, while an event the settings do
            // not mention stays registered by default.
            Assert.DoesNotContain("ShopRobbery", RegisteredEvents());
            Assert.Contains("PedPickup", RegisteredEvents());
            // 600 is the fallback for a key the settings do not set.
            Assert.Equal(600, Config.NpcCombat.EnemiesPersistanceDistance);

            ScriptHost.PressKey(Keys.F10);
            h.Frames(1);
            Assert.Contains("Help: Immersify II ~r~disabled", Harness.Shown);
        }
    }

    [Fact]
    public void Settings_AFreshFileIsReadBackAfterTheUserEditsIt()
    {
        using (var h = new Harness())
        {
            string path = Path.Combine(Harness.Dir, "ImmersifyII.ini");
            File.Delete(path);
            // ConfigSettings is built through its non-public constructor, outside Harness's own
            // start-up.
            var settings = (ConfigSettings)System.Activator.CreateInstance(typeof(ConfigSettings), true);
            // The file is deleted first, so this writes the default file. The Replace calls below
            // depend on its default lines FLEE_CHANCE=25, SIMULTANEOUS_WITNESSES=3 and
            // DISTANCE_TO_HIDE=600; if those defaults change, the replacements do nothing and the
            // asserts fail.
            settings.EnsureSettingsFileExists();
            File.WriteAllText(path, File.ReadAllText(path).Replace("FLEE_CHANCE=25", "FLEE_CHANCE=5")
                .Replace("SIMULTANEOUS_WITNESSES=3", "SIMULTANEOUS_WITNESSES=7").Replace("DISTANCE_TO_HIDE=600", "DISTANCE_TO_HIDE=90"));
            settings.LoadSettings();
            Assert.Equal(5, settings.NpcCombat.FleeChance);
            Assert.Equal(7, settings.Witness.SimultaneousWitnesses);
            Assert.Equal(90, settings.BodyMarkers.DistanceToHide);
        }
    }

    [Fact]
    public void Licence_WithoutFileStaysStandard()
    {
        using (var h = new Harness())
        {
            h.Start();
            h.Frames(3);
            Assert.False(ImmersifyII.AdvancedEdition);
            // With no licence file the check never starts and the edition stays standard.
            Assert.Equal(LicenseManager.AuthState.Unstarted, LicenseManager.State);
        }
    }

    [Fact]
    public void Licence_FileIsRefusedByTheServerAndStaysStandardWithItsReason()
    {
        using (var server = new RefusingLicenseServer(18765))
        using (var h = new Harness("Auth.SERVER_URL=" + server.Url))
        {
            h.WriteFile(LicenseManager.LicenseFileName, "user-licence");
            h.Start();
            h.Frames(1);
            Assert.Contains("Notification: [Immersify II] Verifying license...", Harness.Shown);
            // Verification runs in the background, so the loop polls for up to 5 s while the state
            // is Starting. The frames after it let the tick pick up the result.
            for (int i = 0; i < 100 && LicenseManager.State == LicenseManager.AuthState.Starting; i++) Thread.Sleep(50);
            h.Frames(2);

            Assert.Equal(1, server.Requests);
            Assert.Equal(LicenseManager.AuthState.Refused, LicenseManager.State);
            Assert.False(ImmersifyII.AdvancedEdition);
            // The server's reason is appended to the notice, and the notice appears only once.
            Assert.Single(Harness.Shown, s => s == "Notification: [Immersify II] Standard edition enabled. License: " + RefusingLicenseServer.Reason);
        }
    }

    [Fact]
    public void Licence_UnreachableServerFailsAndStaysStandard()
    {
        // Port 1 on loopback is expected to refuse the connection. That ends in Failed, which is a
        // different state from the server's Refused.
        using (var h = new Harness("Auth.SERVER_URL=http://127.0.0.1:1"))
        {
            h.WriteFile(LicenseManager.LicenseFileName, "user-licence");
            h.Start();
            h.Frames(1);
            for (int i = 0; i < 100 && LicenseManager.State == LicenseManager.AuthState.Starting; i++) Thread.Sleep(50);
            h.Frames(1);
            Assert.Equal(LicenseManager.AuthState.Failed, LicenseManager.State);
            Assert.False(ImmersifyII.AdvancedEdition);
        }
    }
}
