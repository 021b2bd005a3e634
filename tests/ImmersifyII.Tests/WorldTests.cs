// The world systems driven from the script's tick: cameras, traffic accidents, traffic speeds, DLC traffic and scenario groups.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

/// <summary>
/// Drives cameras, traffic accidents, traffic speeds, DLC traffic swaps and scenarios by placing
/// entities, then ticking frames and reading Function.CallLog, task histories and the player's
/// wanted level.
/// </summary>
public class WorldTests
{
    /// <summary>A camera 10 m north of the player, looking south at it, sees the player fire a shot.</summary>
    private static Prop ShootingInView(Harness h)
    {
        var camera = World.CreateProp(new Model(unchecked((int)0x4DE126A4)), new Vector3(0, 10, 3), new Vector3(0, 0, -10f), false, false);
        h.Start();
        // One frame lets the script start tracking the camera, which the blip assert confirms.
        h.Frames(1);
        Assert.NotNull(camera.AttachedBlip);
        h.Player.Weapons.Give(WeaponHash.Pistol, 50, true, true);
        // Shooting is held for two frames and then stopped, so only the start of the crime is
        // seen.
        h.Player.IsShooting = true;
        h.Frames(2);
        h.Player.IsShooting = false;
        Assert.Contains("Help: Security camera detected you shooting!", Harness.Shown);
        return camera;
    }

    [Fact]
    public void Cameras_ReportACrimeInViewAfterTheDelay()
    {
        using (var h = new Harness())
        {
            ShootingInView(h);
            // At detection the game's own crime response is suppressed, and no wanted level is
            // given yet.
            Assert.Contains(Function.CallLog, c => c.Key == Hash.SUPPRESS_CRIME_THIS_FRAME);
            Assert.Equal(0, Game.Player.WantedLevel);
            // After 35 more frames the delayed report goes out. Value[1] is the crime-kind
            // argument, FirearmDischarge, and the player then has one star.
            h.Frames(35);
            Assert.Contains(Function.CallLog, c => c.Key == Hash.REPORT_CRIME && (int)c.Value[1] == (int)CrimeKind.FirearmDischarge);
            Assert.Equal(1, Game.Player.WantedLevel);
        }
    }

    [Fact]
    public void Cameras_FiringAtAnUnarmedPersonIsAnAssaultNotAGunpointThreat()
    {
        using (var h = new Harness())
        {
            var camera = World.CreateProp(new Model(unchecked((int)0x4DE126A4)), new Vector3(0, 10, 3), new Vector3(0, 0, -10f), false, false);
            // The victim stands 4 units north, between the player and the camera.
            var victim = World.CreatePed(PedHash.Tramp01AMM, new Vector3(0, 4, 0));
            h.Start();
            h.Frames(1);
            h.Player.Weapons.Give(WeaponHash.Pistol, 50, true, true);
            // Free-aiming at an unarmed ped while shooting turns the detected crime into an
            // assault.
            Game.Player.IsFreeAiming = true;
            Game.Player.TargetedEntity = victim;
            h.Player.IsShooting = true;
            h.Frames(2);
            Assert.Contains("Help: Security camera detected you commiting an assault with a deadly weapon!", Harness.Shown);
        }
    }

    [Fact]
    public void Cameras_ReportAKillOfABodyInViewOnce()
    {
        using (var h = new Harness())
        {
            World.CreateProp(new Model(unchecked((int)0x4DE126A4)), new Vector3(0, 10, 3), new Vector3(0, 0, -10f), false, false);
            var victim = World.CreatePed(PedHash.Tramp01AMM, new Vector3(0, 2, 0));
            // The player is moved to (30, 10, 0), so only the victim at (0, 2, 0) is in the
            // camera's view.
            h.Player.Position = new Vector3(30, 10, 0);
            h.Start();
            h.Frames(1);
            // Setting Killer before Kill attributes the death to the player.
            victim.Killer = h.Player;
            victim.Kill();
            h.Frames(15);
            // Over 15 frames the homicide help must appear exactly once.
            Assert.Single(Harness.Shown, s => s == "Help: Security camera detected a homicide!");
            h.Frames(30);
            // After 30 more frames the test expects exactly 50 KillPed reports. Any change in how
            // often the report repeats changes this count.
            Assert.Equal(50, Function.CallLog.Count(c => c.Key == Hash.REPORT_CRIME && (int)c.Value[1] == (int)CrimeKind.KillPed));
        }
    }

    [Fact]
    public void Cameras_ShotDuringTheDelayIsDestroyedAndReportsNothing()
    {
        using (var h = new Harness())
        {
            var camera = ShootingInView(h);
            var blip = camera.AttachedBlip;
            // The camera is damaged by the player during the delay. It is destroyed, its blip
            // goes, and no crime is reported.
            camera.LastDamagedBy = h.Player;
            h.Frames(35);
            Assert.False(blip.Exists());
            Assert.False(SecurityCameras.AreAnyCamerasNearPlayer());
            Assert.Equal(0, Game.Player.WantedLevel);
            Assert.DoesNotContain(Function.CallLog, c => c.Key == Hash.REPORT_CRIME);
        }
    }

    /// <summary>The player drives into another car, whose driver rolls the given chance to report it.</summary>
    private static Ped Collision(Harness h, int chance)
    {
        // The player's Granger sits at the origin, and the other car with its driver is 5 units
        // north.
        var playerCar = World.CreateVehicle(VehicleHash.Granger, Vector3.Zero);
        h.Player.SetIntoVehicle(playerCar, VehicleSeat.Driver);
        var otherCar = World.CreateVehicle(VehicleHash.Emperor2, new Vector3(0, 5, 0));
        var driver = otherCar.CreatePedOnSeat(VehicleSeat.Driver, PedHash.Tramp01AMM);
        // Adding a car to the Touching list is how the harness signals that the two cars collide.
        playerCar.Touching.Add(otherCar);
        h.Start();
        // The private TrafficAccidentsMgr field and its pedChances dictionary are read by
        // reflection to fix the driver's roll. If either field is renamed, GetField returns null
        // and the test fails with a null reference.
        var accidents = typeof(ImmersifyII).GetField("TrafficAccidentsMgr", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Script);
        ((Dictionary<Ped, int>)accidents.GetType().GetField("pedChances", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(accidents))[driver] = chance;
        return driver;
    }

    /// <summary>A collision the driver reports: it gets out and goes to inspect the damage.</summary>
    private static Ped Crash(Harness h, int chance)
    {
        // Twenty-five frames let the driver decide to report and leave the car.
        var driver = Collision(h, chance);
        h.Frames(25);
        Assert.Contains("Help: A driver is about to report an accident!", Harness.Shown);
        Assert.Contains("LeaveVehicle", driver.Task.History);
        // Both peds leave their cars and the contact is cleared, so no new collision is seen. The
        // driver is then put at its task destination to skip the walk.
        driver.CurrentVehicle.RemovePassenger(driver);
        h.Player.CurrentVehicle.Touching.Clear();
        h.Player.CurrentVehicle.RemovePassenger(h.Player);
        h.Frames(20);
        driver.Position = driver.Task.Destination;
        return driver;
    }

    [Fact]
    public void TrafficAccident_DriverNegotiatesAndThePlayerPays()
    {
        using (var h = new Harness("General.TRAFFIC_ACCIDENT_REPORT_CHANCE=100"))
        {
            Game.Player.Money = 5000;
            var driver = Crash(h, 10);
            // Seventy frames bring the driver to the pay-or-police line.
            h.Frames(70);
            Assert.Contains("Subtitle: My ride! You're either paying or I'm calling the cops!", Harness.Shown);
            // The player stands 2 units from the driver, close enough for the pay prompt.
            h.Player.Position = driver.Position + new Vector3(2, 0, 0);
            h.Frames(15);
            Assert.Contains(Harness.Shown, s => s.StartsWith("Help: Press ~INPUT_CONTEXT~ to pay $"));
            ScriptHost.PressControl(Control.Context);
            h.Frames(15);
            Assert.True(Game.Player.Money < 5000);
            // The driver gains exactly what the player loses, so the money is transferred rather
            // than removed.
            Assert.Equal(5000 - Game.Player.Money, driver.Money);
            Assert.Contains("Subtitle: That should cover things", Harness.Shown);
            Assert.Equal(0, Game.Player.WantedLevel);
            int paid = Game.Player.Money;
            // Pressing again after paying takes no more money. The driver then gets back into its
            // car, which is still driveable.
            ScriptHost.PressControl(Control.Context);
            h.Frames(40);
            Assert.Equal(paid, Game.Player.Money);
            Assert.Contains("EnterVehicle", driver.Task.History);
            Assert.True(World.GetAllVehicles(VehicleHash.Emperor2).Single().IsDriveable);
        }
    }

    [Fact]
    public void TrafficAccident_WalkingAwayMakesTheDriverCallThePolice()
    {
        using (var h = new Harness("General.TRAFFIC_ACCIDENT_REPORT_CHANCE=100"))
        {
            var driver = Crash(h, 10);
            h.Frames(70);
            // The player walks 30 units south, and after 100 frames the driver calls the police by
            // phone, giving one star.
            h.Player.Position = new Vector3(0, -30, 0);
            h.Frames(100);
            Assert.Contains("Subtitle: That's it! You've asked for it", Harness.Shown);
            Assert.Contains("UseMobilePhone", driver.Task.History);
            Assert.Equal(1, Game.Player.WantedLevel);
            // Once the police are called, the pay prompt no longer takes money.
            Game.Player.Money = 5000;
            h.Player.Position = driver.Position + new Vector3(2, 0, 0);
            ScriptHost.PressControl(Control.Context);
            h.Frames(2);
            Assert.Equal(5000, Game.Player.Money);
        }
    }

    [Fact]
    public void TrafficAccident_WithNoRecordedSideTheDriverInspectsWhereItStands()
    {
        using (var h = new Harness("General.TRAFFIC_ACCIDENT_REPORT_CHANCE=100"))
        {
            var driver = Collision(h, 10);
            h.Frames(25);
            driver.CurrentVehicle.RemovePassenger(driver);
            h.Player.CurrentVehicle.Touching.Clear();
            h.Player.CurrentVehicle.RemovePassenger(h.Player);
            var accidents = typeof(ImmersifyII).GetField("TrafficAccidentsMgr", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Script);
            ((Dictionary<Ped, string>)accidents.GetType().GetField("collisionPoints", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(accidents)).Clear();
            h.Frames(120);
            Assert.DoesNotContain("RunTo", driver.Task.History);
            Assert.Contains("Subtitle: My ride! You're either paying or I'm calling the cops!", Harness.Shown);
        }
    }

    [Fact]
    public void TrafficAccident_DriverAboveTheReportChanceDrivesOn()
    {
        using (var h = new Harness("General.TRAFFIC_ACCIDENT_REPORT_CHANCE=30"))
        {
            // A roll of 31 against a setting of 30 does not report, while the other tests' roll of
            // 10 against 100 does. Here no task is given at all.
            var driver = Collision(h, 31);
            h.Frames(15);
            Assert.Empty(driver.Task.History);
        }
    }

    private static Ped DriverOn(string street, Vector3 at)
    {
        // Gives the position a street name before placing a car with its driver there.
        ScriptHost.SetStreetName(at, street);
        return World.CreateVehicle(VehicleHash.Emperor2, at).CreatePedOnSeat(VehicleSeat.Driver, PedHash.Tramp01AMM);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void TrafficSpeeds_DriversCruiseAtTheirStreetsLimitInAdvancedOnly(bool advanced, bool faster)
    {
        using (var h = new Harness("General.FASTER_TRAFFIC_SPEEDS=" + faster))
        {
            var driver = DriverOn("Grove St", new Vector3(0, 40, 0));
            h.Start();
            h.Frames(1);
            // The edition is switched after the first frame, and the speed change must follow on
            // the next ticks.
            ImmersifyII.AdvancedEdition = advanced;
            h.Frames(2);
            if (advanced && faster)
            {
                Assert.Equal("StartVehicleMission", driver.Task.Current);
                // Grove St is expected to allow 25 mph, and 0.44704 converts mph to m/s. The
                // cruise speed must lie between 0.7 × 25 × 0.44704 ≈ 7.82 and 25 × 0.44704 ≈ 11.18
                // m/s.
                Assert.InRange(driver.Task.CruiseSpeed, 25 * 0.7f * 0.44704f, 25 * 0.44704f);
            }
            else Assert.DoesNotContain("StartVehicleMission", driver.Task.History);
        }
    }

    /// <summary>A sports car with a driver, unseen by the player, and a cached DLC sports car whose value fits the band.</summary>
    private static Vehicle DrivenSportsCar(out Ped driver)
    {
        // Both models are marked as Sports. Comet4 gets a value of 100000, so it is the cached
        // candidate for the swap.
        ScriptHost.SetVehicleClass(VehicleHash.Comet4, VehicleClass.Sports);
        ScriptHost.SetVehicleClass(VehicleHash.Emperor2, VehicleClass.Sports);
        ScriptHost.SetModelValue(VehicleHash.Comet4, 100000);
        var car = World.CreateVehicle(VehicleHash.Emperor2, new Vector3(0, -50, 0), 90f);
        driver = car.CreatePedOnSeat(VehicleSeat.Driver, PedHash.Tramp01AMM);
        return car;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DlcTraffic_UnseenCarIsSwappedForACachedModelOfItsClass(bool enabled)
    {
        using (var h = new Harness("General.DLC_VEHICLES_IN_TRAFFIC=" + enabled))
        {
            var old = DrivenSportsCar(out var oldDriver);
            // The lock status must carry over to the new car.
            old.LockStatus = VehicleLockStatus.Locked;
            h.Start();
            h.Frames(1);
            ImmersifyII.AdvancedEdition = true;
            h.Frames(2);
            // SingleOrDefault also checks that no more than one Comet4 was spawned.
            var swapped = World.GetAllVehicles().SingleOrDefault(v => v.Model == VehicleHash.Comet4);
            Assert.Equal(!enabled, old.Exists());
            if (!enabled) { Assert.Null(swapped); return; }
            Assert.Equal(new Vector3(0, -50, 0), swapped.Position);
            Assert.Equal(90f, swapped.Heading);
            Assert.Equal(VehicleLockStatus.Locked, swapped.LockStatus);
            Assert.True(swapped.GetCustomDataAsBool("DlcReplaced"));
            // The same driver ped moves into the new car, and no second ped of its model is
            // created.
            Assert.Same(oldDriver, swapped.Driver);
            Assert.Single(World.GetAllPeds(), p => p.Model == oldDriver.Model);
        }
    }

    [Fact]
    public void DlcTraffic_FailedSpawnKeepsTheOldCarWithItsPeopleSeated()
    {
        using (var h = new Harness())
        {
            var old = DrivenSportsCar(out _);
            var passenger = old.CreatePedOnSeat(VehicleSeat.Passenger, PedHash.Tramp01AMM);
            h.Start();
            h.Frames(1);
            // Making the vehicle capacity equal to the current count makes the new car's spawn
            // fail.
            World.VehicleCapacity = World.VehicleCount;
            ImmersifyII.AdvancedEdition = true;
            h.Frames(2);
            Assert.True(old.Exists());
            // After the failed swap the passenger is still seated in the old car, visible and not
            // frozen.
            Assert.Same(old, passenger.CurrentVehicle);
            Assert.True(passenger.IsVisible);
            Assert.False(passenger.IsPositionFrozen);
        }
    }

    [Fact]
    public void Scenarios_BeggarsSpawnAtTheirSpotAndEndWhenThePlayerLeaves()
    {
        using (var h = new Harness())
        {
            h.Start();
            // Placing the player near the beggar spot starts that scenario on the next frame.
            h.Player.Position = new Vector3(2.713379f, -1352.049f, 29.32578f);
            h.Frames(1);
            var tramps = World.GetNearbyPeds(new Vector3(17.37609f, -1347.849f, 29.29143f), 4f);
            Assert.Equal(2, tramps.Length);
            // Of the two tramps within 4 units of the spot, at least one carries a blip named "?".
            Assert.Contains(tramps, t => t.AttachedBlips.Any(b => b.Name == "?"));

            // Once the player moves far away, two frames release the tramps' persistence and clear
            // the current scenario.
            h.Player.Position = new Vector3(200, -1347, 29);
            h.Frames(2);
            Assert.DoesNotContain(tramps, t => t.IsPersistent);
            Assert.Null(Harness.Static(typeof(ScenarioGroupsManager), "CurrentScenario"));
        }
    }

    [Fact]
    public void Scenarios_GraffityPicksAGangMemberNearItsSpot()
    {
        using (var h = new Harness())
        {
            // Only a ped in the Ballas ambient group near the spot can be chosen as the artist.
            var artist = World.CreatePed(PedHash.BallaEast01GMY, new Vector3(-10, -1390, 29));
            artist.RelationshipGroup = RelationshipGroups.AmbientGangBallas;
            h.Start();
            h.Player.Position = new Vector3(49.7f, -1367.4f, 29.4f);
            h.Frames(1);
            // The chosen ped is moved to the fixed graffiti spot, made persistent and set to play
            // the spray animation.
            Assert.Equal(new Vector3(-19.84057f, -1397.343f, 29.36553f), artist.Position);
            Assert.True(artist.IsPersistent);
            Assert.Contains("PlayAnimation:spray_can_var_01_male", artist.Task.History);

            h.Player.Position = new Vector3(300, -1367.4f, 29.4f);
            h.Frames(2);
            // The artist is killed and returned to its start point. The long frame waits and the
            // beggar visit then separate the first graffiti run from the next.
            artist.Kill();
            artist.Position = new Vector3(-10, -1390, 29);
            h.Frames(610);
            h.Player.Position = new Vector3(2.713379f, -1352.049f, 29.32578f);
            h.Frames(1);
            h.Player.Position = new Vector3(300, -1367.4f, 29.4f);
            h.Frames(610);
            // A new Ballas ped near the player takes the role. The dead artist stays where it was
            // put, and the new ped is moved to the spot and made persistent.
            var next = World.CreatePed(PedHash.BallaEast01GMY, new Vector3(52, -1367, 29.4f));
            next.RelationshipGroup = RelationshipGroups.AmbientGangBallas;
            h.Player.Position = new Vector3(49.7f, -1367.4f, 29.4f);
            h.Frames(3);
            Assert.Equal(new Vector3(-10, -1390, 29), artist.Position);
            Assert.Equal(new Vector3(-19.84057f, -1397.343f, 29.36553f), next.Position);
            Assert.True(next.IsPersistent);
        }
    }
}
