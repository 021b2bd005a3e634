/*
 * Runs a shop robbery dynamic event at one of five fixed shop encounters. Perform resolves the
 * encounter for the given location, reuses a nearby shopkeeper or spawns one, and queues watchers
 * on the player's distance that end the event or call Start. Start spawns the robber and passes
 * both peds on to Scenario, which queues the timed speech, aiming, flight and cleanup steps. Every
 * step is a GlobalAsync event, tied together by the shared InProgress flag, CurrentEncounter and
 * PlayerWantedLevelBefore.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters;

public class ShopRobbery : DynamicEventBase
{
    private EventEncounter CurrentEncounter;

    /// <summary>
    /// Adds the shopkeeper's spawn position and heading to the base encounter. These are used only
    /// when no shopkeeper is already present.
    /// </summary>
    public class EventEncounter : DynamicEventBase.EventEncounter
    {
        public Vector3 KeeperPosition { get; }
        public float KeeperHeading { get; }

        public EventEncounter(
            string id,
            Vector3 location,
            Vector3 keeperPosition,
            float keeperHeading = 0.0f) : base(id, location)
        {
            KeeperHeading = keeperHeading;
            KeeperPosition = keeperPosition;
        }
    }

    public override string Name { get => "ShopRobbery"; }

    /// <summary>
    /// The encounters are built as the derived type, then cast to the base type so the base class
    /// can hold them in its encounter set.
    /// </summary>
    public ShopRobbery(int interval) : base(interval) 
    {
        // Store shop locations and shopkeeper positions
        _encounters = new HashSet<DynamicEventBase.EventEncounter>(new HashSet<EventEncounter>
        {
            new EventEncounter(
                id: "ShopRobbery-1",
                location: new Vector3(-48.2993965f, -1755.720f, 29.421011f),
                keeperPosition: new Vector3(-46.122833f, -1757.70874f, 29.416965f),
                keeperHeading: 50.0f
            ),
            new EventEncounter(
                id: "ShopRobbery-2",
                location: new Vector3(1162.79407f, -322.442078f, 69.20513f),
                keeperPosition: new Vector3(1164.93079f, -322.090027f, 69.2000275f),
                keeperHeading: 99.99999f
            ),
            new EventEncounter(
                id: "ShopRobbery-3",
                location: new Vector3(26.5492744f, -1345.34021f, 29.497019f),
                keeperPosition: new Vector3(24.097023f, -1345.61963f, 29.491884f),
                keeperHeading: 270.0f
            ),
            new EventEncounter(
                id: "ShopRobbery-4",
                location: new Vector3(1960.8119f, 3742.47144f, 32.343751f),
                keeperPosition: new Vector3(1958.91626f, 3741.28516f, 32.339848f),
                keeperHeading: 300.0f
            ),
            new EventEncounter(
                id: "ShopRobbery-5",
                location: new Vector3(1730.51843f, 6416.18652f, 35.0372162f),
                keeperPosition: new Vector3(1728.27527f, 6416.90527f, 35.035162f),
                keeperHeading: 243.641f
            )
        }.Cast<DynamicEventBase.EventEncounter>());
    }

    private int FailuresToStart = 0;
    /// <summary>
    /// Set when the shopkeeper was spawned here rather than found, and reset by the last watcher in
    /// Scenario.
    /// </summary>
    private bool customKeeper = false;
    /// <summary>
    /// Wanted level captured just before Start, and -1 until then. A value of 0 makes Scenario hold
    /// the wanted level at 0 while the event is in progress.
    /// </summary>
    private int PlayerWantedLevelBefore = -1;

    public override void Perform(EventContext context, Vector3 location)
    {
        // GetEncounterData resolves the location to an encounter. A result of another type also
        // casts to null and ends the event.
        CurrentEncounter = GetEncounterData(location) as EventEncounter;

        // Should never happen
        if (CurrentEncounter == null)
        {
            InProgress = false;
            return;
        }

        // Looks for an existing shopkeeper within 10 units first, so the game's own ped is reused.
        // Only when none is found is one spawned at the encounter's stored position and heading.
        Ped shopkeeper = World.GetNearbyPeds(location, 10.0f)
            .FirstOrDefault(p => p.Model == (Model)PedHash.ShopKeep01);
        if (shopkeeper == null)
        {
            shopkeeper = ImmersifyII.CreatePed(new Model(PedHash.ShopKeep01), CurrentEncounter.KeeperPosition, CurrentEncounter.KeeperHeading);
            GarbageCleaner.AddEntity(shopkeeper);
            shopkeeper.RelationshipGroup = 4208871491;
            customKeeper = true;
        }

        shopkeeper.SetConfigFlag(42, true);

        InProgress = true;
        LastLocation = location;
        
        if (!Config.DynamicEvents.DisableBlips) HandleEventBlip(
                location,
                context,
                (GTA.BlipSprite)864);

        // Watcher whose final action ends the event. Its condition is the player staying within
        // 200 units, checked every 1000.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => GTA.Game.Player.Character.Position.DistanceTo(location) <= 200.0, () => { }, () =>
        {
            InProgress = false;
        }, 1000));

        // Watcher on the player being at least 50 units away. Its final action records the wanted
        // level and calls Start, so the level is sampled at that moment rather than when the event
        // was chosen.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => GTA.Game.Player.Character.Position.DistanceTo(location) >= 50.0, () => { }, () =>
        {
            PlayerWantedLevelBefore = GTA.Game.Player.WantedLevel;
            Start(context, shopkeeper);
        }, 1000));
    }

    private void Start(EventContext context, Ped shopkeeper)
    {
        SecurityCameras.Suppress = true;

        Vector3 robberLocation = CurrentEncounter.Location;

        // Use ImmersifyII.CreatePed to make robber
        Ped robber = ImmersifyII.CreatePed(
            PedHash.Dealer01SMY, robberLocation);

        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => robber == null, () => { }, () =>
        {
            Scenario(context, shopkeeper, robber);
        }, 500));
    }

    private void Scenario(EventContext context, Ped shopkeeper, Ped robber)
    {
        SecurityCameras.Suppress = true;

        GarbageCleaner.AddEntity(robber);

        robber.Weapons.Give(WeaponHash.Pistol, 100, true, true);
        robber.Voice = "A_M_M_SOUCENT_03_BLACK_FULL_01";

        // Block crowd control
        robber.SetConfigFlag(42, true);

        // A new Random per robbery; Next(500, 3000) gives 500 to 2999 because the upper bound is
        // exclusive.
        Random random = new Random();
        robber.Money = random.Next(500, 3000);

        // While InProgress, the wanted level is reset to 0 every 100, but only when the player had
        // none before the event.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => InProgress, () =>
        {
            if (PlayerWantedLevelBefore == 0) GTA.Game.Player.WantedLevel = 0;
        }, () =>
        {
        }, 100));

        // The final action sends the robber to fight the player, unless the robber is already
        // fighting or running or the event has ended.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => robber.Position.DistanceTo(GTA.Game.Player.Character.Position) >= 5.0f && InProgress, () =>
        {
        },
        () =>
        {
            if (!robber.IsInCombat && !robber.IsRunning && InProgress)
            {
                robber.Task.ClearAll();
                robber.Task.FightAgainst(GTA.Game.Player.Character);
            }
        }, 1000));

        // Aiming and hands-up both last 14000 ms, ending just before the 15000 ms steps below send
        // the robber running and the shopkeeper cowering.
        robber.Task.AimAt(shopkeeper, 14000);
        shopkeeper.Task.HandsUp(14000);

        // Speech sequence: the robber threatens at once, the shopkeeper answers after 1500 ms and
        // the robber insults after 3000 ms.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => GTA.Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 20, () =>
        {
        },
        () =>
        {
            robber.PlayAmbientSpeech("CHALLENGE_THREATEN");
            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1500, () =>
            {
                shopkeeper.PlayAmbientSpeech("SHOP_SCARED");
            }));

            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(3000, () =>
            {
                robber.PlayAmbientSpeech("GENERIC_INSULT_HIGH");
            }));
        }, 500));

        // Watcher on fewer than two ShopKeep01 peds existing. Its final action moves the first
        // shopkeeper other than this one to the origin.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => World.GetAllPeds().Count(p => DebugService.GetPedModelName(p) == "ShopKeep01") < 2, () =>
        {

        }, () =>
        {
            World.GetAllPeds().Where(p => DebugService.GetPedModelName(p) == "ShopKeep01" && p.Handle != shopkeeper.Handle).First().Position = new Vector3(0, 0, 0);
        }, 1000));

        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(15000, () =>
        {
            robber.Task.RunTo(robber.Position.Around(200));
        }));

        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(15000, () =>
        {
            shopkeeper.Task.Cower(25000);
        }));

        // After 30000 ms the event ends whatever the outcome, and the robber is released to the
        // game.
        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(30000, () =>
        {
            InProgress = false;
            robber.MarkAsNoLongerNeeded();

        }));
        
        // The final action records this encounter as completed, replacing the whole Completed
        // dictionary with a single entry, and ends the event.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => robber.IsAlive && robber.Position.DistanceTo(CurrentEncounter.Location) <= 100.0f, () => {
        },
        () =>
        {
            Completed = new Dictionary<string, bool> { [CurrentEncounter.Id] = true };
            InProgress = false;
        },
        1000));

        // Its condition is InProgress, and the final action releases the robber and clears
        // customKeeper.
        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => InProgress, () =>
        {

        },
        () =>
        {
            robber.MarkAsNoLongerNeeded();
            customKeeper = false;
        }, 1000));
    }
}
