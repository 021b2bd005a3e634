// The dynamic event manager and each event, from the script's tick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using Xunit;

public class EventTests
{
    /// <summary>
    /// The names of all members of DynamicEventManager.EventTypes; Scene writes one pool setting
    /// for each, so a member added to that enum is switched off in every test that does not name
    /// it.
    /// </summary>
    private static readonly string[] EventNames = Enum.GetNames(typeof(DynamicEventManager.EventTypes));

    /// <summary>Only the named events enabled, no wait between events, the player at the spot facing south.</summary>
    private static Harness Scene(Vector3 player, string[] events, params string[] settings)
    {
        // Each name becomes DynamicEventsPool.<name>=True or =False, as bool prints; for events {
        // "ShopRobbery" } that is ShopRobbery=True and False for every other member. The caller's
        // settings come after the zero wait, so a test can add its own MINUTES_BETWEEN_ALL_EVENTS
        // line after it.
        var h = new Harness(EventNames.Select(n => $"DynamicEventsPool.{n}={events.Contains(n)}")
            .Concat(new[] { "DynamicEvents.MINUTES_BETWEEN_ALL_EVENTS=0" }).Concat(settings).ToArray());
        h.Player.Position = player;
        h.Player.Heading = 180f;
        return h;
    }

    private static Harness Scene(Vector3 player, string name, params string[] settings) => Scene(player, new[] { name }, settings);

    /// <summary>
    /// Reads the manager's static events field by reflection; the cast fails if that field is not a
    /// List&lt;DynamicEventBase&gt;.
    /// </summary>
    private static List<DynamicEventBase> Registered() => (List<DynamicEventBase>)Harness.Static(typeof(DynamicEventManager), "events");

    /// <summary>
    /// Single throws when no registered event or more than one has the name, so a duplicate
    /// registration also fails the test.
    /// </summary>
    private static DynamicEventBase Event(string name) => Registered().Single(e => e.Name == name);

    private static void Civilians(Vector3 near, int count = 4)
    {
        // Places count Tramp01AMM peds in a row 20 units north of near, 3 units apart along X:
        // with the default 4 they stand at offsets (0,20), (3,20), (6,20) and (9,20), all at
        // heading 0.
        for (int i = 0; i < count; i++) World.CreatePed(PedHash.Tramp01AMM, near + new Vector3(i * 3, 20, 0), 0f);
    }

    /// <summary>Registers an Advanced event as the script does once the check grants the edition.</summary>
    private static DynamicEventBase Advanced(Harness h, DynamicEventBase advanced)
    {
        // Starts the script and runs one frame before the edition flag is set, then adds the given
        // event to the manager directly rather than through a tick.
        h.Start();
        h.Frames(1);
        ImmersifyII.AdvancedEdition = true;
        DynamicEventManager.RegisterEvent(advanced);
        return advanced;
    }

    /// <summary>
    /// The event blip is found by its name alone, whatever sprite it carries.
    /// </summary>
    private static bool EventBlip() => World.GetAllBlips().Any(b => b.Name == "Random encounter");

    [Fact]
    public void Manager_AdvancedEditionRegistersTheAdvancedVariantsOnce()
    {
        using (var h = new Harness())
        {
            // Without the edition, two frames leave exactly one Mugging and no event whose name
            // ends in Advanced.
            h.Start();
            h.Frames(2);
            Assert.Single(Registered(), e => e.Name == "Mugging");
            Assert.DoesNotContain(Registered(), e => e.Name.EndsWith("Advanced"));
        }
        using (var h = new Harness())
        {
            h.Start();
            ImmersifyII.AdvancedEdition = true;
            // Calls the script's private Process method once by reflection, with a null sender and
            // EventArgs.Empty, right after the flag is set; the advanced variants must then be
            // registered in place of Mugging and GangWar.
            typeof(ImmersifyII).GetMethod("Process", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(h.Script, new object[] { null, EventArgs.Empty });
            var names = Registered().Select(e => e.Name).ToList();
            Assert.Contains("MuggingAdvanced", names);
            Assert.Contains("GangWarAdvanced", names);
            Assert.Contains("AssaultAdvanced", names);
            Assert.DoesNotContain("Mugging", names);
            Assert.DoesNotContain("GangWar", names);
        }
    }

    /// <summary>
    /// The shop robbery spot; the robbery tests put the player 100 units south of it and, to bring
    /// on the hold-up, 40 south.
    /// </summary>
    private static readonly Vector3 Shop = new Vector3(-48.2993965f, -1755.720f, 29.421011f);

    /// <summary>
    /// Only the second row expects a start: heading 180, no wanted level, no wait and 60 frames.
    /// Each other row changes one of these: heading 0, a wanted level of 1, five minutes between
    /// all events, or only 40 frames.
    /// </summary>
    [Theory]
    [InlineData(0f, false, 0, 0, 60)]
    [InlineData(180f, true, 0, 0, 60)]
    [InlineData(180f, false, 1, 0, 60)]
    [InlineData(180f, false, 0, 5, 60)]
    [InlineData(180f, false, 0, 0, 40)]
    public void Manager_StartsAnEventOnlyWhenItsRulesAllow(float heading, bool starts, int wanted, int minutesBetweenAll, int frames)
    {
        // The row's wait is added after the zero wait that Scene writes.
        using (var h = Scene(Shop + new Vector3(0, -100, 0), "ShopRobbery", "DynamicEvents.MINUTES_BETWEEN_ALL_EVENTS=" + minutesBetweenAll))
        {
            h.Player.Heading = heading;
            // The wanted level is in place before the first frame runs.
            Game.Player.WantedLevel = wanted;
            h.Start();
            h.Frames(frames);
            // The event's own flag and the Random encounter blip must both match the row: both
            // present when it starts, both absent when not.
            Assert.Equal(starts, Event("ShopRobbery").InProgress);
            Assert.Equal(starts, EventBlip());
        }
    }

    [Fact]
    public void Manager_RunsOneEventAtATimeAndPulsesItsBlip()
    {
        var spot = new Vector3(159.8297f, -1615.406f, 29.1f);
        // DriveBy and GangWar are both enabled, yet after 60 frames exactly one registered event
        // may be in progress.
        using (var h = Scene(spot, new[] { "DriveBy", "GangWar" }))
        {
            h.Start();
            h.Frames(60);
            Assert.Single(Registered(), e => e.InProgress);
            // The pulse is the unnamed blip with the radius-arrow sprite, told apart from the
            // named Random encounter blip; its Scale must differ three frames later.
            var pulse = World.GetAllBlips().First(b => b.Sprite == BlipSprite.BlipRadiusArrow && b.Name == null);
            float scale = pulse.Scale;
            h.Frames(3);
            Assert.NotEqual(scale, pulse.Scale);
        }
    }

    [Fact]
    public void ShopRobbery_RobberHoldsUpTheKeeperAndItsCooldownOutlivesARestart()
    {
        string saved;
        using (var h = Scene(Shop + new Vector3(0, -100, 0), "ShopRobbery"))
        {
            h.Start();
            // At 100 units south only the blip is expected; the robber and keeper are looked up
            // after the player moves to 40 south and 30 more frames pass.
            h.Frames(60);
            Assert.True(EventBlip());
            h.Player.Position = Shop + new Vector3(0, -40, 0);
            h.Frames(30);
            // Single requires exactly one robber of model Dealer01SMY and exactly one keeper of
            // model ShopKeep01.
            var robber = World.GetAllPeds().Single(p => p.Model == PedHash.Dealer01SMY);
            var keeper = World.GetAllPeds().Single(p => p.Model == PedHash.ShopKeep01);
            Assert.Equal("AimAt", robber.Task.Current);
            Assert.Equal(WeaponHash.Pistol, robber.Weapons.Current.Hash);
            Assert.Equal("HandsUp", keeper.Task.Current);

            // Killing the robber must end the event within 60 frames and leave ShopRobbery-1 in
            // the data file, whose text is kept for the second run.
            robber.Kill();
            h.Frames(60);
            Assert.False(Event("ShopRobbery").InProgress);
            saved = File.ReadAllText(Path.Combine(Harness.Dir, "ImmersifyIIData.xml"));
            Assert.Contains("ShopRobbery-1", saved);
        }
        using (var h = Scene(Shop + new Vector3(0, -100, 0), "ShopRobbery"))
        {
            // The first run's data file is written before Start, so the second run begins with the
            // recorded robbery; 60 frames, enough to start it in the first run, must now start
            // nothing.
            h.WriteFile("ImmersifyIIData.xml", saved);
            h.Start();
            h.Frames(60);
            Assert.False(Event("ShopRobbery").InProgress);
        }
    }

    /// <summary>
    /// The pickup spot; the PedPickup tests drive toward it from the south.
    /// </summary>
    private static readonly Vector3 Pickup = new Vector3(1712.404f, 3140.73f, 43.26535f);

    private static Ped InjuredPassenger(Harness h)
    {
        // A Granger driven by the player 120 units south of the spot; after 60 frames exactly one
        // ped flagged scenario_dummy_ped must exist, at health 100.
        var car = World.CreateVehicle(VehicleHash.Granger, Pickup + new Vector3(0, -120, 0));
        h.Player.SetIntoVehicle(car, VehicleSeat.Driver);
        h.Start();
        h.Frames(60);
        var passenger = World.GetAllPeds().Single(p => p.GetCustomDataAsBool("scenario_dummy_ped"));
        Assert.Equal(100, passenger.Health);
        // Car and player are set to the same point 8 units south, at heading 0, and five frames
        // must bring the plea for help as a subtitle.
        car.Position = h.Player.Position = Pickup + new Vector3(0, -8, 0);
        h.Player.Heading = 0f;
        h.Frames(5);
        Assert.Contains("Subtitle: I'm injured, help me", Harness.Shown);
        return passenger;
    }

    private static void AnswerFromTheCar(Harness h, Control answer)
    {
        // Five frames with VehicleAim held on each; the answer is pressed only on the third (i ==
        // 2), so it comes while aim is already held and aim stays held for two frames after.
        for (int i = 0; i < 5; i++)
        {
            ScriptHost.HoldControl(Control.VehicleAim);
            if (i == 2) ScriptHost.PressControl(answer);
            h.Frames(1);
        }
    }

    [Fact]
    public void PedPickup_AcceptedPassengerIsDrivenToHospitalAndPays()
    {
        using (var h = Scene(Pickup + new Vector3(0, -120, 0), "PedPickup"))
        {
            var passenger = InjuredPassenger(h);
            int fare = passenger.Money;
            // Talk accepts the passenger: the hospital subtitle, a Hospital blip showing its route
            // and the passenger in the player's group must follow.
            AnswerFromTheCar(h, Control.Talk);
            Assert.Contains("Subtitle: Drive a ~b~person~s~ to the ~y~hospital~s~", Harness.Shown);
            Assert.Contains(World.GetAllBlips(), b => b.Name == "Hospital" && b.ShowRoute);
            Assert.Contains(passenger, h.Player.PedGroup.Members);

            // The passenger is seated by hand and the car moved to the hospital point; within 15
            // frames the player's money must equal the Money the passenger held before answering,
            // and PedPickup-1 must be marked completed.
            passenger.SetIntoVehicle(h.Player.CurrentVehicle, VehicleSeat.Passenger);
            h.Player.CurrentVehicle.Position = new Vector3(1842.31f, 3667.163f, 33.67995f);
            h.Frames(15);
            Assert.Contains("Subtitle: Thank you! You saved my life", Harness.Shown);
            Assert.Equal(fare, Game.Player.Money);
            Assert.True(Event("PedPickup").Completed["PedPickup-1"]);
        }
    }

    [Fact]
    public void PedPickup_DeclinedPassengerEndsTheEvent()
    {
        using (var h = Scene(Pickup + new Vector3(0, -120, 0), "PedPickup"))
        {
            InjuredPassenger(h);
            // Enter declines: the player says GENERIC_NO and the event must end.
            AnswerFromTheCar(h, Control.Enter);
            Assert.Contains("GENERIC_NO", h.Player.Speech);
            Assert.False(Event("PedPickup").InProgress);
        }
    }

    [Fact]
    public void PedPickup_EndedBeforeThePlayerCameNearSpawnsNothingLater()
    {
        // The player starts 250 units south; the event is in progress after 60 frames, and moving
        // 400 south must end it within 20 frames.
        using (var h = Scene(Pickup + new Vector3(0, -250, 0), "PedPickup"))
        {
            var car = World.CreateVehicle(VehicleHash.Granger, h.Player.Position);
            h.Player.SetIntoVehicle(car, VehicleSeat.Driver);
            h.Start();
            h.Frames(60);
            Assert.True(Event("PedPickup").InProgress);
            car.Position = h.Player.Position = Pickup + new Vector3(0, -400, 0);
            h.Frames(20);
            Assert.False(Event("PedPickup").InProgress);
            // Coming back to 100 south, inside the 120 at which InjuredPassenger finds the
            // passenger, must bring no passenger for the ended event.
            car.Position = h.Player.Position = Pickup + new Vector3(0, -100, 0);
            h.Frames(20);
            Assert.DoesNotContain(World.GetAllPeds(), p => p.GetCustomDataAsBool("scenario_dummy_ped"));
        }
    }

    [Fact]
    public void BreakingBad_CooksFightAGangAndWinWhenItDies()
    {
        var lab = new Vector3(1307.372f, 2850.014f, 45.58065f);
        using (var h = Scene(lab + new Vector3(0, -100, 0), "BreakingBad"))
        {
            h.Start();
            h.Frames(60);
            // Walter's ped is taken from the blip named Walter White; Jesse's blip must also be on
            // an entity, and a Journey must stand exactly at the lab point.
            var walter = World.GetAllBlips().Single(b => b.Name == "Walter White").Entity;
            Assert.NotNull(World.GetAllBlips().Single(b => b.Name == "Jesse Pinkman").Entity);
            Assert.Contains(World.GetAllVehicles(), v => v.Model == VehicleHash.Journey && v.Position == lab);
            // The gang is every ped that has fought, other than Walter and any ped whose current
            // weapon is RevolverMk2; exactly six must match.
            var gang = World.GetAllPeds().Where(p => p.Task.History.Contains("FightAgainst") && p != walter && p.Weapons.Current.Hash != WeaponHash.RevolverMk2).ToList();
            Assert.Equal(6, gang.Count);

            // With Jesse's ped deleted and all six gang members dead, 20 frames must mark
            // BreakingBad-1 completed and remove Walter's blip.
            World.GetAllBlips().Single(b => b.Name == "Jesse Pinkman").Entity.Delete();
            gang.ForEach(p => p.Kill());
            h.Frames(20);
            Assert.True(Event("BreakingBad").Completed["BreakingBad-1"]);
            Assert.DoesNotContain(World.GetAllBlips(), b => b.Name == "Walter White");
        }
        // As in the PedPickup test: the event starts with the player 250 south, ends when the
        // player moves 400 south, and coming back to 100 south must spawn no Journey.
        using (var h = Scene(lab + new Vector3(0, -250, 0), "BreakingBad"))
        {
            h.Start();
            h.Frames(60);
            Assert.True(Event("BreakingBad").InProgress);
            h.Player.Position = lab + new Vector3(0, -400, 0);
            h.Frames(20);
            Assert.False(Event("BreakingBad").InProgress);
            h.Player.Position = lab + new Vector3(0, -100, 0);
            h.Frames(20);
            Assert.DoesNotContain(World.GetAllVehicles(), v => v.Model == VehicleHash.Journey);
        }
    }

    [Fact]
    public void Mugging_MuggerHoldsUpAPasserByOnceThePlayerIsNear()
    {
        var spot = new Vector3(-427.0522f, 63.23532f, 57.60587f);
        // With no wait between muggings, a second one can start later in this test.
        using (var h = Scene(spot + new Vector3(0, -100, 0), "Mugging", "DynamicEvents.MINUTES_BETWEEN_EVENTS_OF_SAME_KIND=0"))
        {
            // Passers-by are placed 20 units north of the player, so 80 south of the spot.
            Civilians(h.Player.Position);
            h.Start();
            h.Frames(60);
            Assert.True(EventBlip());
            var victim = World.GetAllPeds().Single(p => p.GetCustomDataAsBool("scenario_dummy_ped"));
            // The victim stands at a fixed point about 1.6 units north of the spot, not where any
            // of the placed civilians stood.
            Assert.Equal(new Vector3(-427.1403f, 64.81036f, 57.6694f), victim.Position);
            // The mugger is the single ped whose current weapon is a pistol.
            var mugger = World.GetAllPeds().Single(p => p.Weapons.Current.Hash == WeaponHash.Pistol);
            // At 100 units south the mugger has not aimed yet; at 40 south, 20 frames later, it
            // must be aiming and the victim must have its hands up.
            Assert.DoesNotContain("AimAt", mugger.Task.History);
            h.Player.Position = spot + new Vector3(0, -40, 0);
            h.Frames(20);
            Assert.Equal("AimAt", mugger.Task.Current);
            Assert.Equal("HandsUp", victim.Task.Current);

            // The player steps in, then leaves; on the next mugging the mugger gets away and that ends it.
            h.Player.Position = mugger.Position + new Vector3(0, -5, 0);
            h.Frames(20);
            h.Player.Position = spot + new Vector3(0, -1000, 0);
            h.Frames(20);
            Assert.False(Event("Mugging").InProgress);
            var spot2 = new Vector3(-1152.889f, -1562.426f, 4.343529f);
            h.Player.Position = spot2 + new Vector3(0, -100, 0);
            Civilians(h.Player.Position);
            // Runs single frames until a mugging is in progress, for at most 150; the test goes on
            // either way and fails later if none started.
            for (int i = 0; i < 150 && !Event("Mugging").InProgress; i++) h.Frames(1);
            h.Frames(20);
            h.Player.Position = spot2 + new Vector3(0, -40, 0);
            // After 170 frames at 40 south, the mugger must be within 3 units of the second spot
            // and fleeing.
            h.Frames(170);
            var mugger2 = World.GetNearbyPeds(spot2, 3f).Single(p => p.Weapons.Current.Hash == WeaponHash.Pistol);
            Assert.Equal("FleeFrom", mugger2.Task.Current);
            // Moving the mugger 200 units north must end the event within 10 frames.
            mugger2.Position = spot2 + new Vector3(0, 200, 0);
            h.Frames(10);
            Assert.False(Event("Mugging").InProgress);
        }
    }

    [Fact]
    public void Hostages_AttackersHoldHostagesAndTheSwatTeamStandsWithThePolice()
    {
        // Both cooldowns are zero so a second hostage situation can start right after the first,
        // at another place.
        using (var h = Scene(new Vector3(-289.7927f, -431.9193f, 18.3f), "HostageSituation",
            "DynamicEvents.MINUTES_BETWEEN_EVENTS_OF_SAME_KIND=0", "DynamicEvents.MINUTES_BETWEEN_EVENTS_AT_SAME_PLACE=0"))
        {
            h.Start();
            h.Frames(60);
            // Attackers are the peds in HatesPlayer: exactly six, each with an Enemy blip; every
            // Swat01SMY ped must be in the COP group, a Riot vehicle must exist and some ped must
            // have played an idle_ animation.
            var attackers = World.GetAllPeds().Where(p => p.RelationshipGroup == RelationshipGroups.HatesPlayer).ToList();
            Assert.Equal(6, attackers.Count);
            Assert.All(attackers, a => Assert.Equal(BlipSprite.Enemy, a.AttachedBlip.Sprite));
            var swat = World.GetAllPeds().Where(p => p.Model == PedHash.Swat01SMY).ToList();
            Assert.NotEmpty(swat);
            Assert.All(swat, s => Assert.Equal(RelationshipGroups.COP, s.RelationshipGroup));
            Assert.Contains(World.GetAllVehicles(), v => v.Model == VehicleHash.Riot);
            Assert.Contains(World.GetAllPeds(), p => p.Task.History.Any(t => t.StartsWith("PlayAnimation:idle_")));

            // Killing all six must end the event in 20 frames; the player then moves to another
            // place and 100 frames must start a new one.
            attackers.ForEach(a => a.Kill());
            h.Frames(20);
            Assert.False(Event("HostageSituation").InProgress);
            h.Player.Position = new Vector3(-1188.16f, -602.0535f, 36.4f);
            h.Frames(100);
            Assert.True(Event("HostageSituation").InProgress);
            // The private attackers set must hold exactly six live peds, so none of the first
            // event's dead attackers remain in it.
            var tracked = (HashSet<Ped>)typeof(HostageSituation).GetField("attackers", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Event("HostageSituation"));
            Assert.Equal(6, tracked.Count);
            Assert.All(tracked, a => Assert.True(a.IsAlive));
        }
    }

    [Fact]
    public void DriveBy_RivalGangCarsChaseAndShoot()
    {
        using (var h = Scene(new Vector3(159.8297f, -1515.406f, 29.1f), "DriveBy"))
        {
            h.Start();
            h.Frames(60);
            // The event's cars are those with anyone aboard other than the player's: exactly two,
            // driven by gang members of two different relationship groups, with at least one
            // occupant fighting.
            var cars = World.GetAllVehicles().Where(v => v.Occupants.Length > 0 && v != h.Player.CurrentVehicle).ToList();
            Assert.Equal(2, cars.Count);
            Assert.All(cars, c => Assert.True(GangData.IsPedGangMember(c.Driver)));
            Assert.NotEqual(cars[0].Driver.RelationshipGroup, cars[1].Driver.RelationshipGroup);
            Assert.Contains(cars.SelectMany(c => c.Occupants), p => p.Task.Current == "FightAgainst");
        }
    }

    [Fact]
    public void GangWar_TwoGangsFightAtTheSpot()
    {
        var spot = new Vector3(159.8297f, -1515.406f, 29.13836f);
        // The player stands 100 units north at heading 0, replacing the heading Scene set; the
        // event gets two runs of 60 frames.
        using (var h = Scene(spot + new Vector3(0, 100, 0), "GangWar"))
        {
            h.Player.Heading = 0f;
            h.Start();
            h.Frames(60);
            h.Frames(60);
            // Fighters are the gang members within 30 units of the spot: both Ballas and Families
            // must be among them and every one must be fighting.
            var fighters = World.GetNearbyPeds(spot, 30f).Where(p => GangData.IsPedGangMember(p)).ToList();
            Assert.Contains(fighters, p => p.RelationshipGroup == RelationshipGroups.AmbientGangBallas);
            Assert.Contains(fighters, p => p.RelationshipGroup == RelationshipGroups.AmbientGangFamily);
            Assert.All(fighters, p => Assert.Equal("FightAgainst", p.Task.Current));

            // The side with a car wins; a survivor boards it first and drives off once seated.
            var encounter = (GangWar.EventEncounter)typeof(GangWar).GetField("CurrentEncounter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Event("GangWar"));
            var cars = encounter.GangVehicles.First(g => g.Value.Count > 0);
            // Kills every fighter outside that group; the int hash of the key turns into a
            // RelationshipGroup, so the comparison is between hashes.
            fighters.Where(p => p.RelationshipGroup != cars.Key.Hash).ToList().ForEach(p => p.Kill());
            h.Frames(15);
            // The survivor is the first fighter that has started entering a vehicle; it is seated
            // as driver in the group's first vehicle whose entry is true, and ten frames later
            // must be driving.
            var survivor = fighters.First(p => p.Task.History.Contains("EnterVehicle"));
            Assert.Equal("EnterVehicle", survivor.Task.Current);
            survivor.SetIntoVehicle(cars.Value.First(v => v.Value).Key, VehicleSeat.Driver);
            h.Frames(10);
            Assert.Equal("DriveTo", survivor.Task.Current);
        }
    }

    [Fact]
    public void MuggingAdvanced_MuggerCornersAPasserBy()
    {
        using (var h = Scene(new Vector3(159.8297f, -1615.406f, 29.1f), "MuggingAdvanced"))
        {
            // Passers-by go 35 units south of the player, so they stand 15 south of it.
            Civilians(h.Player.Position + new Vector3(0, -35, 0));
            // The event is registered by hand with 300, then single frames run until it is in
            // progress, for at most 60.
            var ev = Advanced(h, new MuggingAdvanced(300));
            for (int i = 0; i < 60 && !ev.InProgress; i++) h.Frames(1);
            // The player comes to 40 units south of where the event took place; after 30 frames
            // the victim must have a grey blip and have played handsup_base, and the single
            // AmmuCity01SMM ped must hold a pistol and have aimed.
            h.Player.Position = ev.LastLocation + new Vector3(0, -40, 0);
            h.Frames(30);
            Assert.True(ev.InProgress);
            var victim = World.GetAllPeds().Single(p => p.GetCustomDataAsBool("scenario_dummy_ped"));
            Assert.Equal(BlipColor.Grey, victim.AttachedBlip.Color);
            Assert.Contains("PlayAnimation:handsup_base", victim.Task.History);
            var mugger = World.GetAllPeds().Single(p => p.Model == PedHash.AmmuCity01SMM);
            Assert.Equal(WeaponHash.Pistol, mugger.Weapons.Current.Hash);
            Assert.Contains("AimAt", mugger.Task.History);

            // Leaving to 1000 units south must end the event with PlayerIntruded never set, and
            // the victim must have said GENERIC_INSULT_MED.
            h.Player.Position = ev.LastLocation + new Vector3(0, -1000, 0);
            h.Frames(30);
            Assert.False(ev.InProgress);
            Assert.False((bool)typeof(MuggingAdvanced).GetField("PlayerIntruded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ev));
            Assert.Contains("GENERIC_INSULT_MED", victim.Speech);
        }
    }

    [Fact]
    public void GangWarAdvanced_TwoGangsFightNearThePlayer()
    {
        using (var h = Scene(new Vector3(159.8297f, -1615.406f, 29.1f), "GangWarAdvanced"))
        {
            // After 60 frames the peds counted as gang members must belong to exactly two distinct
            // relationship groups.
            var ev = Advanced(h, new GangWarAdvanced(300));
            h.Frames(60);
            Assert.True(ev.InProgress);
            var groups = World.GetAllPeds().Where(p => GangData.IsPedGangMember(p)).Select(p => p.RelationshipGroup).Distinct().ToList();
            Assert.Equal(2, groups.Count);
        }
    }

    [Fact]
    public void AssaultAdvanced_PlayerIntrudesOnlyByComingCloseAndTheThugsDeathCompletesIt()
    {
        using (var h = Scene(new Vector3(159.8297f, -1615.406f, 29.1f), "AssaultAdvanced"))
        {
            Civilians(h.Player.Position + new Vector3(0, -35, 0));
            var ev = Advanced(h, new AssaultAdvanced(300));
            for (int i = 0; i < 60 && !ev.InProgress; i++) h.Frames(1);
            // At 40 units the thug's punch plays but PlayerIntruded stays false; at 10 units it
            // must turn true within 10 frames, so the distance that counts as intruding lies
            // between 10 and 40.
            h.Player.Position = ev.LastLocation + new Vector3(0, -40, 0);
            h.Frames(30);
            var intruded = typeof(AssaultAdvanced).GetField("PlayerIntruded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            Assert.Contains(World.GetAllPeds(), p => p.Task.History.Contains("PlayAnimation:light_punch"));
            Assert.False((bool)intruded.GetValue(ev));

            h.Player.Position = ev.LastLocation + new Vector3(0, -10, 0);
            h.Frames(10);
            Assert.True((bool)intruded.GetValue(ev));
            var thug = World.GetAllPeds().Single(p => p.Task.History.Contains("PlayAnimation:light_punch"));
            // reactedAt marks the length of the thug's task history once intrusion is seen; the
            // ten frames after it must add no FightAgainst.
            int reactedAt = thug.Task.History.Count;
            h.Frames(10);
            Assert.DoesNotContain("FightAgainst", thug.Task.History.Skip(reactedAt));

            // The thug's death must end the event in 60 frames with exactly one completion entry,
            // set to true, whose key appears in the data file.
            thug.Kill();
            h.Frames(60);
            Assert.False(ev.InProgress);
            Assert.Single(ev.Completed, c => c.Value);
            Assert.Contains(ev.Completed.Single().Key, File.ReadAllText(Path.Combine(Harness.Dir, "ImmersifyIIData.xml")));
        }
    }

    [Fact]
    public void AssaultAdvanced_StagesItsSceneInsideANearbyAlley()
    {
        // The player is at height 0, the ground height the world gives everywhere.
        using (var h = Scene(new Vector3(159.8297f, -1615.406f, 0f), "AssaultAdvanced"))
        {
            var player = h.Player.Position;
            // Street points 20 units south and north of the player, and sidewalk points in pairs
            // at X -2 and +2 for each Y from -15 to 15 in steps of 2 (sixteen rows, 32 points),
            // mark out a narrow strip between them.
            ScriptHost.PlaceStreetPoints(player + new Vector3(0, -20, 0), player + new Vector3(0, 20, 0));
            for (int y = -15; y <= 15; y += 2)
                ScriptHost.PlaceSidewalkPoints(player + new Vector3(-2, y, 0), player + new Vector3(2, y, 0));
            Civilians(player);
            var ev = Advanced(h, new AssaultAdvanced(300));
            for (int i = 0; i < 60 && !ev.InProgress; i++) h.Frames(1);
            h.Frames(30);
            // Single requires exactly one alley in AlleyRegistry once the event has run.
            Assert.NotNull(AlleyRegistry.All.Single());
            var thug = World.GetAllPeds().Single(p => p.Task.History.Contains("PlayAnimation:light_punch"));
            var victim = World.GetAllPeds().Single(p => p.Task.History.Contains("HandsUp"));
            // The event location, the thug and the victim must all lie in the sidewalk strip: X
            // within 2 and Y within 15 of the player, bounds included.
            foreach (var staged in new[] { ev.LastLocation, thug.Position, victim.Position })
            {
                Assert.InRange(staged.X - player.X, -2f, 2f);
                Assert.InRange(staged.Y - player.Y, -15f, 15f);
            }
        }
    }
}
