// The script-level jobs: toggle, cheats, guards, crash log, dev mode, stealth hint, clean-up and companion gang data.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

/// <summary>
/// Each test builds a fresh Harness from "Section.KEY=value" overrides, sets up world state, calls
/// h.Start(), advances frames with h.Frames(n), and then asserts on what the script showed
/// (Harness.Shown), registered (Combat.Enemies), played or called.
/// </summary>
public class ScriptTests
{
    /// <summary>
    /// Creates a gang ped with a pistol whose combat target is the player. The tests that use it
    /// expect the script to count it as the one entry in Combat.Enemies within a few frames of
    /// ticking.
    /// </summary>
    private static Ped Fighter(Harness h, Vector3 at)
    {
        var ped = World.CreatePed(PedHash.MexGoon01GMY, at, 180f);
        ped.CombatTarget = h.Player;
        ped.Weapons.Give(WeaponHash.Pistol, 50, true, true);
        return ped;
    }

    [Fact]
    public void ModDisabled_ProcessesNothing()
    {
        // With the mod switched off, three ticks leave both the armed fighter and the camera cheat
        // without any effect.
        using (var h = new Harness("General.MOD_ENABLED=false"))
        {
            Fighter(h, new Vector3(0, 10, 0));
            h.Start();
            // The cheat is entered after Start, so the missing "Cameras went blind" help text
            // shows that cheat input is ignored as well, not just combat.
            ScriptHost.EnterCheat("cantcme");
            h.Frames(3);
            Assert.Empty(Combat.Enemies);
            Assert.DoesNotContain("Help: Cameras went blind", Harness.Shown);
        }
    }

    [Fact]
    public void Mission_StopsProcessingOnlyWhenTheSettingSaysSo()
    {
        // Both setting values run in one test, and each gets its own Harness so nothing carries
        // over between them. The expected enemy count is 0 when true and 1 when false.
        foreach (bool disable in new[] { true, false })
        {
            using (var h = new Harness("General.DISABLE_DURING_MISSION=" + disable))
            {
                Fighter(h, new Vector3(0, 10, 0));
                h.Start();
                // The mission flag is raised only after Start, so the check must happen on every
                // tick, not once at start-up.
                Game.IsMissionActive = true;
                h.Frames(3);
                Assert.Equal(disable ? 0 : 1, Combat.Enemies.Count);
            }
        }
    }

    [Fact]
    public void ToggleKey_StopsAndResumesProcessing()
    {
        using (var h = new Harness("General.MOD_TOGGLE_KEY=F10"))
        {
            h.Start();
            // The key press takes effect on the next frame. The fighter is created only after
            // that, so it cannot have been registered while the mod was still on.
            ScriptHost.PressKey(Keys.F10);
            h.Frames(1);
            Fighter(h, new Vector3(0, 10, 0));
            h.Frames(2);
            Assert.Contains("Help: Immersify II ~r~disabled", Harness.Shown);
            Assert.Empty(Combat.Enemies);

            // A second press turns processing back on, and one frame is enough to register the
            // fighter that appeared while the mod was off.
            ScriptHost.PressKey(Keys.F10);
            h.Frames(1);
            Assert.Contains("Help: Immersify II ~g~enabled", Harness.Shown);
            Assert.Single(Combat.Enemies);
        }
    }

    [Fact]
    public void Amnesia_ReleasesEnemiesAndDeletesTheirBlipsAfterTwoSeconds()
    {
        using (var h = new Harness())
        {
            var ped = Fighter(h, new Vector3(0, 10, 0));
            h.Start();
            h.Frames(2);
            // Single throws unless exactly one enemy exists, so this also checks that two frames
            // are enough to register the fighter.
            var enemy = Combat.Enemies.Single();
            Assert.NotNull(ped.AttachedBlip);

            ScriptHost.EnterCheat("amnesia");
            h.Frames(1);
            Assert.Contains("Help: Cheat activated.\nEnemies' memory erased!", Harness.Shown);
            // Right after the cheat the ped ignores events and is no longer an enemy, while its
            // blip still exists.
            Assert.True(ped.BlockPermanentEvents);
            Assert.False(ped.IsEnemy());

            // The test name puts the release at two seconds, and these 21 extra frames must cover
            // that delay. Afterwards the ped takes events again and its blip is removed.
            h.Frames(21);
            Assert.False(ped.BlockPermanentEvents);
            Assert.Null(ped.AttachedBlip);
        }
    }

    [Fact]
    public void Cantcme_DestroysTrackedCameras()
    {
        using (var h = new Harness())
        {
            // After one frame the script puts a SecurityCamera blip on this prop, which the cheat
            // below then has to remove.
            var camera = World.CreateProp(new Model(unchecked((int)0x4DE126A4)), new Vector3(5, 5, 3), false, false);
            h.Start();
            h.Frames(1);
            var blip = camera.AttachedBlip;
            Assert.Equal(BlipSprite.SecurityCamera, blip.Sprite);

            // The uppercase cheat text still works here, while the disabled-mod test uses
            // lowercase.
            ScriptHost.EnterCheat("CANTCME");
            h.Frames(1);
            Assert.Contains("Help: Cameras went blind", Harness.Shown);
            // The blip is gone and the camera is no longer counted near the player, so the cheat
            // removes the camera from tracking as well as from the map.
            Assert.False(blip.Exists());
            Assert.False(SecurityCameras.AreAnyCamerasNearPlayer());
        }
    }

    [Fact]
    public void OldDlls_ShowTheErrorBuzzOnceAndRunNothingElse()
    {
        using (var h = new Harness())
        {
            // Only the file's presence matters, and its contents are empty.
            h.WriteFile("Consciousness.dll", "");
            Fighter(h, new Vector3(0, 10, 0));
            h.Start();
            h.Frames(3);
            Assert.Contains(Harness.Shown, s => s.StartsWith("Notification: [ImmersifyII] Error! Found depreacted files"));
            // Exactly one sound, the buzz, is played, and no normal processing happens: no enemies
            // are registered and no edition notice is shown.
            Assert.Equal(new[] { "DOOR_BUZZ" }, Audio.Played);
            Assert.Empty(Combat.Enemies);
            Assert.DoesNotContain(Harness.Shown, s => s.Contains("edition"));
            // Twenty more frames neither replay the buzz nor leave a sound playing.
            h.Frames(20);
            Assert.Equal(new[] { "DOOR_BUZZ" }, Audio.Played);
            Assert.Empty(GTA.Audio.PlayingSounds);
        }
    }

    /// <summary>An event whose start fails, to put a fault inside the tick.</summary>
    private class FaultyEvent : ShopRobbery
    {
        /// <summary>
        /// Passing 0 to the base constructor is all this subclass needs, since each behaviour the
        /// test relies on is overridden.
        /// </summary>
        public FaultyEvent() : base(0) { }
        /// <summary>
        /// Puts the event 50 units along -Y from the player.
        /// </summary>
        public override Vector3 GetClosestLocation(Vector3 playerPosition) => playerPosition + new Vector3(0, -50, 0);
        /// <summary>
        /// Always reports itself triggerable, so the manager starts it as soon as the event
        /// interval allows.
        /// </summary>
        public override bool CanEventBeTriggered() => true;
        /// <summary>
        /// Throws from Perform, so the exception comes up inside the script's tick.
        /// </summary>
        public override void Perform(EventContext context, Vector3 location) => throw new InvalidOperationException("event start failed");
    }

    [Fact]
    public void Crash_IsShownLoggedAndReportedOnlyInAdvancedWithoutBreakingTheTick()
    {
        // The server counts requests and here stands in for the crash-report endpoint. Its port
        // differs from the ones StartTests uses.
        using (var server = new RefusingLicenseServer(18766))
        {
            foreach (bool advanced in new[] { false, true })
            {
                // With no wait between events, the faulty event can start within the 60 frames
                // below.
                using (var h = new Harness("Auth.SERVER_URL=" + server.Url, "DynamicEvents.MINUTES_BETWEEN_ALL_EVENTS=0"))
                {
                    h.Start();
                    h.Frames(1);
                    // Set after the first frame so the chosen edition is in force when the fault
                    // happens.
                    ImmersifyII.AdvancedEdition = advanced;
                    DynamicEventManager.RegisterEvent(new FaultyEvent());
                    h.Frames(60);
                    Assert.Contains("Notification: ImmersifyII has flatlined, check ImmersifyII.log!", Harness.Shown);
                    // A crash switches debug mode on as well as logging and notifying.
                    Assert.True(DebugService.DEBUG_MODE);
                    Assert.Contains("event start failed", File.ReadAllText(Path.Combine(Harness.Dir, "ImmersifyII.log")));
                    // The report arrives asynchronously, so the loop polls for up to 100 × 50 ms =
                    // 5 s, and only in advanced mode.
                    for (int i = 0; i < 100 && advanced && server.Requests == 0; i++) System.Threading.Thread.Sleep(50);
                    Assert.Equal(advanced ? 1 : 0, server.Requests);
                    // The tick keeps running after the crash, yet 60 more frames bring no second
                    // report.
                    h.Frames(60);
                    Assert.Equal(advanced ? 1 : 0, server.Requests);
                }
            }
        }
    }

    [Fact]
    public void DevMode_ReadsTheDevFileLogsAndShowsLimits()
    {
        using (var h = new Harness("General.MOD_TOGGLE_KEY=F10"))
        {
            // The dev file only turns on on-screen logging, but its presence alone switches the
            // config into dev mode.
            h.WriteFile("ImmersifyII.dev.ini", "[General]\nLOG_ON_SCREEN=true\n");
            h.Start();
            // Making the ped capacity equal to the current count fills the world, which triggers
            // the limit notification.
            World.PedCapacity = World.PedCount;
            h.Frames(1);
            Assert.True(Config.DevMode);
            // Dev mode clears the toggle key even though the settings override sets F10.
            Assert.Equal(Keys.None, Config.General.ModToggleKey);
            Assert.Contains("[Config] Loaded dev config", File.ReadAllText(Path.Combine(Harness.Dir, "ImmersifyII.log")));
            Assert.Contains("Notification: World ped limit reached!", Harness.Shown);
            // The DRAW_RECT calls come from the on-screen log that the dev file turned on.
            Assert.Contains(Function.CallLog, c => c.Key == Hash.DRAW_RECT);
        }
    }

    [Fact]
    public void Stealth_ShowsTheHintOnceUnlessNotificationsAreOff()
    {
        using (var h = new Harness())
        {
            h.Start();
            // Stealth goes on, off, then on again. The hint must appear only once across both
            // entries.
            foreach (bool stealth in new[] { true, false, true }) { h.Player.IsInStealthMode = stealth; h.Frames(1); }
            Assert.Single(Harness.Shown, s => s == "Help: Enhanced interactions are disabled in stealth mode");
        }
        // With notifications disabled, a single stealth entry shows no hint.
        using (var h = new Harness("General.DISABLE_NOTIFICATIONS=true"))
        {
            h.Start();
            h.Player.IsInStealthMode = true;
            h.Frames(1);
            Assert.DoesNotContain("Help: Enhanced interactions are disabled in stealth mode", Harness.Shown);
        }
    }

    [Fact]
    public void CleanUp_DropsDataOfGoneEntitiesAndReleasesDeadOnes()
    {
        using (var h = new Harness())
        {
            var gone = World.CreatePed(PedHash.Tramp01, new Vector3(30, 0, 0));
            // The script's custom data is attached, then the ped is deleted before Start. Clean-up
            // must drop the entry keyed by its stale handle.
            gone.SetCustomData("IsEnemy", true);
            // Created through the script's own factory, made persistent and then killed. Clean-up
            // must release its persistence.
            var dead = ImmersifyII.CreatePed(PedHash.Tramp01, new Vector3(31, 0, 0));
            dead.IsPersistent = true;
            dead.Kill();
            gone.Delete();
            h.Start();
            h.Frames(1);
            Assert.False(EntityExtensions.entityData.ContainsKey(gone.Handle));
            Assert.False(dead.IsPersistent);
        }
    }

    /// <summary>
    /// Builds one gang file. "customcar" in VehiclesPool is later expected to become the hash of
    /// Model("customcar"). The only relationship is Hate toward the named gang.
    /// </summary>
    private static string GangJson(string name, string enemy) =>
        "{\"Name\": \"" + name + "\", \"Alias\": \"The " + name + "\", \"Hash\": 0, \"HudColor\": 9, \"blipColor\": 27, " +
        "\"VehicleColorKeyword\": \"\", \"MemberVoicePool\": [\"G_M_Y_VOICE\"], \"MembersPool\": [\"Tramp01\"], " +
        "\"VehiclesPool\": [\"Voodoo\", \"customcar\"], \"VehicleColors\": [\"MetallicBlack\"], \"Drugs\": [], " +
        "\"Relationships\": {\"" + enemy + "\": \"Hate\"}}";

    [Fact]
    public void CompanionPresent_GangsComeFromItsFiles()
    {
        // The companion's gang folder sits under the working directory, outside Harness.Dir, which
        // is why the finally block deletes the whole "scripts" tree.
        string folder = Path.Combine(Directory.GetCurrentDirectory(), "scripts", "Hoodcore", "Gangs");
        Directory.CreateDirectory(folder);
        try
        {
            using (var h = new Harness("GangAliases.Ballas=Purple"))
            {
                // An empty Hoodcore.dll is what marks the companion as present.
                h.WriteFile("Hoodcore.dll", "");
                var names = new[] { "Ballas", "Families", "Vagos", "Marabunta", "Lost", "Triad" };
                for (int i = 0; i < names.Length; i++)
                    File.WriteAllText(Path.Combine(folder, names[i] + ".json"), GangJson(names[i], names[(i + 1) % names.Length]));
                // This file lacks most fields. The name check below expects only the six full
                // gangs, so the broken file must be skipped.
                File.WriteAllText(Path.Combine(folder, "broken.json"), "{\"Name\": \"Broken\"}");
                // A static constructor normally runs once per process, so it is invoked again here
                // to make the type read the files just written.
                typeof(GangDataDynamic).TypeInitializer.Invoke(null, null);

                h.Start();
                Assert.Equal(names.OrderBy(n => n), GangData.Gangs.Select(g => g.Name).OrderBy(n => n));
                // Searching for lowercase "ballas" finds the gang, so name matching ignores case.
                var ballas = GangData.FindGangBy(GangDataDynamic.GangAttribute.Name, "ballas");
                // The alias comes from the file, and the GangAliases override is not applied when
                // the companion supplies the gangs.
                Assert.Equal("The Ballas", ballas.Alias);
                Assert.Equal((BlipColor)27, ballas.blipColor);
                Assert.Equal(new Model("customcar").Hash, (int)ballas.VehiclesPool[1]);
                Assert.Equal(Relationship.Hate, ballas.Relationships[GangData.HashByName("Families")]);
                // A gang's relationship group is the one made from the game hash of its name.
                Assert.Equal(new RelationshipGroup(Game.GenerateHash("Ballas")), GangData.HashByName("Ballas"));
            }
        }
        finally
        {
            Directory.Delete(Path.Combine(Directory.GetCurrentDirectory(), "scripts"), true);
        }
    }

    [Fact]
    public void CompanionAbsent_StaticGangsTakeTheSettingsOverrides()
    {
        // The colour list "12, x,,27" holds an invalid entry and an empty one. Both are dropped,
        // leaving 12 and 27.
        using (var h = new Harness("GangBlipColors.Ballas=27", "GangAliases.Ballas=Purple", "GangVehicleColors.Ballas=12, x,,27"))
        {
            h.Start();
            var ballas = GangData.FindGangBy(GangDataStatic.GangAttribute.Name, "Ballas");
            Assert.Equal((BlipColor)27, ballas.blipColor);
            Assert.Equal("Purple", ballas.Alias);
            Assert.Equal(new[] { (VehicleColor)12, (VehicleColor)27 }, ballas.VehicleColors.ToArray());
            // Vagos has no override and keeps blip colour 85, so overrides change only the gang
            // they name.
            Assert.Equal((BlipColor)85, GangData.FindGangBy(GangDataStatic.GangAttribute.Name, "Vagos").blipColor);
        }
    }
}
