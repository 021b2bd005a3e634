/*
 * Keeps a set of peds that are fighting the player and moves each one through combat, lost-visual,
 * search, flee and death handling on every call to Track. Track first runs three periodic jobs
 * (orphaned blip removal, a refresh of the cached suitable peds, vehicle blip cleanup) and the
 * noise and sight alerts. It then walks the cached peds, adds new attackers and fresh
 * reinforcements, and drops enemies that die, flee, lose their IsEnemy flag or run out of search
 * time. The state they share is the Enemies set, the last known player position, the last "made"
 * player vehicle and an alert timestamp that allows one alert per 4000 ms of game time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public static class Combat
{
    public static HashSet<Enemy> Enemies = new HashSet<Enemy>();
    /// <summary>
    /// Peds that passed Enemy.IsSuitable at the last refresh. Track walks only this set, so a new
    /// ped is seen only after UpdateWorldPeds runs again.
    /// </summary>
    private static HashSet<Ped> WorldPedsCache = new HashSet<Ped>();
    /// <summary>
    /// Set as a side effect by AnyEnemyHasVisualContactWithPlayer to the first enemy found that can
    /// see the player. It is not cleared when nobody can see the player.
    /// </summary>
    private static Enemy ContactEnemy = null;
    /// <summary>
    /// Updated whenever an enemy sees the player or an alert fires, and handed to PlayerSearchTick
    /// as the place to search.
    /// </summary>
    private static Vector3 LastKnownPlayerLocation;
    private static PeriodicExecutor PeriodicWorldPedsUpdater = new PeriodicExecutor(UpdateWorldPeds, 2000);
    private static PeriodicExecutor VehicleBlipsCleaner = new PeriodicExecutor(CleanVehicleBlips, 2000);
    /// <summary>
    /// NoiseAlert divides by this and multiplies by MaxAlertDistance. Both are 15, so the alert
    /// radius in metres equals the raw noise level.
    /// </summary>
    private const float MaxNoiseLevel = 15.0f;
    private const float MaxAlertDistance = 15.0f;
    /// <summary>
    /// -1 means no alert has fired yet, and CanEnemiesBeAlerted treats it as always allowed.
    /// </summary>
    private static int LastAlertTime = -1;
    private static HashSet<Vehicle> VehiclesWithBlips = new HashSet<Vehicle>();
    /// <summary>
    /// The player vehicle that enemies are counted as having seen. A vehicle the player switches to
    /// after this is "unmade" until an enemy spots it.
    /// </summary>
    private static Vehicle LastMadePlayerVehicle = null;
    private static PeriodicExecutor orphanedBlipsCleaner = new PeriodicExecutor(RemoveOrphanedBlips, 5000);
    /// <summary>
    /// Deletes blips with the enemy sprite or sprite 472 whose entity is null, gone or dead. These
    /// are blips that were left behind when their ped was removed.
    /// </summary>
    private static void RemoveOrphanedBlips()
    {
        foreach (Blip blip in World.GetAllBlips())
        {
            if (blip.Exists() && (blip.Sprite == BlipSprite.Enemy || (int)blip.Sprite == 472) && (blip.Entity == null || !blip.Entity.Exists() || blip.Entity.IsDead))
            {
                DebugService.Log("[OrphanedBlipsCleaner] Found orphaned blip, removing...");
                blip.Delete();
            }
        }
    }

    /// <summary>
    /// The per-tick entry point. The periodic jobs and alerts run before the ped loop, so the loop
    /// sees this tick's alert state and LastKnownPlayerLocation.
    /// </summary>
    public static void Track()
    {
        orphanedBlipsCleaner.Update();
        if (Config.NpcCombat.ReinforcementsEnabled) ReinforcementsManager.Process(Enemies);
        PeriodicWorldPedsUpdater.Update();
        VehicleBlipsCleaner.Update();
        AlertEnemiesIfPossible();
        foreach (Ped ped in WorldPedsCache)
        {
            Enemy enemyInstance = EnemyLookup(ped);

            // Once Enemies reaches ProcessedNpcLimit, untracked peds are skipped, but tracked
            // enemies are still processed.
            if(enemyInstance == null && !(Enemies.Count() < Config.General.ProcessedNpcLimit))
                continue;
            if (ped.IsInCombatAgainst(Game.Player.Character) || enemyInstance != null || ped.GetCustomDataAsBool("FreshReinforcement"))
            {
                if (enemyInstance != null)
                {
                    enemyInstance.UpdatePersistence();

                    // Works out to "fleeing or in the Flee state". The ally count tells Flee how
                    // many of the same gang are still tracked.
                    if (enemyInstance.Actor.IsFleeing || !enemyInstance.Actor.IsFleeing && enemyInstance.State == Enemy.ActionState.Flee)
                    {
                        enemyInstance.Flee(AlliesToEnemy(enemyInstance).Count());
                        Enemies.Remove(enemyInstance);
                        continue;
                    }

                    if (!enemyInstance.Actor.GetCustomDataAsBool("IsEnemy"))
                    {
                        Enemies.Remove(enemyInstance);
                        continue;
                    }

                    if (enemyInstance.Actor.IsDead)
                    {
                        enemyInstance.Release();
                        Enemies.Remove(enemyInstance);

                        // A kill by the player alerts the others only within 1000 ms of the death,
                        // only if it was not a stealth kill, and only if the shot was unsilenced
                        // or some enemy can see the player.
                        if (CanEnemiesBeAlerted())
                        {
                            if(!enemyInstance.Actor.WasKilledByStealth && enemyInstance.Actor.Killer == Game.Player.Character)
                            {
                                if (Game.GameTime - enemyInstance.Actor.TimeOfDeath <= 1000)
                                {
                                    if (!SafeNative.Call<bool>(Hash.IS_PED_CURRENT_WEAPON_SILENCED, Game.Player.Character) || AnyEnemyHasVisualContactWithPlayer())
                                        NotifyEnemies(enemyInstance, EnemiesAlertCause.Death);
                                }
                            }
                        }
                        continue;
                    }

                    if (enemyInstance.State == Enemy.ActionState.Flee || ped.IsFleeing)
                    {
                        Enemies.Remove(enemyInstance);
                        continue;
                    }

                    enemyInstance.TrackFightOrFlight(AnyEnemyHasVisualContactWithPlayer());
                    if (enemyInstance.State == Enemy.ActionState.Search)
                    {
                        // The callback lets the search tick raise a sight alert itself when this
                        // enemy spots the player.
                        enemyInstance.PlayerSearchTick(LastKnownPlayerLocation, CanEnemiesBeAlerted(), PlayerVehicleHasBeenMade(enemyInstance.Actor), () =>
                        {
                            NotifyEnemies(enemyInstance, EnemiesAlertCause.Sight);
                        });
                        // SearchTime is the game time the search started. For example, a 30 s
                        // duration gives a timeout at 30000 ms elapsed.
                        bool searchTimeout = Game.GameTime - enemyInstance.SearchTime >= Config.EnemiesSearch.SearchDurationSeconds * 1000;
                        // Starts blip flashing when 5 seconds or fewer are left. For example, a 30
                        // s duration with 26000 ms elapsed gives 30 - 26 = 4, so flashing starts.
                        if (enemyInstance.SearchTime != -1 && enemyInstance.State == Enemy.ActionState.Search && (Config.EnemiesSearch.SearchDurationSeconds - (Game.GameTime - enemyInstance.SearchTime) / 1000) <= 5)
                        {
                            // The key is built from the ped handle, so Ensure gets one key per
                            // ped.
                            string key = $"flash:{enemyInstance.Actor.Handle}";
                            DebugService.Log("[Flashing] Search time is less then 5 seconds", enemyInstance.Actor);

                            GlobalAsync.Ensure(key, () =>
                            {
                                // The event lasts as long as any enemy is still searching. Its end
                                // callback then restores the blip.
                                bool Condition() => Enemies.Any(e => e.State == Enemy.ActionState.Search);

                                Action onStart = () =>
                                {
                                    // The SearchAboutToEnd flag stops the flash settings from
                                    // being applied again after the first start.
                                    if (enemyInstance.Actor.GetCustomDataAsBool("SearchAboutToEnd"))
                                        return;

                                    foreach (Blip blip in enemyInstance.Actor.AttachedBlips)
                                    {
                                        if (blip != null && blip.Sprite == ImmersifyII.EnemyBlipSprite)
                                        {
                                            blip.FlashInterval = 300;
                                            // A 5000 ms flash matches the 5-second warning window
                                            // that triggers it.
                                            blip.FlashTimeLeft = 5000;
                                            blip.Alpha = 250;
                                            enemyInstance.Actor.SetCustomData("SearchAboutToEnd", true);
                                        }
                                    }
                                };

                                Action onEnd = () =>
                                {
                                    if (!enemyInstance.Actor.GetCustomDataAsBool("SearchAboutToEnd"))
                                        return;

                                    foreach (Blip blip in enemyInstance.Actor.AttachedBlips)
                                    {
                                        if (blip != null && blip.Sprite == ImmersifyII.EnemyBlipSprite)
                                        {
                                            blip.IsFlashing = false;
                                            blip.FlashTimeLeft = 0;
                                            blip.Alpha = 250;
                                        }
                                    }
                                    // Clearing the flag lets a later search flash the blip again.
                                    enemyInstance.Actor.SetCustomData("SearchAboutToEnd", false);
                                };

                                return new ContinuousAsyncEvent(Condition, onStart, onEnd, 250, key);
                            });
                        }
                        // A timed-out enemy is released only while no enemy can see the player.
                        // Otherwise it stays in Search and is checked again next tick.
                        if (searchTimeout && !AnyEnemyHasVisualContactWithPlayer())
                        {
                            DebugService.Log("[EnemiesProcessor] Search condition is true (no search time left), reseting NPC state!", enemyInstance.Actor);

                            // Only the enemy that comes last in the set's order releases the whole
                            // searching group. Reinforcements are suppressed meanwhile, so
                            // releasing them does not bring in new ones.
                            if(Enemies.ToHashSet().LastOrDefault(e => e.State == Enemy.ActionState.Search) == enemyInstance)
                            {
                                ReinforcementsManager.Suppress = true;
                                // The Where result is copied into its own set, so enemies can be
                                // removed from Enemies inside the loop.
                                foreach (Enemy e in Enemies.Where(e => e.State == Enemy.ActionState.Search).ToHashSet())
                                {
                                    e.Release();
                                    Enemies.Remove(e);
                                }
                            }

                            enemyInstance.Release();
                            Enemies.Remove(enemyInstance);
                            ReinforcementsManager.Suppress = false;
                            continue;
                        }
                    }
                    else if (enemyInstance.State == Enemy.ActionState.LostVisual)
                    {
                        // 7 is the status of a fight task that has ended; only then does the ped
                        // get a new fight task against the player.
                        int taskStatus = SafeNative.Call<int>(Hash.GET_SCRIPT_TASK_STATUS, enemyInstance.Actor, 0x811E343Cu);
                        if (taskStatus == 7)
                        {
                            DebugService.Log($"[EnemiesProcessor] NPC HAS INVALID TASK!!! Native method: {taskStatus} (1 expected)", enemyInstance.Actor);

                            enemyInstance.Actor.Task.FightAgainst(Game.Player.Character);
                        }

                        // LastCombatTime is refreshed only while the enemy sees the player and is
                        // fighting. Once the gap passes PreciseSearchStartSeconds, the enemy
                        // switches to Search.
                        if ((Game.GameTime - enemyInstance.LastCombatTime) / 1000 > Config.EnemiesSearch.PreciseSearchStartSeconds)
                        {
                            DebugService.Log($"[EnemiesProcessor] NPC has lost visual {Config.EnemiesSearch.PreciseSearchStartSeconds} seconds ago, adding to preciseSearchingNPCs", enemyInstance.Actor, true);
                            enemyInstance.SearchTime = Game.GameTime;
                            enemyInstance.State = Enemy.ActionState.Search;
                            // The line is spoken only when there are at least two enemies and no
                            // more than two of them are already speaking, so voices do not pile
                            // up.
                            if(Enemies.Count > 1 && !(Enemies.Count(e => e.Actor.IsAmbientSpeechPlaying) > 2))
                                enemyInstance.Actor.PlaySpeechWithDelayedQueue("SUSPECT_LOST", "SPEECH_PARAMS_FORCE");
                        }
                    }
                }
                else if (ped.IsInCombatAgainst(Game.Player.Character) || ped.GetCustomDataAsBool("FreshReinforcement"))
                {
                    // Dead, fleeing or distant attackers are never tracked.
                    if (ped.IsDead || ped.IsFleeing || ped.DistanceTo(Game.Player.Character) >= Config.NpcCombat.EnemiesPersistanceDistance)
                        continue;

                    if (ped.GetCustomDataAsBool("FreshReinforcement"))
                        DebugService.Log($"[EnemiesProcessor] Ped is fresh reinforcement, adding to enemyPeds!", ped);
                    else
                        DebugService.Log($"[EnemiesProcessor] Ped is fighting player, adding to enemyPeds!", ped, true);

                    Enemy enemyPed = new Enemy(ped);
                    Enemies.Add(enemyPed);

                    enemyPed.SetActiveCombat();
                    // Marks the ped so it is not used as a witness.
                    ped.SetCustomData("CanNotBeWitness", true);
                    if (ped.GetCustomDataAsBool("FreshReinforcement"))
                    {
                        // A reinforcement that arrives while others are searching joins the search
                        // instead of fighting straight away.
                        if(Enemies.Count(e => e.State == Enemy.ActionState.Search) > 0)
                        {
                            enemyPed.SearchTime = Game.GameTime;
                            enemyPed.State = Enemy.ActionState.Search;
                        }
                    }
                    // An attacker that sees the player when it is added counts the player's
                    // current vehicle as seen.
                    if (ped.CanSeePlayer())
                    {
                        UpdateLastMadePlayerVehicle();
                    }
                }

                // Non-searching living enemies that have dropped out of combat get their tasks
                // cleared and are sent back into active combat.
                if (enemyInstance != null && enemyInstance.State != Enemy.ActionState.Search && ped.IsAlive)
                {
                    if (!ped.IsInCombat)
                    {
                        ped.Task.ClearAll();
                        enemyInstance.SetActiveCombat();
                    }

                    if (enemyInstance.Actor.CanSeePlayer())
                    {
                        if (enemyInstance.Actor.IsInCombatAgainst(Game.Player.Character))
                        {
                            enemyInstance.LastCombatTime = Game.GameTime;
                        }
                    }
                }

                if (enemyInstance != null)
                {
                    enemyInstance.TrackBlipRotation();
                    // -1 means not yet rolled. The roll is kept, so the writhe decision is made
                    // once per enemy, on the next tick after the roll.
                    if (enemyInstance.WritheChance == -1)
                    {
                        enemyInstance.WritheChance = Util.RandomInt(1, 101);
                    }
                    else if (enemyInstance.WritheChance >= Config.NpcCombat.WritheIfLowHpChance)
                    {
                        // Rolls at or above WritheIfLowHpChance turn off writhing. Only lower
                        // rolls leave the ped able to writhe.
                        ped.CanWrithe = false;
                    }
                }
            }
        }
    }

    private static void UpdateLastMadePlayerVehicle()
    {
        if (Game.Player.Character.IsInVehicle() && LastMadePlayerVehicle != Game.Player.Character.CurrentVehicle)
        {
            DebugService.Log("UpdateLastMadePlayerVehicle: New player vehicle HAS BEEN MADE");
            LastMadePlayerVehicle = Game.Player.Character.CurrentVehicle;
        }
    }

    /// <summary>
    /// Same-gang tracked enemies, not counting the given one.
    /// </summary>
    private static HashSet<Enemy> AlliesToEnemy(Enemy enemy)
    {
        return Enemies.Where(ally => ally.Gang == enemy.Gang && ally != enemy).ToHashSet();
    }

    /// <summary>
    /// Returns false only when the player is in a vehicle that is not the recorded one and is more
    /// than 25 units from the ped. The ped then has not identified the new car.
    /// </summary>
    private static bool PlayerVehicleHasBeenMade(Ped ped)
    {
        if (!Game.Player.Character.IsInVehicle())
        {
            return true;
        }

        if (Game.Player.Character.CurrentVehicle == LastMadePlayerVehicle)
        {
            return true;
        }

        if (Game.Player.Character.CurrentVehicle.Position.DistanceTo(ped.Position) <= 25.0f)
        {
            DebugService.Log("New player vehicle HAS BEEN MADE - ped saw player!");
            LastMadePlayerVehicle = Game.Player.Character.CurrentVehicle;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces the cache with a new set and does not change the old one.
    /// </summary>
    private static void UpdateWorldPeds()
    {
        WorldPedsCache = World.GetAllPeds().Where((p) => Enemy.IsSuitable(p)).ToHashSet();
    }

    private static void AlertEnemiesIfPossible()
    {
        if (Enemies.Count == 0)
            return;

        NoiseAlert();
        VisualAlert();
    }

    /// <summary>
    /// Updates the last known position on any sighting, but alerts only when some enemy is
    /// searching. The speaker is the enemy that saw the player, or else any searching enemy.
    /// </summary>
    private static void VisualAlert()
    {
        if (!AnyEnemyHasVisualContactWithPlayer())
            return;

        LastKnownPlayerLocation = Game.Player.Character.Position;
        if (SearchingEnemies().Count > 0)
            NotifyEnemies(ContactEnemy ?? SearchingEnemies().First(), EnemiesAlertCause.Sight);
    }

    /// <summary>
    /// Works only while someone is searching and the alert cooldown has passed. For example, a
    /// noise level of 6 gives (6/15)*15 = 6 metres.
    /// </summary>
    private static void NoiseAlert()
    {

        if (SearchingEnemies().Count == 0 || !CanEnemiesBeAlerted())
            return;

        float noiseLevel = SafeNative.Call<float>(Hash.GET_PLAYER_CURRENT_STEALTH_NOISE, Game.Player);
        float AlertRadius = (noiseLevel / MaxNoiseLevel) * MaxAlertDistance;

        // With two or more searchers, any living enemy ped inside the radius triggers an alert
        // 1000 ms later. If that ped is not tracked, EnemyLookup returns null and every enemy is
        // alerted.
        if (Enemies.Count > 1 && SearchingEnemies().Count > 1)
        {
            HashSet<Ped> nearbyEnemies = World.GetNearbyPeds(Game.Player.Character, AlertRadius).Where(p => p.IsAlive && p.IsEnemy()).ToHashSet();
            if (nearbyEnemies.Count == 0) // noise is not enough for enemy to detect player, ignore
                return;

            GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(
                1000,
                () =>
                {
                    NotifyEnemies(EnemyLookup(nearbyEnemies.First()), EnemiesAlertCause.Noise);
                }
            ));

        }

        else if(Game.Player.Character.IsShooting && !SafeNative.Call<bool>(Hash.IS_PED_CURRENT_WEAPON_SILENCED, Game.Player.Character))
        {
            DebugService.Log("Player is shooting unsilenced weapon! Notifying!");

            NotifyEnemies(null, EnemiesAlertCause.Noise);
        }
    }

    public enum EnemiesAlertCause
    {
        Noise,
        Sight,
        Death
    }
    /// <summary>
    /// Does nothing during the 4000 ms cooldown. With a null enemy, or an enemy without a gang,
    /// every tracked enemy is put back into active combat; otherwise only its own gang is.
    /// </summary>
    private static void NotifyEnemies(Enemy enemy, EnemiesAlertCause cause)
    {
        if (!CanEnemiesBeAlerted())
            return;

        LastAlertTime = Game.GameTime;

        DebugService.Log($"Should play over there? enemy != null {enemy != null} Enemies.Count > 1: {Enemies.Count > 1} | Cause: {cause}");
        if (enemy != null && Enemies.Count > 1)
        {
            enemy.Actor.PlaySpeechWithDelayedQueue("SUSPECT_SPOTTED", "SPEECH_PARAMS_FORCE", "OVER_THERE", "GENERIC_INSULT_HIGH");
            DebugService.Log("Playing over there!");
        }

        LastKnownPlayerLocation = Game.Player.Character.Position;
        foreach (Enemy allyEnemy in Enemies)
        {
            if (enemy != null && enemy.Gang != null && allyEnemy.Gang != enemy.Gang)
            {
                DebugService.Log($"NOT Setting active combat!; enemy != null: {enemy != null}, enemy.Gang != null: {enemy.Gang != null},  allyEnemy.Gang != enemy.Gang {allyEnemy.Gang != enemy.Gang}");
                continue;
            }
            allyEnemy?.SetActiveCombat();
        }
    }

    private static HashSet<Enemy> SearchingEnemies()
    {
        return Enemies.Where(e => e.State == Enemy.ActionState.Search).ToHashSet();
    }

    /// <summary>
    /// For example, an alert at 10000 ms allows the next one only after 14000 ms.
    /// </summary>
    private static bool CanEnemiesBeAlerted()
    {
        return LastAlertTime == -1 || (Game.GameTime - LastAlertTime) > 4000;
    }

    /// <summary>
    /// Matches by handle, so a ped object for the same game ped finds its Enemy.
    /// </summary>
    private static Enemy EnemyLookup(Ped ped)
    {
        return Enemies.FirstOrDefault(e => e.ActorReference == ped.Handle);
    }

    private static void CleanVehicleBlips()
    {
        // Works over a copy of the set so vehicles can be removed while looping. A vehicle counts
        // as finished when it is gone, empty, destroyed or its driver is dead.
        foreach (Vehicle vehicle in VehiclesWithBlips.ToHashSet().Where(v => v == null || !v.Exists() || v.PassengerCount == 0 || v.IsConsideredDestroyed || (v.Driver != null && v.Driver.IsDead)))
        {
            VehiclesWithBlips.Remove(vehicle);
            vehicle.MarkAsNoLongerNeeded();
            foreach (Blip b in vehicle.AttachedBlips)
            {
                b.Alpha = 0;
                b.Delete();
            }
        }
    }

    private static bool AnyEnemyHasVisualContactWithPlayer()
    {
        foreach (Enemy enemy in Enemies)
        {
            if(enemy.Actor.CanSeePlayer())
            {
                ContactEnemy = enemy;
                return true;
            }
        }
        return false;
    }
}
