/*
 * Turns a collision between the player's car and an ordinary traffic driver into a scripted
 * roadside incident. Process runs each call: it settles a payment when the player presses the
 * context control near an owed driver, polls the cleaner, and, while the player drives, detects
 * contact, filters out cops, gang members and combat enemies, and rolls a per-driver chance to
 * react. TriggerDriverActions writes the driver's first stage into driversInAction and registers
 * one polling event per stage. Each event's handler writes the next stage, so the driver exits,
 * curses, inspects, then demands money or calls the police, and finally gets back in.
 * Prerequisites gates nearly every step, and all progress lives in dictionaries keyed by Ped.
 */
using GTA;
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace BrileTec.GTA5.Scripts.TrafficDetection
{
    public class TrafficAccidents
    {
        /// <summary>
        /// Polled from Process on every call and from every Prerequisites check, so cleanup can run
        /// in the middle of an accident chain.
        /// </summary>
        private PeriodicExecutor dictionariesCleaner;
        private bool hasCheckedForCollision = false;

        /// <summary>
        /// Current stage per driver. Values are only ever written non-null; the nullable type lets
        /// GetAccidentStage return null for a ped with no entry.
        /// </summary>
        private Dictionary<Ped, AccidentStage?> driversInAction = new Dictionary<Ped, AccidentStage?>();
        /// <summary>
        /// Amount demanded from the player per driver, written when Negotiation begins; -1 marks it
        /// as paid, which both Process and the payment watcher test.
        /// </summary>
        private Dictionary<Ped, int?> amountOwedToDrivers = new Dictionary<Ped, int?>();
        /// <summary>
        /// Report roll per ped, 1 to 99, kept for as long as the ped exists, so later contacts with
        /// the same driver reuse the first roll.
        /// </summary>
        private Dictionary<Ped, int> pedChances = new Dictionary<Ped, int>();
        /// <summary>
        /// Roll that picks the inspection animation, stored once per driver, 1 to 99.
        /// </summary>
        private Dictionary<Ped, int> actionChances = new Dictionary<Ped, int>();
        /// <summary>
        /// Side of the driver's vehicle the player hit, as named by DetermineCollisionSide; written
        /// only on the first detection for that driver.
        /// </summary>
        private Dictionary<Ped, string> collisionPoints = new Dictionary<Ped, string>();

        /// <summary>
        /// One generator shared by every roll, so rolls for different drivers come from the same
        /// sequence.
        /// </summary>
        private Random randomGenerator = new Random();

        public TrafficAccidents()
        {
            // CleanDictionaries is run through this executor with a period of 30000 rather than on
            // every call.
            dictionariesCleaner = new PeriodicExecutor(CleanDictionaries, 30000);
        }

        public void Process()
        {
            if(Game.IsControlJustPressed(Control.Context))
            {
                if(amountOwedToDrivers.Count == 0) return;

                // Keys are copied before the search; the first owed driver within 5 m of the
                // player is chosen.
                var driverForSettlement = amountOwedToDrivers.Keys
                    .ToHashSet()
                    .FirstOrDefault(d => d.Position.DistanceTo(Game.Player.Character.Position) <= 5.0f);

                // Prerequisites is called without a vehicle here, so only the driver's own state
                // and the player's aim are checked, not the 50 m limit. Only a driver still
                // negotiating and not yet paid takes the money.
                if (amountOwedToDrivers != null && driverForSettlement != null && amountOwedToDrivers.ContainsKey(driverForSettlement) && GetAccidentStage(driverForSettlement) == AccidentStage.Negotiation && amountOwedToDrivers[driverForSettlement] != -1 && Prerequisites(driverForSettlement))
                {
                    // Money moves from player to driver, then -1 marks the debt as paid so a
                    // second press cannot charge again and the Negotiation watcher can react.
                    Game.Player.Money -= amountOwedToDrivers[driverForSettlement].Value;
                    Game.Player.Character.PlayAmbientSpeech("GENERIC_WHATEVER");
                    driverForSettlement.Money += amountOwedToDrivers[driverForSettlement].Value;
                    amountOwedToDrivers[driverForSettlement] = -1;
                }                    
            }

            // Runs before the driving check, so cleanup continues while the player is on foot
            // paying a driver.
            dictionariesCleaner.Update();

            // Collision detection runs only while the player is in a vehicle and is its driver.
            if (!Game.Player.Character.IsInVehicle() || Game.Player.Character != Game.Player.Character.CurrentVehicle.Driver) return;

            if (!hasCheckedForCollision)
            {
                Ped playerPed = Game.Player.Character;
                if (!playerPed.IsInVehicle()) return;

                if (CheckForVehicleCollision(playerPed))
                {
                    Vehicle collidedVehicle = GetCollidedVehicle(playerPed);
                    // Only a civilian driver qualifies: not the player, not a combat enemy, not in
                    // the COP relationship group, and not a gang member.
                    if (collidedVehicle != null && collidedVehicle.Driver != null && collidedVehicle.Driver != Game.Player.Character && !Combat.Enemies.Any(e => e.Actor == collidedVehicle.Driver) && collidedVehicle.Driver.RelationshipGroup != SafeNative.Call<int>(Hash.GET_HASH_KEY, "COP") && !GangData.IsPedGangMember(collidedVehicle.Driver))
                    {
                        // A nearly still player car struck by a moving one is treated as the other
                        // driver's fault. Example: player at 0.5 m/s and the other car at 8 m/s
                        // returns with no report.
                        if (playerPed.CurrentVehicle.Velocity.Length() < 1.0f && collidedVehicle.Velocity.Length() > 1.0f)
                        {
                            return;
                        }
                        
                        // At most two drivers can be in an accident at once. A slot is freed only
                        // when CleanDictionaries drops a dead, missing or fleeing driver.
                        if (driversInAction.Count >= 2) return;
                        
                        if (!pedChances.ContainsKey(collidedVehicle.Driver))
                        {
                            // Next(1, 100) yields 1 to 99; upper bound is exclusive.
                            var chance = randomGenerator.Next(1, 100);

                            pedChances[collidedVehicle.Driver] = chance;
                        }

                        // Example: with a report chance of 30, a roll of 45 returns here, and so
                        // does every later contact with that driver; a roll of 20 continues.
                        if (pedChances[collidedVehicle.Driver] > Config.General.TrafficAccidentReportChance) return;

                        TriggerDriverActions(collidedVehicle.Driver, collidedVehicle);
                    }
                }
            }
        }

        /// <summary>
        /// Return if the distance between the player and an npc vehicle is under 50 meters
        /// </summary>
        /// <param name="vehicle">The target vehicle</param>
        /// <returns>If the distance between the player and an npc vehicle is less than 50 meters</returns>
        private bool IsAllowedToProceed(Vehicle vehicle) => vehicle.Position.DistanceTo(Game.Player.Character.Position) < 50.0f;

        /// <summary>
        /// Scans vehicles within 10 m and returns true on the first one the player's vehicle
        /// touches, also recording which side of that vehicle was hit for its driver.
        /// </summary>
        private bool CheckForVehicleCollision(Ped playerPed)
        {
            float radius = 10.0f;
            Vehicle[] nearbyVehicles = World.GetNearbyVehicles(playerPed.Position, radius);
            foreach (Vehicle vehicle in nearbyVehicles)
            {
                // A single missing entry, or the player no longer having a vehicle, ends the whole
                // scan with false instead of skipping that entry.
                if (vehicle == null || !vehicle.Exists() || playerPed == null || !playerPed.Exists() || playerPed.CurrentVehicle == null || !playerPed.CurrentVehicle.Exists()) return false;

                // The native is given the other vehicle's model rather than the vehicle itself,
                // and the other vehicle must be under 0.3 throttle to count.
                if (SafeNative.Call<bool>(Hash.IS_ENTITY_TOUCHING_MODEL, playerPed.CurrentVehicle, vehicle.Model) && vehicle.Throttle < 0.3f)
                {
                    if (vehicle.Driver != null && !collisionPoints.ContainsKey(vehicle.Driver))
                    {
                        var side = DetermineCollisionSide(vehicle, playerPed.CurrentVehicle);
                        DebugService.Log($"[TrafficAccManager] Collision side: {side}", null, true);

                        collisionPoints[vehicle.Driver] = side;
                    }
                         
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Projects the NPC-to-player offset onto the NPC car's forward and right axes in the
        /// ground plane; the larger projection names the first word. Example: car facing +Y, offset
        /// (1, 3) gives forward 3 and right 1, so "front-right"; offset (-3, -1) gives forward -1
        /// and right -3, so "left-rear".
        /// </summary>
        private string DetermineCollisionSide(Vehicle npcVehicle, Vehicle playerVehicle)
        {
            Vector3 offset = playerVehicle.Position - npcVehicle.Position;
            Vector2 offset2D = new Vector2(offset.X, offset.Y);
            Vector2 forward2D = new Vector2(npcVehicle.ForwardVector.X, npcVehicle.ForwardVector.Y);
            Vector2 right2D = new Vector2(npcVehicle.RightVector.X, npcVehicle.RightVector.Y);

            float forwardDot = Vector2.Dot(offset2D, forward2D);
            float rightDot = Vector2.Dot(offset2D, right2D);

            bool isFront = forwardDot > 0.0f;
            bool isRight = rightDot > 0.0f;

            // On equal magnitudes the side branch wins, and a projection of exactly zero counts as
            // rear or left.
            if (Math.Abs(forwardDot) > Math.Abs(rightDot))
            {
                if (isFront) return isRight ? "front-right" : "front-left";

                return isRight ? "rear-right" : "rear-left";
            }

            if (isRight) return isFront ? "right-front" : "right-rear";

            return isFront ? "left-front" : "left-rear";
        }

        /// <summary>
        /// Looks again within a wider 20 m with IsTouching and returns the first touching vehicle
        /// in array order, or null if none touches.
        /// </summary>
        private Vehicle GetCollidedVehicle(Ped playerPed)
        {
            float radius = 20.0f;
            Vehicle[] nearbyVehicles = World.GetNearbyVehicles(playerPed.Position, radius);
            foreach (Vehicle vehicle in nearbyVehicles)
            {
                if (playerPed.CurrentVehicle.IsTouching(vehicle))
                {
                    return vehicle;
                }
            }
            return null;
        }

        private void TriggerDriverActions(Ped driver, Vehicle vehicle)
        {
            // A driver already holding a stage, finished or not, is never started a second time.
            if (driversInAction.ContainsKey(driver)) return;

            if (!Prerequisites(driver, vehicle)) return;

            // Integer halving of the report chance. Example: chance 30 gives 15, so rolls 1 to 15
            // lead to a demand for money and 16 to 30 lead straight to calling the police.
            bool goesThroughNegotiation = pedChances[driver] <= (Config.General.TrafficAccidentReportChance / 2);

            string helpText = "A driver is about to report an accident!";

            // The notice and blip wait 500 ms and re-check that the driver is alive, present and
            // not fleeing.
            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () => 
            {
                if (driver.Exists() && !driver.IsFleeing && !driver.IsDead)
                {
                    if (!Config.General.DisableNotifications) Screen.ShowHelpText(helpText, 5000, false, false);

                    new AttentionBlip(driver, 0.6f, 1);
                }
            }));

            // This assignment starts the chain: each polling event below waits for its own stage,
            // and its handler writes the next stage.
            driversInAction[driver] = AccidentStage.ExitingVehicle;
            driver.SetConfigFlag(64, false);
            // Clears the driver's current tasks before the scripted ones are given.
            driver.Task.ClearAll();

            driver.PlayAmbientSpeech("GENERIC_CURSE_HIGH");
            vehicle.IsLeftIndicatorLightOn = true;
            vehicle.IsRightIndicatorLightOn = true; // These need to be added before the car malfunctions

            // Every stage watcher is registered now, in one go; each waits while the driver is not
            // at its stage, and the last argument is its polling period in ms.
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                    () => GetAccidentStage(driver) != AccidentStage.ExitingVehicle,
                    () => { },
                    () =>
                    {
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
                        {
                            // If the check fails, the stage stays at ExitingVehicle and the chain
                            // stops here, while Prerequisites has already made the car usable
                            // again.
                            if (!Prerequisites(driver, vehicle))return;

                            driver.Task.LeaveVehicle();
                            vehicle.IsEngineRunning = true;
                            vehicle.IsLeftIndicatorLightOn = true;
                            vehicle.IsRightIndicatorLightOn = true;
                            // Keeps the car at the scene while the driver is out;
                            // ReturningToVehicle reverses this and the lock.
                            vehicle.IsDriveable = false;
                            vehicle.LockStatus = VehicleLockStatus.Locked; // Prevent the player from getting inside the vehicle
                            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
                            {
                                driversInAction[driver] = AccidentStage.Cursing;
                            }));
                        }));
                    },
                    1000));

            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => GetAccidentStage(driver) != AccidentStage.Cursing,
                () => { },
                () =>
                {
                    if (!Prerequisites(driver, vehicle)) return;

                    vehicle.IsEngineRunning = true;
                    vehicle.IsLeftIndicatorLightOn = true;
                    vehicle.IsRightIndicatorLightOn = true;

                    // The gesture holds its last frame until the next task replaces it.
                    driver.Task.PlayAnimation("gestures@m@standing@casual", "gesture_damn", 8.0f, -1, AnimationFlags.StayInEndFrame);
                    driver.PlayAmbientSpeech("GENERIC_CURSE_HIGH");

                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1500, () =>
                    {
                        driversInAction[driver] = AccidentStage.GoingToCollisionPoint;
                    }));
                }, 
                1000));

            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => GetAccidentStage(driver) != AccidentStage.GoingToCollisionPoint,
                () => { },
                () =>
                {
                    if (!Prerequisites(driver, vehicle)) return;
                    
                    // If no side was recorded, the point is where the driver stands and the
                    // driver is not given a run task.
                    var colPoint = driver.Position;
                    if (collisionPoints.ContainsKey(driver))
                    {
                        // The inspection point is then moved to a random spot within 2 m, so the
                        // driver does not always stand on the exact offset.
                        colPoint = GetInspectionPoint(vehicle, collisionPoints[driver]).Around(2.0f);
                        driver.Task.RunTo(colPoint);
                    }

                    // Polled every 100 ms until the driver is within 2 m of the chosen point.
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => driver.Position.DistanceTo(colPoint) >= 2.0f,
                        () => 
                        {
                            // If the driver stops running before arriving within 2 m, the run
                            // is reissued.
                            if(!driver.IsRunning) driver.Task.RunTo(colPoint);
                        },
                        () =>
                        {
                            // Arrival turns the driver toward the car and hands off to the facing
                            // stage, whose handler turns again and waits 1300 ms.
                            driver.Task.TurnTo(vehicle);
                            driversInAction[driver] = AccidentStage.FacingCollisionPoint;
                        },
                        100));
                },
                1000));

            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => GetAccidentStage(driver) != AccidentStage.FacingCollisionPoint,
                () => { },
                () =>
                {
                    if (!Prerequisites(driver, vehicle)) return;
                    
                    driver.Task.TurnTo(vehicle);

                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1300, () =>
                    {
                        driversInAction[driver] = AccidentStage.CollisionPointAction;
                    }));
                },
                1000));

            string action = "";
            
            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => GetAccidentStage(driver) != AccidentStage.CollisionPointAction,
                () => { },
                () =>
                {
                    if (!Prerequisites(driver, vehicle)) return;

                    if (!actionChances.ContainsKey(driver))
                    {
                        var chance = randomGenerator.Next(1, 100);

                        actionChances[driver] = chance;
                    }
                    
                    // Uses the negotiation choice made when the accident started, not a new roll.
                    var nextStage = goesThroughNegotiation ? AccidentStage.Negotiation : AccidentStage.CallingCops;

                    // Example: a roll of 20 picks Bend for 2500 ms, 50 picks Film for 3500 ms, 80
                    // picks Standing for 2500 ms.
                    if (actionChances[driver] <= 33)
                    {
                        action = "Bend";

                        string anim = "anim@amb@inspect@stand@male_a@base";
                        string base_anim = "base";

                        driver.Task.PlayAnimation(anim, base_anim, 4.0f, 2000, AnimationFlags.None);
                        
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2500, () =>
                        {
                            driversInAction[driver] = nextStage;
                        }));
                    }
                    else if (actionChances[driver] <= 66)
                    {
                        action = "Film";

                        driver.Task.StartScenario("WORLD_HUMAN_MOBILE_FILM_SHOCKING", driver.Heading);

                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(3500, () =>
                        {
                            driversInAction[driver] = nextStage;
                        }));
                    }
                    else
                    {
                        action = "Standing";

                        driver.Task.StartScenario("WORLD_HUMAN_BUM_STANDING", driver.Heading);

                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2500, () =>
                        {
                            driversInAction[driver] = nextStage;
                        }));
                    }
                    
                    driver.PlayAmbientSpeech("CRASH_GENERIC");
                },
                1000));

            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => GetAccidentStage(driver) != AccidentStage.Negotiation,
                () => { },
                () =>
                {
                    if (!Prerequisites(driver, vehicle)) return;

                    // Demand is 100 to 1999, as the upper bound is exclusive.
                    int owedMoney = randomGenerator.Next(100, 2000);

                    amountOwedToDrivers[driver] = owedMoney;
                    driver.SetConfigFlag(329, true);
                    Screen.ShowSubtitle("My ride! You're either paying or I'm calling the cops!", 2500);
                    driver.PlayAmbientSpeech("CRASH_GENERIC");
                    driver.PlayAmbientSpeech("GENERIC_INSULT_MED");
                    Screen.ShowHelpText("Approach the driver to pay off");

                    // After 500 ms tasks are cleared; 500 ms later the driver turns to face the
                    // player, and 1500 ms after the clear they are told to stand still
                    // indefinitely.
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
                    {
                        driver.Task.ClearAll();
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
                        {
                            if (driver == null || !driver.Exists() || Game.Player.Character == null || !Game.Player.Character.Exists()) return;
                            SafeNative.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, driver, Game.Player.Character);
                        }));
                        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(1500, () =>
                        {
                            driver.Task.StandStill(-1);
                        }));
                    }));

                    // Fires once the player first comes within 3 m, showing the pay prompt only if
                    // the driver is still negotiating.
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => Game.Player.Character.Position.DistanceTo(driver.Position) >= 3.0f,
                        () => { },
                        () =>
                        {
                            if(GetAccidentStage(driver) == AccidentStage.Negotiation)
                            {
                                if (!Prerequisites(driver, vehicle)) return;

                                Screen.ShowHelpText($"Press ~INPUT_CONTEXT~ to pay ${amountOwedToDrivers[driver]}", 3000);
                            }
                        },
                        1000));
                    // Waits for Process to write -1 after the player pays; the amount is already
                    // stored, so the entry is never missing here.
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => GetAmountOwedToDriver(driver) != -1,
                        () => { },
                        () =>
                        {
                            if(GetAccidentStage(driver) == AccidentStage.Negotiation)
                            {
                                if (!Prerequisites(driver, vehicle)) return;

                                // Reads the player's money after Process deducted the demand, so a
                                // player left at zero or below gets the angry line instead of
                                // thanks.
                                if (Game.Player.Money <= 0)
                                {
                                    driver.PlayAmbientSpeech("GENERIC_WHATEVER");
                                    Screen.ShowSubtitle($"Are you kidding me?! Get the hell out of here!", 2500);
                                }
                                else
                                {
                                    driver.PlayAmbientSpeech("GENERIC_THANKS");
                                    Screen.ShowSubtitle($"That should cover things", 2500);
                                }                                
                                driver.SetConfigFlag(329, false);
                                // Two seconds after payment the driver moves on to
                                // ReturningToVehicle.
                                GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, () =>
                                {
                                    driversInAction[driver] = AccidentStage.ReturningToVehicle;
                                }));  
                            }
                        },
                        1000));
                    // Waits while the player stays within 25 m; walking farther away while still
                    // negotiating switches the driver to CallingCops.
                    GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                        () => Game.Player.Character.Position.DistanceTo(driver.Position) <= 25.0f,
                        () => { },
                        () =>
                        {
                            if(GetAccidentStage(driver) == AccidentStage.Negotiation)
                            {
                                if (!Prerequisites(driver, vehicle)) return;

                                driver.PlayAmbientSpeech("GENERIC_INSULT_MED");
                                Screen.ShowSubtitle($"That's it! You've asked for it", 2500);
                                driversInAction[driver] = AccidentStage.CallingCops;
                            }
                        },
                        1000));
                },
                1000));

            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => GetAccidentStage(driver) != AccidentStage.CallingCops,
                () => { },
                () =>
                {
                    if (!Prerequisites(driver, vehicle)) return;

                    // The phone task starts at once, speech follows after 500 ms, and the stage
                    // moves to ReturningToVehicle after 2000 ms.
                    driver.Task.UseMobilePhone();

                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
                    {
                        driver.PlayAmbientSpeech("PHONE_CALL_COPS");
                        Game.Player.Character.PlayAmbientSpeech("GENERIC_INSULT_MED");
                    }));

                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(2000, () =>
                    {
                        driversInAction[driver] = AccidentStage.ReturningToVehicle;
                    }));

                    // Runs on its own timer, so the wanted level can be raised after the driver
                    // has started returning. It is raised to 1 only if the player has none, the
                    // car still exists and it is within 50 m.
                    GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(7000, () =>
                    {
                        if (driver.Exists() && !driver.IsFleeing && !driver.IsDead)
                        {
                            if (vehicle.Exists() && IsAllowedToProceed(vehicle))
                            {
                                if (Game.Player.WantedLevel == 0 && driver.Exists() && !driver.IsDead)
                                {
                                    Game.Player.WantedLevel = 1;
                                }
                            }
                        }
                    }));
                },
                1000)
            );

            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                () => GetAccidentStage(driver) != AccidentStage.ReturningToVehicle,
                () => { },
                () =>
                {
                    if (!Prerequisites(driver, vehicle)) return;

                    // Undoes the lock and immobilisation from the exit stage before the driver is
                    // told to re-enter.
                    vehicle.LockStatus = VehicleLockStatus.Unlocked;
                    vehicle.IsDriveable = true;
                    driver.Task.EnterVehicle(vehicle, VehicleSeat.Driver);

                    // Removes the attention blip; the driver keeps the ReturningToVehicle stage,
                    // which blocks a new accident with them.
                    Blip blip = driver.AttachedBlip;

                    if (blip != null && blip.Exists())
                    {
                        blip.Delete();
                    }
                },
                1000));
        }

        /// <summary>
        /// Return the amount of money owed to a driver (reported of an accident).
        /// </summary>
        /// <param name="driver">Ped as the driver of the vehicle.</param>
        /// <returns>Amount owed to the driver. Returns -1 if the driver has already been honored.</returns>
        private int? GetAmountOwedToDriver(Ped driver)
        {
            // Null means no debt was ever recorded; -1 means paid; any other value is still owed.
            if (amountOwedToDrivers.TryGetValue(driver, out int? value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Return the stage of accident the driver is at.
        /// </summary>
        /// <param name="driver">Ped as the driver of the vehicle.</param>
        /// <returns>Stage the driver is at, null if they are not in the dictionary.</returns>
        private AccidentStage? GetAccidentStage(Ped driver)
        {
            if (driversInAction.TryGetValue(driver, out AccidentStage? value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Return true if the driver exists, is not fleeing and is not dead. If the vehicle is given, also check if it exists and it satisfies condition to proceed.
        /// </summary>
        /// <param name="driver">Ped as the driver of the vehicle.</param>
        /// <param name="vehicle">Vehicle that has collided with the player.</param>
        /// <returns>True if the requirements are met.</returns>
        private bool Prerequisites(Ped driver, Vehicle vehicle = null)
        {
            // Every check also polls the cleaner, so a dead or fleeing driver can be dropped as
            // soon as a stage handler runs.
            dictionariesCleaner.Update();

            bool condition = driver.Exists() && !driver.IsFleeing && !driver.IsDead;

            if (vehicle != null)
            {
                // With a vehicle, the car must still exist and be under 50 m from the player.
                condition = condition && vehicle.Exists() && IsAllowedToProceed(vehicle);
            }

            // Aiming at the driver makes them flee and fails the check, and the car is made usable
            // again. CleanDictionaries then drops the fleeing driver, which ends the accident.
            if (condition && Game.Player != null && Game.Player.Character != null && Game.Player.Character.Exists() && driver != null && driver.Exists() && SafeNative.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player, driver))
            {
                driver.Task.ClearAll();
                driver.Task.ReactAndFlee(Game.Player.Character);
                if (vehicle != null)
                {
                    vehicle.LockStatus = VehicleLockStatus.Unlocked;
                    vehicle.IsDriveable = true;
                }

                return false;
            }
            else if (!condition && vehicle != null)
            {
                // Any failed check with a vehicle releases the car, so the driver is never left
                // with it locked and immobile.
                vehicle.LockStatus = VehicleLockStatus.Unlocked;
                vehicle.IsDriveable = true;
            }
            return condition;
        }

        /// <summary>
        /// Returns a point beside the vehicle by adding or subtracting its forward and right
        /// vectors to its position, chosen by the side name; the caller then jitters it by 2 m.
        /// </summary>
        private Vector3 GetInspectionPoint(Vehicle vehicle, string collisionSide)
        {
            if (vehicle == null)
            {
                // If no vehicle is provided, return the player's position as a fallback
                return Game.Player.Character.Position;
            }

            // Get vehicle's forward and right vectors
            Vector3 forwardVector = vehicle.ForwardVector;
            Vector3 rightVector = vehicle.RightVector;

            // Determine inspection point based on collision side
            switch (collisionSide)
            {
                case "front":
                    return vehicle.Position + forwardVector;

                case "back":
                    return vehicle.Position - forwardVector;

                case "left":
                    return vehicle.Position - rightVector;

                case "right":
                    return vehicle.Position + rightVector;

                case "front-right":
                    // Word order only records which axis dominated, so "front-right" and
                    // "right-front" yield the same point, and likewise for the other pairs.
                    return vehicle.Position + forwardVector + rightVector;

                case "front-left":
                    return vehicle.Position + forwardVector - rightVector;

                case "rear-right":
                    return vehicle.Position - forwardVector + rightVector;

                case "rear-left":
                    return vehicle.Position - forwardVector - rightVector;

                case "right-front":
                    return vehicle.Position + forwardVector + rightVector;

                case "right-rear":
                    return vehicle.Position - forwardVector + rightVector;

                case "left-front":
                    return vehicle.Position + forwardVector - rightVector;

                case "left-rear":
                    return vehicle.Position - forwardVector - rightVector;

                default:
                    return vehicle.Position; // Fallback to the center if direction is unknown
            }
        }

        private void CleanDictionaries()
        {
            // Iterates over a copy of the keys so entries can be removed during the loop.
            foreach (Ped ped in driversInAction.Keys.ToHashSet())
            {
                // Only here is a driver's stage dropped, and only for a dead, missing or fleeing
                // driver; the blip is deleted first because it is read from the ped.
                if (ped.IsDead || !ped.Exists() || ped.IsFleeing)
                {
                    Blip blip = ped.AttachedBlip;

                    if (blip != null && blip.Exists())
                    {
                        blip.Delete();
                    }

                    driversInAction.Remove(ped);
                }
            }

            // The remaining dictionaries drop only peds that no longer exist, so a living driver
            // keeps their rolls, side and debt across accidents.
            foreach (Ped ped in pedChances.Keys.ToHashSet())
            {
                if (!ped.Exists())
                {
                    pedChances.Remove(ped);
                }
            }

            foreach (Ped ped in actionChances.Keys.ToHashSet())
            {
                if (!ped.Exists())
                {
                    actionChances.Remove(ped);
                }
            }

            foreach (Ped ped in collisionPoints.Keys.ToHashSet())
            {
                if (!ped.Exists())
                {
                    collisionPoints.Remove(ped);
                }
            }

            foreach (Ped ped in amountOwedToDrivers.Keys.ToHashSet())
            {
                if (!ped.Exists())
                {
                    amountOwedToDrivers.Remove(ped);
                }
            }
        }
        //ExitingVehicle, Cursing, GoingToCollisionPoint, FacingCollisionPoint, CollisionPointAction, Negotiation, CallingCops, ReturningToVehicle
        private enum AccidentStage
        {
            /// <summary>
            /// Stages run in this order, except that CollisionPointAction goes to Negotiation or
            /// CallingCops, and Negotiation ends in ReturningToVehicle after payment or CallingCops
            /// when the player walks away.
            /// </summary>
            ExitingVehicle,
            Cursing,
            GoingToCollisionPoint,
            FacingCollisionPoint,
            CollisionPointAction,
            Negotiation,
            CallingCops,
            ReturningToVehicle,
        }
    }
}
