/*
 * Stages a street robbery at a fixed encounter spot. A random pedestrian near the player and out
 * of camera view is moved in as the victim, a spawned armed ped holds them up, and the player may
 * step in, recover a dropped wallet and hand it back. Perform only registers watchers, and
 * Scenario runs once the player nears the spot. Scenario chains many polled ContinuousAsyncEvent
 * and DelayedAsyncEvent callbacks that share the victim, the mugger, the wallet pickup and the
 * flags InProgress, PlayerIntruded and PlayerPickedUpWallet. Each watcher's last callback is
 * written for the moment its condition stops holding, and setting InProgress to false from any of
 * several callbacks is what triggers the cleanup watcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

    public class Mugging : DynamicEventBase
    {
        /// <summary>
        /// Encounter matched to the location passed to Perform; its Location is the mugger's spawn
        /// point and the centre of the 50, 40 and 10 unit checks.
        /// </summary>
        private EventEncounter CurrentEncounter;
        /// <summary>
        /// Victim and mugger, released with MarkAsNoLongerNeeded by the cleanup watcher once
        /// InProgress goes false.
        /// </summary>
        private HashSet<Entity> SpawnedEntities = new HashSet<Entity>();
        private Ped victim;
        private EventHandler<KeyEventArgs> returnWalletHandler;
        private EventContext _context;
        private Pickup walletPickup;
        private Blip walletPickupBlip;
        /// <summary>
        /// Set when the wallet pickup disappears and money is credited; cleared by ReturnWallet and
        /// by cleanup, and read by the despawn watcher to decide completion.
        /// </summary>
        private bool PlayerPickedUpWallet = false;
        private int FailuresToStart = 0;
        /// <summary>
        /// Set when the player comes within 15 units of the mugger or when the wallet drops;
        /// decides whether the mugger flees after the hold-up, whether the victim insults the
        /// player at cleanup, and whether a lost chase counts as completed.
        /// </summary>
        private bool PlayerIntruded = false;

        /// <summary>
        /// Amount credited at pickup, from 1000 to 4999 since the upper bound of Next is exclusive;
        /// ReturnWallet takes 80% of it back.
        /// </summary>
        private int WalletMoney = 0;

        public override string Name => "Mugging";

        /// <summary>
        /// Extends the base encounter with the spot and heading the victim is placed at, while the
        /// inherited Location stays the mugger's spot.
        /// </summary>
        public class EventEncounter : DynamicEventBase.EventEncounter
        {
            public Vector3 VictimPosition;
            public float VictimHeading;

            public EventEncounter(string id, Vector3 location, Vector3 victimPosition, float victimHeading) : base(id, location)
            {
                VictimPosition = victimPosition;
                VictimHeading = victimHeading;
            }
        }

        public Mugging(int interval) : base(interval)
        {
            // Five fixed encounters, each with its victim spot within three units of the mugger
            // spot, which keeps a correctly placed victim inside the 10 unit start check; the set
            // is rebuilt typed as the base encounter class to fill _encounters.
            _encounters = (from encounter in new HashSet<EventEncounter>
            {
                new EventEncounter("Mugging-1", new Vector3(-427.0522f, 63.23532f, 57.60587f),  new Vector3(-427.1403f, 64.81036f, 57.6694f), 177.7848f ),
                new EventEncounter("Mugging-2", new Vector3(-1152.889f, -1562.426f, 4.343529f),  new Vector3(-1151.15f, -1564.488f, 4.385889f), 40.50286f),
                new EventEncounter("Mugging-3", new Vector3(985.8045f, -1507.16f, 31.42899f),    new Vector3(985.7834f, -1509.761f, 31.40274f), 1.794957f),
                new EventEncounter("Mugging-4", new Vector3(-1267.213f, -128.4363f, 43.41745f),  new Vector3(-1268.838f, -127.186f, 43.63197f), 230.7936f),
                new EventEncounter("Mugging-5", new Vector3(273.9346f, -672.0222f, 35.20181f),   new Vector3(272.9909f, -674.497f, 35.2018f), 340.32f)
            }
             select encounter).ToHashSet<DynamicEventBase.EventEncounter>();
        }

        /// <summary>
        /// Victim, an unaggressive peds will walk in the direction they are heading.
        /// they will come into view, then the mugger walks up to victim and holds them up.
        /// the victim is scared and pleads with the mugger for the victim not to shoot them.
        /// the mugger takes money from the victim and runs off.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="location"></param>
        public override void Perform(EventContext context, Vector3 location)
        {
            // The cast gives access to VictimPosition and VictimHeading; a null result ends the
            // run without registering anything.
            CurrentEncounter = GetEncounterData(location) as EventEncounter;

            if (CurrentEncounter == null)
            {
                InProgress = false;
                return; // this should never hit because the location is chosen from the encounter list.
            }

            InProgress = true;
            // Reset because the field keeps its value from an earlier run of this instance.
            PlayerIntruded = false;
            LastLocation = location; // technically this is for background event processing

            // if config setting to disable blips is true, skip this.
            if (!Config.DynamicEvents.DisableBlips)
                HandleEventBlip(location, context, BlipSprite.Robbery);

            _context = context; // for death event handling

            // despawn event after player moves far away
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return Game.Player.Character.Position.DistanceTo(location) <= DespawnDistance; }, () => { }, () =>
            {
                if (PlayerPickedUpWallet)
                {
                    Completed = new Dictionary<string, bool> { { CurrentEncounter.Id, true } };
                }

                InProgress = false;
            }, 1000));

            // The scene is staged only once the player comes within 150 units, so the victim can
            // be drawn from peds 10 to 50 units around them.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return Game.Player.Character.Position.DistanceTo(location) >= 150.0f; }, () => { }, () =>
            {
                Scenario(context);
            }, 1000));
        }

        private void Scenario(EventContext context)
        {
            SecurityCameras.Suppress = true;
            Random rnd = new Random();
            // An empty pool ends the run before anything is spawned or tasked.
            HashSet<Ped> candidates = GetAllPedsNotInPlayerFOV();
            if (candidates.Count == 0)
            {
                InProgress = false;
                return;
            }

            // Next has an exclusive upper bound, so any index from 0 to Count-1 can be picked.
            victim = candidates.ElementAt(rnd.Next(0, candidates.Count));
            victim.Task.ClearAllImmediately();
            // These two settings and the scenario_dummy_ped flag are reverted both by the
            // failed-start branch and by the cleanup watcher.
            victim.SetIsPersistentNoClearTask(true);

            victim.BlockPermanentEvents = true;

            victim.SetCustomData("scenario_dummy_ped", true);
            // playerInteracted turning true is what the watcher below waits for to call
            // ReturnWallet; ableToInteract stays false until the wallet is picked up.
            victim.SetCustomData("playerInteracted", false);
            victim.SetCustomData("playerDeclined", false);
            victim.SetCustomData("playerCanDecline", false);
            victim.SetCustomData("customInteractionLabel", "Return wallet");
            victim.SetCustomData("ableToInteract", false);

            victim.Position = CurrentEncounter.VictimPosition;
            victim.Heading = CurrentEncounter.VictimHeading;

            // Frozen half a second after the move, and only if the run has not ended by then; the
            // hold-up watcher unfreezes the victim when the mugger flees or dies or the run ends.
            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () => { if (InProgress) victim.IsPositionFrozen = true; }));

            // Polls every 200 ms for the player interacting with the victim.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => { return !victim.GetCustomDataAsBool("playerInteracted"); },
                () => { },
                () =>
                {
                    ReturnWallet();
                },
                200));

            // A victim that ended up more than 10 units from the spot is released and this run
            // ends, to be tried again later.
            if (victim == null || victim.Position.DistanceTo(CurrentEncounter.Location) > 10.0f)
            {
                // Counts the failed start; the victim's scenario settings are then reverted so it
                // goes back to ordinary ped behaviour.
                FailuresToStart++;

                victim.SetIsPersistentNoClearTask(false);
                victim.BlockPermanentEvents = false;
                victim.SetCustomData("scenario_dummy_ped", false);
                InProgress = false; // task failed successfully
                return;
            }

            SpawnedEntities.Add(victim);

            // If the victim dies at any point, the encounter is marked completed and the run ends.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return victim.IsAlive; }, () => { },
            () =>
            {
                Completed = new Dictionary<string, bool> { { CurrentEncounter.Id, true } };
                InProgress = false; // task failed successfully
            }, 1000));

            // The blip is registered with GarbageCleaner and also deleted by the cleanup watcher.
            Blip blip = victim.AddBlip();
            GarbageCleaner.AddBlip(blip);
            blip.Color = BlipColor.White;
            blip.Scale = 0.5f;

            // create mugger
            var mugger = ImmersifyII.CreatePed(new Model(-459818001), CurrentEncounter.Location, 0.0f);

            GarbageCleaner.AddEntity(mugger);
            mugger.Weapons.Give(WeaponHash.Pistol, 100, true, true);
            mugger.Voice = "A_M_M_SOUCENT_03_BLACK_FULL_01";
            mugger.Money = 0;

            mugger.SetConfigFlag(42, true);
            SpawnedEntities.Add(mugger);
            // When the player comes within 50 units the mugger aims at the victim for 15 s; at the
            // end of that window the mugger taunts and flees unless the player has intruded.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 50.0f; }, () => { },
        () =>
        {
            mugger.Task.AimAt(victim, 15000);
            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(15000,
            () =>
            { //flee if player hasnt intervened
                if (!PlayerIntruded)
                {
                    mugger.PlayAmbientSpeech("WON_DISPUTE");
                    mugger.Task.FleeFrom(Game.Player.Character);
                }
            }));
        }, 1000));

            // While the run is live and the mugger neither flees nor is dead, the hands-up
            // animation is checked every second and reapplied with the encounter heading if it
            // stopped; once that no longer holds, the victim is unfrozen.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return InProgress && !mugger.IsFleeing && !mugger.IsDead; },
                () =>
                {
                    string dict = "mp_am_hold_up";
                    string anim = "handsup_base";

                    bool isAnimationPlaying = SafeNative.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, victim, dict, anim);

                    if (!isAnimationPlaying)
                    {
                        victim.Task.HandsUp(-1);
                        victim.Heading = CurrentEncounter.VictimHeading;
                    }
                },
                () => { victim.IsPositionFrozen = false; },
                1000));

            // Fires when the mugger is dead, or is fleeing with health below 200; the wallet then
            // drops at the mugger's position, and the drop counts as the player intruding.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return (!mugger.IsFleeing || mugger.Health >= 200) && !mugger.IsDead; }, () => { },
                () =>
                {
                    if (!mugger.Exists()) return;
                    Model walletModel = new Model("prop_ld_wallet_01");
                    walletPickup = World.CreatePickup(PickupType.MoneyMedBag, mugger.Position, walletModel, 0);
                    PlayerIntruded = true;
                    // Polls until the pickup object stops existing, which is taken as the player
                    // collecting it.
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => { return walletPickup != null && walletPickup.ObjectExists(); },
                            () => { },
                            () =>
                            {
                                // Cleanup nulls walletPickup right after deleting it, so this
                                // guard keeps a despawned wallet from paying out.
                                if (walletPickup == null) return;
                                WalletMoney = rnd.Next(1000, 5000);
                                // The money goes to the player now, and ableToInteract lets the
                                // victim be approached so ReturnWallet can take most of it back.
                                Game.Player.Money += WalletMoney;
                                PlayerPickedUpWallet = true;
                                victim.SetCustomData("ableToInteract", true);
                            }));
                }));

            // callback for player intervening
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return mugger.Position.DistanceTo(Game.Player.Character.Position) >= 15.0f && InProgress; }, () => { },
                () =>
                {
                    // An event that ended without the player coming close is no intrusion.
                    if (!InProgress) return;
                    // Reached when the player comes within 15 units of the mugger while the run is
                    // live.
                    PlayerIntruded = true;
                    if (!mugger.IsInCombat && !mugger.IsRunning && InProgress)
                    {
                        mugger.Task.ClearAll();
                        // Next(0, 5) gives 0 to 4, and values 2, 3 and 4 mean fight, so three in
                        // five retasked muggers fight and two in five flee.
                        int chanceToFight = rnd.Next(0, 5);
                        if (chanceToFight > 1)
                        {
                            mugger.Task.FightAgainst(Game.Player.Character);
                        }
                        else
                        {
                            mugger.Task.FleeFrom(Game.Player.Character);
                        }
                    }
                }));

            //player approaches scene
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return Game.Player.Character.Position.DistanceTo(CurrentEncounter.Location) >= 40f; }, () => { },
                () =>
                {
                    // Runs when the player comes within 40 units; the victim's plea follows 1.5 s
                    // after the mugger's threat.
                    mugger.PlayAmbientSpeech("CHALLENGE_THREATEN");
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1500,
                         () =>
                         {
                             victim.PlayAmbientSpeech("GUN_BEG");
                         }));
                }, 500));

            //cleanup
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(() => { return InProgress; }, () => { },
                () =>
                {
                    // Runs once InProgress turns false, whichever callback set it; the victim gets
                    // back normal behaviour and the spawned entities are released rather than
                    // deleted.
                    if (walletPickup != null && walletPickup.Exists())
                    {
                        walletPickup.Delete();
                        walletPickup = null;
                    }
                    PlayerPickedUpWallet = false;

                    victim.SetIsPersistentNoClearTask(false);
                    victim.BlockPermanentEvents = false;
                    victim.Task.ClearAll();
                    victim.IsPositionFrozen = false;
                    victim.SetCustomData("scenario_dummy_ped", false);
                    // A victim the player never helped looks at them and insults them before
                    // wandering off.
                    if (!PlayerIntruded)
                    {
                        victim.Task.LookAt(Game.Player.Character, 3000);
                        victim.PlayAmbientSpeech("GENERIC_INSULT_MED");
                    }
                    victim.Task.WanderAround();

                    foreach (Entity entity in SpawnedEntities)
                    {
                        entity.MarkAsNoLongerNeeded();
                    }
                    blip.Delete();
                }, 1000));
            // Ends the run when the mugger is fleeing more than 70 units from the player and the
            // wallet was not taken; the encounter counts as completed only if the player had
            // intruded.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => { return InProgress && (!mugger.IsFleeing || Game.Player.Character.Position.DistanceTo(mugger.Position) <= 70.0f); }, () => { },
                () =>
                {
                    if (mugger.IsFleeing && !PlayerPickedUpWallet)
                    {
                        if (PlayerIntruded)
                        {
                            Game.Player.Character.PlayAmbientSpeech("SUSPECT_LOST");
                            Game.Player.Character.PlayAmbientSpeech("GENERIC_CURSE_HIGH");
                            Completed = new Dictionary<string, bool> { { CurrentEncounter.Id, true } };
                        }

                        InProgress = false;
                    }
                }, 500));
        }
        /// <summary>
        /// Victim candidates are living human peds 10 to 50 units from the player, outside the
        /// camera's view cone, on foot, and neither cops nor gang members.
        /// </summary>
        private HashSet<Ped> GetAllPedsNotInPlayerFOV()
        {
            return (from ped in World.GetAllPeds()
                    where ped.IsHuman && ped.IsAlive
                          && !GangData.IsPedCop(ped)
                          && ped.Position.DistanceTo(Game.Player.Character.Position) >= 10.0f
                          && ped.Position.DistanceTo(Game.Player.Character.Position) <= 50.0f
                           && !IsPedInPlayerFOV(ped) && !ped.IsInVehicle() && !GangData.IsPedGangMember(ped)
                    select ped).ToHashSet();
        }

        /// <summary>
        /// Does nothing unless the player is within 10 units of the victim, the run is live and the
        /// wallet is held. The player's money drops by WalletMoney minus its 20% in integer math;
        /// for 1234, 1234*20/100 = 246 is kept and 988 is removed. Ending the run triggers cleanup.
        /// </summary>
        private void ReturnWallet()
        {
            if (Game.Player.Character.Position.DistanceTo(victim.Position) <= 10.0f && InProgress && PlayerPickedUpWallet)
            {
                PlayerPickedUpWallet = false;

                Game.Player.Money -= (WalletMoney) - ((WalletMoney * 20) / 100); // player keeps 20% as a reward
                victim.PlayAmbientSpeech("GENERIC_THANKS");
                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000,
                    () =>
                    {
                        Game.Player.Character.PlayAmbientSpeech("CHAT_RESP");
                        Game.Player.Character.PlayAmbientSpeech("WORKOUT_FINISHED");
                    }));

                Completed = new Dictionary<string, bool> { { CurrentEncounter.Id, true } };
                InProgress = false; // despawn ambient task
            }
        }

        /// <summary>
        /// Tests whether the ped lies inside a cone around the gameplay camera's direction, with a
        /// full angle equal to FieldOfView in degrees. The dot product with the normalized
        /// direction to the ped is compared with the cosine of half that angle. For a 50 degree FOV
        /// the threshold is cos 25° ≈ 0.906, so a ped 30° off-axis, with a dot product of about
        /// 0.866, counts as out of view.
        /// </summary>
        private bool IsPedInPlayerFOV(Ped ped)
        {
            Vector3 playerDirection = GameplayCamera.Direction;
            Vector3 pedDirection = ped.Position - GameplayCamera.Position;
            pedDirection.Normalize();

            float dotProduct = Vector3.Dot(playerDirection, pedDirection);

            float fov = GameplayCamera.FieldOfView;
            float radianFov = (float)((fov * Math.PI) / 180);

            float halfRadianFov = radianFov / 2;
            float cosHalfRadianFov = (float)Math.Cos(halfRadianFov);

            return dotProduct > cosHalfRadianFov;
        }
    }
