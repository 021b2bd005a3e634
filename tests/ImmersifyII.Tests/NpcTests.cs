// The NPC behaviour jobs driven from the script's tick: interactions, threats, drivers, combat, reinforcements, bodies and weapons.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using Xunit;

public class NpcTests
{
    private static Ped Civilian(Vector3 at, float heading = 180f) => World.CreatePed(PedHash.Tramp01AMM, at, heading);

    private static Ped Enemy(Harness h, Vector3 at, RelationshipGroup group)
    {
        var ped = World.CreatePed(PedHash.BallaEast01GMY, at, 180f);
        ped.RelationshipGroup = group;
        ped.CombatTarget = h.Player;
        ped.Weapons.Give(WeaponHash.Pistol, 50, true, true);
        return ped;
    }

    private static T Tracked<T>(System.Type manager, string field) =>
        ((IEnumerable)Harness.Static(manager, field)).Cast<T>().Single();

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
            HoldAim(h, 2);
            var buttons = (Scaleform)Harness.Static(typeof(InteractionsManager), "InstructionalButtons");
            Assert.Contains(buttons.Calls, c => c.StartsWith("DRAW_INSTRUCTIONAL_BUTTONS"));
            Assert.Contains("LookAt", ped.Task.History);

            HoldAim(h, 30, Control.Talk);
            Assert.Contains("GENERIC_HI", h.Player.Speech);
            for (int insult = 0; insult < 3; insult++) HoldAim(h, 30, Control.Enter);
            Assert.Equal(3, h.Player.Speech.Count(s => s == "GENERIC_INSULT_HIGH") / 3);
            Assert.True(ped.Task.History.Contains("FightAgainst") || ped.Task.History.Contains("FleeFrom"));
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
            h.Player.IsInStealthMode = true;
            h.Start();
            HoldAim(h, 2);
            Assert.Empty(ped.Task.History);
        }
    }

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
            h.Frames(1);
            var threatened = Tracked<ThreatenedPerson>(typeof(ThreatResponder), "ThreatenedPeople");
            threatened.Temperament = TemperamentType.Coward;
            h.Frames(1);
            Assert.Contains(ped.Task.History, t => t == "HandsUp" || t.StartsWith("PlayAnimation:idle_"));
            Assert.Contains(((Scaleform)Harness.Static(typeof(ThreatResponder), "InstructionalButtons")).Calls, c => c.Contains("Rob"));

            ScriptHost.PressControl(Control.Context);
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
        using (var h = new Harness("General.PED_CHANCE_TO_SURRENDER_VEHICLE=100"))
        {
            var driver = AimAt(h, Driver(new Vector3(0, 15, 0), VehicleHash.Emperor2));
            var car = driver.CurrentVehicle;
            car.Speed = 10f;
            h.Start();
            h.Frames(2);
            Assert.Equal(0f, car.Speed);
            h.Frames(45);
            Assert.Contains("LeaveVehicle", driver.Task.History);
            car.RemovePassenger(driver);
            Game.Player.IsFreeAiming = false;
            h.Frames(25);
            Assert.Equal("ReactAndFlee", driver.Task.Current);
        }
    }

    [Fact]
    public void DriverSurrender_ArmedDriverFightsAndGangsCopsAndTanksAreLeftAlone()
    {
        using (var h = new Harness("General.PED_CHANCE_TO_SURRENDER_VEHICLE=100"))
        {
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
}
