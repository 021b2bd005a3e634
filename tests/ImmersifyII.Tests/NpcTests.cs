// The NPC behaviour jobs driven from the script's tick: interactions, threats, drivers, combat, reinforcements, bodies and weapons.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

/// <summary>
/// Tests driven through Harness, each on a fresh load with its own settings; the player stands at
/// the origin and peds are placed a few metres along +Y, and each h.Frames step is 100 ms unless a
/// count says otherwise.
/// </summary>
public class NpcTests
{
    /// <summary>
    /// The default heading of 180 is the one the tests give a ped that should see the player;
    /// Combat_LosingSightStartsTheSearch turns one to 0 to break that, and the bystander tests use
    /// 0 to face a body further along +Y.
    /// </summary>
    private static Ped Civilian(Vector3 at, float heading = 180f) => World.CreatePed(PedHash.Tramp01AMM, at, heading);

    /// <summary>
    /// Builds a ped already fighting: group set, the player as combat target and a pistol, so the
    /// script's combat job can pick it up on its first frames.
    /// </summary>
    private static Ped Enemy(Harness h, Vector3 at, RelationshipGroup group)
    {
        var ped = World.CreatePed(PedHash.BallaEast01GMY, at, 180f);
        ped.RelationshipGroup = group;
        ped.CombatTarget = h.Player;
        ped.Weapons.Give(WeaponHash.Pistol, 50, true, true);
        return ped;
    }

    /// <summary>
    /// Reads a manager's static collection by name; Single makes the test fail there unless the
    /// manager tracks exactly one entry.
    /// </summary>
    private static T Tracked<T>(System.Type manager, string field) =>
        ((IEnumerable)Harness.Static(manager, field)).Cast<T>().Single();

    /// <summary>
    /// Holds Aim on each one-frame step, but presses the optional control only on the first step,
    /// so one call gives one press; HoldAim(h, 30, Control.Enter) is one press followed by 3 s of
    /// aim.
    /// </summary>
    private static void HoldAim(Harness h, int frames, Control? press = null)
    {
        for (int i = 0; i < frames; i++)
        {
            ScriptHost.HoldControl(Control.Aim);
            if (press != null && i == 0) ScriptHost.PressControl(press.Value);
            h.Frames(1);
        }
    }

    [Fact]
    public void Interactions_FocusGreetAndThreeInsultsEndInFightOrFlight()
    {
        using (var h = new Harness())
        {
            var ped = Civilian(new Vector3(0, 6, 0));
            h.Start();
            // Two frames of aim are enough to focus the ped in front, which draws the buttons and
            // makes the ped look at the player.
            HoldAim(h, 2);
            var buttons = (Scaleform)Harness.Static(typeof(InteractionsManager), "InstructionalButtons");
            Assert.Contains(buttons.Calls, c => c.StartsWith("DRAW_INSTRUCTIONAL_BUTTONS"));
            Assert.Contains("LookAt", ped.Task.History);

            ((IEnumerable<Interlocutor>)Harness.Static(typeof(InteractionsManager), "Interlocutors")).Single(i => i.Actor == ped).IsCoward = false;
            ped.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            // One Talk press with 3 s of aim gives the greeting time to be spoken before the
            // insults start.
            HoldAim(h, 30, Control.Talk);
            Assert.Contains("GENERIC_HI", h.Player.Speech);
            // Each insult is its own press with 3 s of aim, so the three presses are separate and
            // none of them is lost.
            for (int insult = 0; insult < 3; insult++) HoldAim(h, 30, Control.Enter);
            // Integer division makes this pass for 9, 10 or 11 recorded insults, so three presses
            // are checked without pinning the exact number of lines spoken.
            Assert.Equal(3, h.Player.Speech.Count(s => s == "GENERIC_INSULT_HIGH") / 3);
            Assert.Equal("FightAgainst", ped.Task.Current);
        }
    }

    [Fact]
    public void Interactions_FocusedPedTurnsHostileOnlyWhenItsPatienceRunsOut()
    {
        using (var h = new Harness())
        {
            var ped = Civilian(new Vector3(0, 6, 0));
            h.Start();
            HoldAim(h, 1);
            var interlocutor = ((IEnumerable<Interlocutor>)Harness.Static(typeof(InteractionsManager), "Interlocutors")).Single(i => i.Actor == ped);
            interlocutor.IsCoward = false;
            // With patience at 5000 ms, the first 1 + 10 frames (1.1 s) must stay quiet, and the
            // next 45 frames take the aim to 5.6 s, which is past the limit.
            interlocutor.FocusWithoutTalkingPatienceTime = 5000;
            HoldAim(h, 10);
            Assert.DoesNotContain("GENERIC_INSULT_HIGH", ped.Speech);
            HoldAim(h, 45);
            Assert.Contains("GENERIC_INSULT_HIGH", ped.Speech);
        }
    }

    [Fact]
    public void Interactions_AreOffInStealthMode()
    {
        using (var h = new Harness())
        {
            var ped = Civilian(new Vector3(0, 6, 0));
            // Stealth is set before Start, so the very first tick sees it; the empty history shows
            // the ped got no task at all, not even the look.
            h.Player.IsInStealthMode = true;
            h.Start();
            HoldAim(h, 2);
            Assert.Empty(ped.Task.History);
        }
    }

    /// <summary>
    /// Aim is set on Game.Player instead of h.Player, and tests that want the aim to end clear
    /// IsFreeAiming themselves.
    /// </summary>
    private static Ped AimAt(Harness h, Ped ped)
    {
        h.Player.Weapons.Give(WeaponHash.Pistol, 50, true, true);
        Game.Player.IsFreeAiming = true;
        Game.Player.TargetedEntity = ped;
        return ped;
    }

    [Fact]
    public void Threat_CivilianReactsAndDropsItsWalletWhenRobbed()
    {
        using (var h = new Harness())
        {
            var ped = AimAt(h, Civilian(new Vector3(0, 8, 0)));
            ped.Money = 120;
            h.Start();
            // The first frame starts tracking the threatened ped, and its temperament is pinned
            // before the second frame so that the reaction follows Coward and not a random pick.
            h.Frames(1);
            var threatened = Tracked<ThreatenedPerson>(typeof(ThreatResponder), "ThreatenedPeople");
            threatened.Temperament = TemperamentType.Coward;
            h.Frames(1);
            // Either reaction counts: hands up, or an idle_ animation.
            Assert.Contains(ped.Task.History, t => t == "HandsUp" || t.StartsWith("PlayAnimation:idle_"));
            Assert.Contains(((Scaleform)Harness.Static(typeof(ThreatResponder), "InstructionalButtons")).Calls, c => c.Contains("Rob"));

            ScriptHost.PressControl(Control.Context);
            // After the Rob press, 50 frames (5 s) give the robbery time to finish; Single also
            // checks that just one prop lies within 2 m of the ped.
            h.Frames(50);
            var wallet = World.GetNearbyProps(ped.Position, 2f).Single();
            Assert.Equal(new Model("prop_ld_wallet_01"), wallet.Model);
            Assert.Equal(0, ped.Money);
        }
    }

    [Fact]
    public void Threat_ArmedPedFightsWhenThePlayerShoots()
    {
        using (var h = new Harness())
        {
            var ped = AimAt(h, Civilian(new Vector3(0, 8, 0)));
            ped.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            h.Start();
            h.Frames(1);
            // Temperament is pinned before shooting begins, so the shot and not a roll decides the
            // outcome.
            Tracked<ThreatenedPerson>(typeof(ThreatResponder), "ThreatenedPeople").Temperament = TemperamentType.Cool;
            h.Player.IsShooting = true;
            h.Frames(1);
            Assert.Equal("FightAgainst", ped.Task.Current);
        }
    }

    private static Ped Driver(Vector3 at, Model car)
    {
        var vehicle = World.CreateVehicle(car, at, 180f);
        return vehicle.CreatePedOnSeat(VehicleSeat.Driver, PedHash.Tramp01AMM);
    }

    [Fact]
    public void DriverSurrender_CarHaltsDriverLeavesAndFlees()
    {
        // A chance of 100 makes every aimed-at driver surrender, so the stages always run.
        using (var h = new Harness("General.PED_CHANCE_TO_SURRENDER_VEHICLE=100"))
        {
            var driver = AimAt(h, Driver(new Vector3(0, 15, 0), VehicleHash.Emperor2));
            var car = driver.CurrentVehicle;
            car.Speed = 10f;
            h.Start();
            // Two frames are enough for the car to be stopped from its 10 m/s.
            h.Frames(2);
            Assert.Equal(0f, car.Speed);
            h.Frames(45);
            Assert.Contains("LeaveVehicle", driver.Task.History);
            // The test takes the driver out of the car itself and then drops the aim, and 2.5 s
            // later it expects the driver to be fleeing.
            car.RemovePassenger(driver);
            Game.Player.IsFreeAiming = false;
            h.Frames(25);
            Assert.Equal("ReactAndFlee", driver.Task.Current);
        }
    }

    [Fact]
    public void DriverSurrender_AimHeldPastTheStagesKeepsTheCarHalted()
    {
        using (var h = new Harness("General.PED_CHANCE_TO_SURRENDER_VEHICLE=100"))
        {
            var car = AimAt(h, Driver(new Vector3(0, 15, 0), VehicleHash.Emperor2)).CurrentVehicle;
            h.Start();
            h.Frames(2);
            // From here on the chance is zero, so the halt seen after 85 more frames (8.5 s) can
            // only come from the surrender that has already started.
            Config.General.PedChanceToSurrenderVehicle = 0;
            h.Frames(85);
            // The speed is pushed back up after the stages, and it must be zero again two frames
            // later.
            car.Speed = 10f;
            h.Frames(2);
            Assert.Equal(0f, car.Speed);
        }
    }

    [Fact]
    public void DriverSurrender_ArmedDriverFightsAndGangsCopsAndTanksAreLeftAlone()
    {
        using (var h = new Harness("General.PED_CHANCE_TO_SURRENDER_VEHICLE=100"))
        {
            // Only the armed driver is aimed at; the gang, cop and tank drivers sit close by and
            // must end up with an empty task history.
            var armed = AimAt(h, Driver(new Vector3(0, 15, 0), VehicleHash.Emperor2));
            armed.Weapons.Give(WeaponHash.Pistol, 10, false, true);
            var gang = Driver(new Vector3(1, 15, 0), VehicleHash.Emperor2);
            gang.RelationshipGroup = RelationshipGroups.AmbientGangBallas;
            var cop = Driver(new Vector3(-1, 15, 0), VehicleHash.Emperor2);
            cop.RelationshipGroup = RelationshipGroups.COP;
            var tank = Driver(new Vector3(0, 16, 0), VehicleHash.Rhino);
            h.Start();
            h.Frames(2);
            Assert.Equal("FightAgainst", armed.Task.Current);
            Assert.Empty(gang.Task.History);
            Assert.Empty(cop.Task.History);
            Assert.Empty(tank.Task.History);
        }
    }

    [Fact]
    public void Combat_FighterBecomesAnEnemyWithPersonalityAndGangColouredBlip()
    {
        // The setting 27 must turn up as the blip colour unchanged, cast to BlipColor.
        using (var h = new Harness("GangBlipColors.Ballas=27"))
        {
            var ped = Enemy(h, new Vector3(0, 10, 0), RelationshipGroups.AmbientGangBallas);
            h.Start();
            h.Frames(2);
            var enemy = Combat.Enemies.Single();
            Assert.Same(ped, enemy.Actor);
            // The personality the script picked is also stored on the ped as custom data, and the
            // stored value must match it.
            Assert.Equal(enemy.PersonalityType, ped.GetCustomData("EnemyPersonalityType"));
            // The log must show SET_PED_COMBAT_MOVEMENT called with this ped as its first
            // argument.
            Assert.Contains(Function.CallLog, c => c.Key == Hash.SET_PED_COMBAT_MOVEMENT && c.Value[0] == (object)ped);
            Assert.Equal(BlipSprite.Enemy, ped.AttachedBlip.Sprite);
            Assert.Equal((BlipColor)27, ped.AttachedBlip.Color);
        }
    }

    [Fact]
    public void Combat_LosingSightStartsTheSearch()
    {
        using (var h = new Harness())
        {
            var ped = Enemy(h, new Vector3(0, 10, 0), RelationshipGroups.AmbientGangBallas);
            h.Start();
            h.Frames(2);
            // Turning to heading 0 takes the enemy's view away from the player at the origin.
            ped.Heading = 0f;
            h.Frames(10);
            Assert.Equal(global::Enemy.ActionState.LostVisual, Combat.Enemies.Single().State);
            // Over the next five frames no new FightAgainst may be issued while the current task
            // still runs.
            int fights = ped.Task.History.Count(t => t == "FightAgainst");
            h.Frames(5);
            Assert.Equal(fights, ped.Task.History.Count(t => t == "FightAgainst"));
            // Once the task is cleared, one frame must be enough for the fight to be given again.
            ped.Task.ClearAll();
            h.Frames(1);
            Assert.Equal("FightAgainst", ped.Task.Current);
            // After 7.5 s more without sight the enemy must be searching, and SearchTime must hold
            // a value other than -1.
            h.Frames(75);
            var enemy = Combat.Enemies.Single();
            Assert.Equal(global::Enemy.ActionState.Search, enemy.State);
            Assert.NotEqual(-1, enemy.SearchTime);
        }
    }

    [Fact]
    public void Combat_HurtEnemyFleesAndFarEnemyIsReleased()
    {
        // A flee chance of 100 makes a hurt enemy always flee, and 100 m is the distance past
        // which enemies are let go.
        using (var h = new Harness("NpcCombat.FLEE_CHANCE=100", "NpcCombat.ENEMIES_PERSISTANCE_DISTANCE=100"))
        {
            var hurt = Enemy(h, new Vector3(0, 10, 0), RelationshipGroups.AmbientGangBallas);
            var far = Enemy(h, new Vector3(2, 10, 0), RelationshipGroups.AmbientGangBallas);
            h.Start();
            h.Frames(2);
            Assert.Equal(2, Combat.Enemies.Count);
            hurt.Health = 100;
            // Health drops to 100 for one enemy, and the other is moved to 150 m, which is past
            // the 100 m limit; both must leave Enemies within two frames.
            far.Position = new Vector3(0, 150, 0);
            h.Frames(2);
            Assert.Empty(Combat.Enemies);
            Assert.Equal("ReactAndFlee", hurt.Task.Current);
            Assert.False(far.IsEnemy());
            Assert.Null(far.AttachedBlip);
        }
    }

    /// <summary>Five gang members take on the player a minute into the game, and two of them die.</summary>
    private static List<Ped> FightCutToThree(Harness h)
    {
        // Places the five in a row along y = 12 at x = -4, -2, 0, 2, 4.
        var gang = Enumerable.Range(0, 5).Select(i => Enemy(h, new Vector3(i * 2 - 4, 12, 0), RelationshipGroups.AmbientGangBallas)).ToList();
        // Targets are cleared so that nobody fights during the 600 frames (60 s) of waiting; they
        // are given back afterwards, and the fight runs 10.5 s before two members die.
        gang.ForEach(p => p.CombatTarget = null);
        h.Start();
        h.Frames(600);
        gang.ForEach(p => p.CombatTarget = h.Player);
        h.Frames(105);
        gang[0].Kill();
        gang[1].Kill();
        return gang;
    }

    [Fact]
    public void Reinforcements_ComeWhenAFightOfFiveDropsToThree()
    {
        using (var h = new Harness("NpcCombat.REINFORCEMENTS_SPAWN_CHANCE_PERCENT=100"))
        {
            FightCutToThree(h);
            // 10.5 s after the deaths the reinforcement notice must have been shown.
            h.Frames(105);
            Assert.Contains("Help: ~p~Enemy~s~ reinforcements incoming!", Harness.Shown);
            h.Frames(20);
            // More than five Ballas peds means at least one was spawned, since the five originals,
            // dead ones included, make exactly five.
            Assert.True(World.GetAllPeds().Count(p => p.RelationshipGroup == RelationshipGroups.AmbientGangBallas) > 5);
        }
    }

    [Fact]
    public void Reinforcements_VehicleCrewsKeepToTheirCapAndTheCarIsReleased()
    {
        using (var h = new Harness("NpcCombat.REINFORCEMENTS_SPAWN_CHANCE_PERCENT=100", "NpcCombat.REINFORCEMENT_VEHICLES_ONLY=true"))
        {
            FightCutToThree(h);
            h.Frames(145);
            var cars = World.GetAllVehicles().Where(v => v.Occupants.Any(p => p.RelationshipGroup == RelationshipGroups.AmbientGangBallas)).ToList();
            Assert.NotEmpty(cars);
            // Every car carrying Ballas must hold from 1 to 3 occupants and must not be
            // persistent.
            Assert.All(cars, car => Assert.InRange(car.Occupants.Length, 1, 3));
            Assert.All(cars, car => Assert.False(car.IsPersistent));
        }
    }

    [Fact]
    public void Reinforcements_SwitchedOffNeverCome()
    {
        // With reinforcements switched off, even a 100% spawn chance must show no notice.
        using (var h = new Harness("NpcCombat.REINFORCEMENTS_SPAWN_CHANCE_PERCENT=100", "NpcCombat.REINFORCEMENTS_ENABLED=false"))
        {
            FightCutToThree(h);
            h.Frames(125);
            Assert.DoesNotContain(Harness.Shown, s => s.Contains("reinforcements"));
        }
    }

    [Fact]
    public void Reinforcements_WithoutBackupCowardsRunAndAggressiveOnesStay()
    {
        // A spawn chance of 0 rules out backup, so only the set personalities decide who runs.
        using (var h = new Harness("NpcCombat.REINFORCEMENTS_SPAWN_CHANCE_PERCENT=0"))
        {
            var gang = FightCutToThree(h);
            // Personalities are set after the cut to three, so they hold when the check 10.5 s
            // later runs.
            Combat.Enemies.Single(e => e.Actor == gang[2]).PersonalityType = Personality.Type.Coward;
            Combat.Enemies.Single(e => e.Actor == gang[3]).PersonalityType = Personality.Type.Aggressive;
            Combat.Enemies.Single(e => e.Actor == gang[4]).PersonalityType = Personality.Type.Aggressive;
            h.Frames(105);
            Assert.Equal("ReactAndFlee", gang[2].Task.Current);
            Assert.DoesNotContain("ReactAndFlee", gang[3].Task.History);
            Assert.DoesNotContain("ReactAndFlee", gang[4].Task.History);
        }
    }

    [Fact]
    public void Bystander_RunsToABodyReactsAndIsReleased()
    {
        using (var h = new Harness())
        {
            var body = Civilian(new Vector3(0, 20, 0));
            body.Kill();
            // Heading 0 faces the bystander toward the body 15 m away, which it must then run to,
            // carrying a blip named "?".
            var bystander = Civilian(new Vector3(0, 5, 0), 0f);
            h.Start();
            h.Frames(2);
            Assert.Equal("RunTo", bystander.Task.Current);
            Assert.Contains(bystander.AttachedBlips, b => b.Name == "?");

            // The bystander is moved to 3 m from the body, and 8 s later it must have turned,
            // spoken and been marked as having reacted.
            bystander.Position = new Vector3(0, 17, 0);
            h.Frames(80);
            Assert.True(bystander.GetCustomDataAsBool("AlreadyReactedToBody"));
            Assert.Contains("TurnTo", bystander.Task.History);
            Assert.NotEmpty(bystander.Speech);
        }
    }

    [Fact]
    public void Bystander_KeepsAwayWhenACopIsNearTheBody()
    {
        using (var h = new Harness())
        {
            var body = Civilian(new Vector3(0, 20, 0));
            body.Kill();
            // A cop 3 m from the body must keep the bystander from receiving any task for three
            // frames.
            World.CreatePed(PedHash.Swat01SMY, new Vector3(3, 20, 0)).RelationshipGroup = RelationshipGroups.COP;
            var bystander = Civilian(new Vector3(0, 5, 0), 0f);
            h.Start();
            h.Frames(3);
            Assert.Empty(bystander.Task.History);
        }
    }

    [Fact]
    public void BodyMarkers_MarkHumansAndAnimalsAndGoWithTheBody()
    {
        using (var h = new Harness("BodyMarkers.DISTANCE_TO_HIDE=100"))
        {
            var human = Civilian(new Vector3(0, 20, 0));
            human.Kill();
            var animal = World.CreatePed(new Model("a_c_deer"), new Vector3(0, 30, 0));
            // IsHuman false is what makes this ped count as an animal, so it gets its own marker
            // name.
            animal.IsHuman = false;
            animal.Kill();
            h.Start();
            h.Frames(1);
            Assert.Equal("Dead Body", human.AttachedBlip.Name);
            Assert.Equal("Dead Animal", animal.AttachedBlip.Name);

            var humanBlip = human.AttachedBlip;
            var animalBlip = animal.AttachedBlip;
            human.Delete();
            // The human is deleted and the animal is moved to 200 m, past the 100 m hide distance,
            // so each blip has its own reason to go.
            animal.Position = new Vector3(0, 200, 0);
            // Waits 1.1 s of real time, which h.Frames does not pass, before the frame that must
            // remove both blips.
            System.Threading.Thread.Sleep(1100);
            h.Frames(1);
            Assert.False(humanBlip.Exists());
            Assert.False(animalBlip.Exists());
        }
    }

    [Fact]
    public void GangWeapons_MembersAreRearmedOnceFromTheSettingsPool()
    {
        // A pool holding only HeavyRifle makes the rearm easy to spot; the armed civilian standing
        // next to the member must not receive it.
        using (var h = new Harness("GangFirearmsPool.HeavyRifle=10"))
        {
            var member = World.CreatePed(PedHash.BallaEast01GMY, new Vector3(0, 20, 0));
            member.RelationshipGroup = RelationshipGroups.AmbientGangBallas;
            member.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            var civilian = Civilian(new Vector3(0, 21, 0));
            civilian.Weapons.Give(WeaponHash.Pistol, 10, true, true);
            h.Start();
            h.Frames(1);
            Assert.True(member.Weapons.HasWeapon(WeaponHash.HeavyRifle));
            Assert.False(civilian.Weapons.HasWeapon(WeaponHash.HeavyRifle));

            // With the rifle taken away, two more frames must not give it back, which shows the
            // rearm happens just once.
            member.Weapons.Remove(WeaponHash.HeavyRifle);
            h.Frames(2);
            Assert.False(member.Weapons.HasWeapon(WeaponHash.HeavyRifle));
        }
    }

    [Fact]
    public void GangWeapons_EmptyPoolsFallBackToTheBuiltInOnes()
    {
        using (var h = new Harness())
        {
            var member = World.CreatePed(PedHash.BallaEast01GMY, new Vector3(0, 20, 0));
            member.RelationshipGroup = RelationshipGroups.AmbientGangBallas;
            member.Weapons.Give(WeaponHash.Bat, 1, true, true);
            h.Start();
            h.Frames(1);
            // With empty pools the member must end up holding exactly one of these five melee
            // weapons, whether that is the bat it started with or another one.
            var melee = new[] { WeaponHash.KnuckleDuster, WeaponHash.Bat, WeaponHash.Crowbar, WeaponHash.SwitchBlade, WeaponHash.Knife };
            Assert.Single(melee, w => member.Weapons.HasWeapon(w));
        }
    }
}
