/*
 * Spawns gang reinforcements once a large enemy group has been cut down, and otherwise lets the
 * last survivors stay or flee. Process is meant to be called repeatedly with the current enemy
 * set: each call re-aims reinforcement drivers near the player, and once more than 10 seconds have
 * passed since the last completed check it reuses or rolls a backup chance, tracks the group size,
 * and chooses between spawning and a stay-or-flee pass. Spawning goes either on foot through
 * SpawnReinforcements or by car through SpawnReinforcementsInVehicle, which seats crews through
 * queued async callbacks. The static fields carry state between calls: the cached enemy set, the
 * rolled chance, the check and spawn times, and the drivers whose vehicles Process keeps steering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;

public static class ReinforcementsManager
{
    /// <summary>
    /// -1 means no roll yet; otherwise it holds a value from 1 to 99, since Random.Next excludes
    /// 100. That value stays fixed until Process sees an empty enemy set, so one fight keeps one
    /// verdict.
    /// </summary>
    private static int backupChance = -1;
    /// <summary>
    /// Game time in milliseconds of the last check that got past the empty-set and Suppress
    /// returns.
    /// </summary>
    private static int lastCheck = 0;
    /// <summary>
    /// Starts at 0, so the 60-second cooldown allows a first spawn only after game time passes
    /// 60000 ms; both spawn methods update it.
    /// </summary>
    private static int lastReinforcementSpawn = 0;
    /// <summary>
    /// Group size recorded while five or more enemies are streamed; reinforcements are considered
    /// only after this reached 5 and the group later fell to 3 or fewer.
    /// </summary>
    private static int initialEnemyPedsCount = 0;
    private static bool inCombat = false;
    /// <summary>
    /// When true, the periodic check returns early without touching the timer or the rolled chance.
    /// </summary>
    public static bool Suppress = false;
    /// <summary>
    /// Set the spawn and distance logic work from; Process replaces it with the caller's own set,
    /// so later Add calls go into that set.
    /// </summary>
    public static HashSet<Enemy> EnemiesCache = new HashSet<Enemy>();
    /// <summary>
    /// Maps reinforcement drivers to their vehicles; Process re-issues their drive task near the
    /// player and drops them once they are dead or out of a vehicle.
    /// </summary>
    private static Dictionary<Ped, Vehicle> enemyDrivers = new Dictionary<Ped, Vehicle>();


    public static void SetSuppress(bool suppress)
    {
        Suppress = suppress;
    }

    /// <summary>
    /// EnemiesStreamed is the live enemy set; its count drives every decision below, and when 1 to
    /// 3 are left it also becomes EnemiesCache.
    /// </summary>
    public static void Process(HashSet<Enemy> EnemiesStreamed)
    {


        // Heading of driving peds must be set each tick else as soon as they stop,
        //  they will start shuffling which looks weird
        foreach (var drivingGuy in enemyDrivers.Keys.ToHashSet())
        {
            // The loop walks a copy of the keys, so removing a driver here does not break the
            // enumeration.
            if (drivingGuy.IsDead || !drivingGuy.IsInVehicle())
            {
                enemyDrivers.Remove(drivingGuy);
                continue;
            }

            // Only drivers within 10 units of the player get a fresh drive to a point within 5
            // units of the player, with the same arguments used when they spawned.
            if (drivingGuy.Position.DistanceTo(Game.Player.Character.Position) <= 10)
            {
                drivingGuy.Task.DriveTo(
                    enemyDrivers[drivingGuy],
                    Game.Player.Character.Position.Around(5),
                    10,
                    50,
                    DrivingStyle.Rushed
                );
            }
        }

        // Example: with lastCheck at 20000, a call at 30500 runs the check, while a call at 29000
        // only does the driver pass above.
        if (Game.GameTime - lastCheck > 10000)
        {
            // An empty set resets the group size and the rolled chance, so the next fight rolls
            // again.
            if (EnemiesStreamed.Count() == 0)
            {
                //Storm of Immersions can happened that player joins situation with 1 enemy already
                //so this is needed to activate possibility of spawning more enemies

                initialEnemyPedsCount = 0;
                backupChance = -1;
                return;
            }
            else if (Suppress == true)
            {
                return;
            }
    

            var rnd = new Random();


            DebugService.PlainLog($"\n [BackupManager] Checking for backup... | initial: {initialEnemyPedsCount} " +
                $"| liveEnemyPeds.c: {EnemiesStreamed.Count()} " +
                $"| backupChance: {backupChance} ",
            true);

            if (backupChance == -1)
                backupChance = rnd.Next(1, 100);

            if (EnemiesStreamed.Count() < 5)
            {
                //keep the initial count while fewer than 5 enemies are left
            }
            else
            {
                // Example: 7 enemies set this to 7; as they die down to 4 the 7 is kept, and a
                // fresh wave of 5 overwrites it with 5.
                initialEnemyPedsCount = EnemiesStreamed.Count; //automatially resets
            }

            // The timer is only set here, so an empty list or Suppress retries on the next call
            // rather than waiting 10 seconds.
            lastCheck = Game.GameTime;

            // Example: a fight that starts with 3 enemies never reaches 5, so nothing below runs
            // for it.
            if (initialEnemyPedsCount >= 5)
            {
                if (EnemiesStreamed.Count() > 0)
                {
                    // Only 1 to 3 survivors of a group that once had 5 or more lead to either
                    // backup or the stay-or-flee pass.
                    if (EnemiesStreamed.Count() <= 3)
                    {
                        // Assigns the reference rather than a copy, so from here EnemiesCache and
                        // the caller's set are the same object.
                        EnemiesCache = EnemiesStreamed;

                        // Backup spawned less than a minute ago or backup chance insufficient
                        if (Game.GameTime - lastReinforcementSpawn <= 60000 || backupChance >= Config.NpcCombat.ReinforcementsSpawnChance)
                        {
                            var backupLogic = backupChance <= Config.NpcCombat.ReinforcementsSpawnChance ? "SUFFICIENT" : "INSUFFICIENT";
                            DebugService.Log(
                                $"\n [BackupManager] Cannot spawn backup! " +
                                $"\n Last backup spawned: {(Game.GameTime - lastReinforcementSpawn) / 1000} sec ago! " +
                                $"\n Backup chance {backupLogic}",
                                    null, true);
                        }
                        // Spawning needs the roll at or below ReinforcementsSpawnChance and at
                        // least 60 seconds since the last spawn. Example: with the setting at 50,
                        // a roll of 37 and the last spawn 70 s ago, the code goes on to the
                        // distance check. A roll of 73 gives the stay-or-flee pass instead, and
                        // the roll stays 73 until the set empties.
                        if (backupChance <= Config.NpcCombat.ReinforcementsSpawnChance && Game.GameTime - lastReinforcementSpawn >= 60000)
                        {
                            // Peds can only spawn backup if they are within level's persistence radius".
                            if (ClosestDistanceFromEnemyToPlayer() >= Config.NpcCombat.EnemiesPersistanceDistance) return;

                            // The gang comes from a random survivor's relationship group, so in a
                            // mixed fight any survivor's group can be picked.
                            var enemyGroup = EnemiesStreamed.ElementAt(rnd.Next(EnemiesStreamed.Count)).Actor.RelationshipGroup;
                            Gang enemyGang = GangData.FindGangBy(GangDataStatic.GangAttribute.Hash, enemyGroup);

                            DebugService.Log("\n [BackupManager] Spawning backup!", null, true);

                            // Next(1, 100) yields 1..99, so values 1..50 pick the car path
                            // slightly more than half the time, and ReinforcementVehiclesOnly
                            // forces it.
                            if (rnd.Next(1, 100) <= 50 || Config.NpcCombat.ReinforcementVehiclesOnly)
                            {
                                SpawnReinforcementsInVehicle(enemyGroup);
                            }
                            else
                            {
                                SpawnReinforcements(enemyGroup);
                            }
                        }
                        else
                        {
                            // Runs both when the roll is too high and when the roll is good but
                            // the 60-second cooldown has not passed.
                            EnemiesCache.ForEach(e =>
                            {
                                // -1 is kept for personality types other than Tactical, Aggressive
                                // and Coward, which always counts as STAYS.
                                int stayOrRun = -1;
                                int chance = 50; //50% chance to stay

                                // Enemies without personality data and Tactical ones roll 1..99
                                // against 50, so a roll of 51 or more RUNS; Aggressive always
                                // stays with 0 and Coward always runs with 100.
                                if (e.Actor.GetCustomData("EnemyPersonalityType") == null || e.PersonalityType == Personality.Type.Tactical)
                                {
                                    stayOrRun = rnd.Next(1, 100);
                                }
                                else
                                {
                                    if (e.PersonalityType == Personality.Type.Aggressive)
                                    {
                                        stayOrRun = 0;
                                    }
                                    else if (e.PersonalityType == Personality.Type.Coward)
                                    {
                                        stayOrRun = 100;
                                    }
                                }

                                string decision = stayOrRun > chance ? "RUNS" : "STAYS";

                                DebugService.Log("\n [BackupManager] No backup arrived! NPC " + decision, e.Actor, true);

                                // Only enemies with personality data can flee; for the others the
                                // decision is only logged.
                                if (e.Actor.GetCustomData("EnemyPersonalityType") != null)
                                {
                                    if (stayOrRun > chance)
                                    {
                                        e.Flee();
                                    }
                                }
                            });
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the smallest distance from any cached enemy to the player, or -1 when EnemiesCache
    /// is empty. Example: enemies at 40, 25 and 90 give 25.
    /// </summary>
    private static float ClosestDistanceFromEnemyToPlayer()
    {
        float closestDistance = -1;

        foreach (Enemy enemy in EnemiesCache)
        {
            float distance = enemy.Actor.Position.DistanceTo(Game.Player.Character.Position);

            if (closestDistance == -1)
            {
                closestDistance = distance;
            }
            else if (closestDistance > distance)
            {
                closestDistance = distance;
            }
        }

        return closestDistance;
    }

    /// <summary>
    /// Spawns gang members on foot near hidden enemies or near the player and sets them fighting
    /// the player; it does nothing when the group maps to no gang.
    /// </summary>
    public static void SpawnReinforcements(RelationshipGroup enemyGroup)
    {
        Gang enemyGang = GangData.FindGangBy(GangDataStatic.GangAttribute.Hash, enemyGroup);

        if (enemyGang == null) return;

        DebugService.Log("[ReinforcementsManager] Spawning peds of " + enemyGang.Name, null, true);

        string colorCode = GetColorCodeForGang(enemyGang?.Name ?? "Default");

        // The tilde codes colour the word Enemy with the gang's letter and then switch back to the
        // standard text colour.
        if (!Config.General.DisableNotifications) Screen.ShowHelpText($"~{colorCode}~Enemy~s~ reinforcements incoming!");

        Random rnd = new Random();

        // The bound is re-rolled on each pass, so one ped always spawns. After that, a second
        // follows with chance 3/4, a third with 2/4, a fourth with 1/4, and a fifth never.
        for (int i = 0; i < rnd.Next(1, 5); i++)
        {
            // New peds appear next to a living enemy the player cannot currently see; if there is
            // none, a random spot within 100 units of the player is used.
            HashSet<Enemy> enemyPeds = EnemiesCache.Where(e => e.Actor.IsAlive && !Game.Player.IsPedInFov(e.Actor)).ToHashSet();

            Vector3 position;

            if (enemyPeds.Count() == 0)
            {
                position = GetRandomPositionAroundPlayer(Game.Player.Character, 100f);
            }
            else
            {
                var randomPed = enemyPeds.ElementAt(rnd.Next(enemyPeds.Count)).Actor;

                position = randomPed.Position;
            }

            var memberHash = enemyGang.MembersPool.ElementAt(rnd.Next(enemyGang.MembersPool.Count));
            // Next(-10, 10) gives -10..9, so peds land up to 10 units off in X and Y at the source
            // height.
            var spawnPos = position + new Vector3(rnd.Next(-10, 10), rnd.Next(-10, 10), 0);

            var reinforcement = ImmersifyII.CreatePed(memberHash, spawnPos, 0f);


            // Unlike the car crews, these on-foot peds are not added to EnemiesCache and are not
            // passed to SetOwnedByImmersify.
            reinforcement.SetCustomData("FreshReinforcement", true);
            GarbageCleaner.AddEntity(reinforcement);
            reinforcement.RelationshipGroup = enemyGang.Hash;

            PedWeaponsManager.Instance.ForceGiveWeaponToPed(reinforcement);

            reinforcement.Task.FightAgainst(Game.Player.Character);

            // Set for each ped, so the cooldown counts from the last ped spawned.
            lastReinforcementSpawn = Game.GameTime;
        }
    }

    /// <summary>
    /// Samples a uniform angle and a uniform distance up to radius, so points gather towards the
    /// player rather than spreading evenly over the disc; Z is snapped to the ground height.
    /// </summary>
    private static Vector3 GetRandomPositionAroundPlayer(Ped player, float radius)
    {
        Random random = new Random();

        Vector3 randomPosition;

        int iterations = 0;
        // Retries while the camera faces the point or the ground height there is 0 or less, for at
        // most 10 tries; after the tenth try the last point is returned even if it fails both
        // tests.
        do
        {
            float angle = (float)(random.NextDouble() * 2 * Math.PI);
            float distance = (float)(random.NextDouble() * radius);

            randomPosition = new Vector3(
                player.Position.X + distance * (float)Math.Cos(angle),
                player.Position.Y + distance * (float)Math.Sin(angle),
                player.Position.Z
            );

            randomPosition.Z = World.GetGroundHeight(randomPosition);
            DebugService.Log("[While] ReinforcementsManager - spawn pos", null, true);
            iterations++;
        } while ((IsPlayerLookingAtLocation(player, randomPosition) || World.GetGroundHeight(randomPosition) <= 0) && iterations < 10);

        return randomPosition;
    }

    /// <summary>
    /// Spawns one or two gang cars near a hidden enemy or near the player, then through async
    /// callbacks seats a crew and sends the driver towards the player.
    /// </summary>
    public static void SpawnReinforcementsInVehicle(RelationshipGroup enemyGroup)
    {
        Gang enemyGang = GangData.FindGangBy(GangDataStatic.GangAttribute.Hash, enemyGroup);
        if (enemyGang == null) return;

        DebugService.Log("[ReinforcementsManager] Spawning vehicle-based peds of " + enemyGang.Name, null, true);

        string colorCode = GetColorCodeForGang(enemyGang?.Name ?? "Default");

        // The set drops duplicate models from the gang's pool.
        HashSet<VehicleHash> vehModelsSet = new HashSet<VehicleHash>();
        vehModelsSet.UnionWith(enemyGang.VehiclesPool);

        Random rnd = new Random();
        // Next(1, 3) gives 1 or 2 cars.
        int maxSpawn = rnd.Next(1, 3);
        // The notice appears even when the pool is empty and no car follows.
        if (!Config.General.DisableNotifications) Screen.ShowHelpText($"~{colorCode}~Enemy~s~ reinforcements incoming!");

        for (int r = 0; r < maxSpawn; r++) //How many vehicles to spawn
        {
            // An empty pool only logs, once for each planned car.
            if (vehModelsSet.Count == 0)
            {
                DebugService.Log("[ReinforcementsManager] No vehicles available for spawning reinforcements! (" + enemyGang.Name + ")", null, true);
                continue;
            }

            var randomVehicleModel = vehModelsSet.ElementAt(rnd.Next(vehModelsSet.Count));
            Vehicle reinforcementVehicle;

            var enemyPeds = EnemiesCache.Where(e => e.Actor.IsAlive && !Game.Player.IsPedInFov(e.Actor)).ToHashSet();

            Vector3 position;
            if (enemyPeds.Count() == 0)
            {
                position = GetRandomPositionAroundPlayer(Game.Player.Character, 100f);
            }
            else
            {
                var randomPed = enemyPeds.ElementAt(rnd.Next(enemyPeds.Count)).Actor;

                position = randomPed.Position;
            }

            // A zero vector skips this car; the next iteration picks a new position.
            if (position == Vector3.Zero)
            {
                DebugService.Log($"[ReinforcementsManager] Invalid player position: {position}", null, true);
                continue;
            }

            // The car spawns away from the chosen point through Around(65), and the callback later
            // moves it with PlaceOnNextStreet.
            reinforcementVehicle = World.CreateVehicle(randomVehicleModel, position.Around(65), 0);
            // reinforcementVehicle and vSpawntime are declared inside the loop, so each car's
            // callback captures its own copies.
            var vSpawntime = Game.GameTime;

            // The first lambda keeps the event waiting while the car is missing and under 10
            // seconds have passed; the last delegate checks existence again, so it handles both a
            // spawned car and a timeout.
            GlobalAsync.AddAsyncEvent(
                new ContinuousAsyncEvent(
                    () => (reinforcementVehicle == null || !reinforcementVehicle.Exists()) && Game.GameTime - vSpawntime < 10000,
                    () => GTA.UI.Notification.Show($"Waiting for vehicle {randomVehicleModel} to be spawned..."),
                    delegate ()
                    {
                        if (reinforcementVehicle == null || !reinforcementVehicle.Exists())
                        {
                            Screen.ShowSubtitle($"Timed out waiting for vehicle spawn! ({randomVehicleModel})", 2500);
                            DebugService.Log($"Failed to spawn vehicle {randomVehicleModel}. Is model loaded? {Function.Call<bool>(Hash.IS_MODEL_LOADED, (int)randomVehicleModel)}. Is model valid? {Function.Call<bool>(Hash.IS_MODEL_VALID, (int)randomVehicleModel)}", null, true);
                            return;
                        }
                        // The car is made persistent while its crew is created and is released
                        // once all queued peds are seated.
                        reinforcementVehicle.IsPersistent = true;

                        DebugService.Log($"[ReinforcementsManager] Freshly spawned vehicle: {reinforcementVehicle} | Exists? {reinforcementVehicle?.Exists()} | IsPersistent? {reinforcementVehicle?.IsPersistent}", null, true);
                        reinforcementVehicle.PlaceOnNextStreet();
                        DebugService.Log($"[ReinforcementsManager] Vehicle placed on street at: {reinforcementVehicle.Position} | Cap: {World.VehicleCapacity} | Count: {World.VehicleCount}", null, true);

                        VehicleColor randomColor = VehicleColor.BrushedBlackSteel;
                        // Colour falls back to BrushedBlackSteel when the gang lists none; the
                        // same colour is used for primary and secondary.
                        if (enemyGang.VehicleColors.Count > 0) randomColor = enemyGang.VehicleColors.ElementAt(rnd.Next(enemyGang.VehicleColors.Count));

                        reinforcementVehicle.Mods.PrimaryColor = randomColor;
                        reinforcementVehicle.Mods.SecondaryColor = randomColor;

                        // The seat count includes the driver's seat and caps the crew at 1..3.
                        var maxPedCount = Math.Min(GetPassengerSeatsCount(reinforcementVehicle), rnd.Next(1, 4));

                        HashSet<VehicleSeat> freeSeats = new HashSet<VehicleSeat>();

                        // Collects every VehicleSeat enum value reported free, which feeds the
                        // driver-seat check just below.
                        foreach (VehicleSeat seat in Enum.GetValues(typeof(VehicleSeat)))
                        {
                            if (reinforcementVehicle.IsSeatFree(seat))
                            {
                                freeSeats.Add(seat);
                            }
                        }

                        //If driver seat not free, skip this vehicle
                        if (!freeSeats.Contains(VehicleSeat.Driver))
                        {
                            DebugService.Log($"[ReinforcementsManager] No free driver seat in vehicle {reinforcementVehicle.Model}. Cannot spawn reinforcements.", null, true);
                            reinforcementVehicle.MarkAsNoLongerNeeded();
                            return;
                        }

                        // This second 1..4 roll limits the seat loop together with the crew cap;
                        // queuedPeds counts the peds the loop creates, spawnedPeds the ones seated
                        // by the async callbacks.
                        int totalPeds = rnd.Next(1, 5);
                        int spawnedPeds = 0;
                        int queuedPeds = 0;

                        // Example: maxPedCount 2 with totalPeds 4 stops the loop after 2 peds, and
                        // maxPedCount 3 with totalPeds 1 stops it after 1.
                        foreach (VehicleSeat seat in freeSeats)
                        {
                            if (!(queuedPeds < totalPeds && queuedPeds < maxPedCount)) break;

                            // An empty member pool releases the car and ends the callback with no
                            // crew.
                            if (enemyGang.MembersPool.Count == 0)
                            {
                                GTA.UI.Notification.Show($"No members in {enemyGang.Name} to spawn!");
                                reinforcementVehicle.MarkAsNoLongerNeeded();
                                return;
                            }

                            var memberHash = enemyGang.MembersPool.ElementAt(rnd.Next(enemyGang.MembersPool.Count));

                            if (!reinforcementVehicle.IsSeatFree(seat))
                            {
                                continue;
                            }


                            var pedModel = new Model(memberHash);
                            // Request waits up to 10000 ms for the model before CreatePed; the ped
                            // is created at the car's position and moved into its seat in the
                            // callback.
                            pedModel.Request(10000);

                            Ped spawnedGangMember = World.CreatePed(pedModel, reinforcementVehicle.Position, 0);
                            queuedPeds++;
                            var spawnTime = Game.GameTime;

                            // Waits up to 60 seconds while the ped is null; the final delegate
                            // logs model and pool details and gives up if it is still null.
                            GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
                            () => spawnedGangMember == null && Game.GameTime - spawnTime <= 60000,
                            () => {GTA.UI.Notification.Show($"Waiting for {memberHash} (Seat #{seat}) to be spawned..."); DebugService.Log($"Waiting for {memberHash} (Seat #{seat}) to be spawned... m.IsLoaded? {pedModel.IsLoaded}", null, true);},
                            delegate ()
                            {
                                
                                if (spawnedGangMember == null)
                                {
                                    var is_model_loaded = Function.Call<bool>(Hash.IS_MODEL_LOADED, (int)memberHash);
                                    var is_model_valid = Function.Call<bool>(Hash.IS_MODEL_VALID, (int)memberHash);
                                    var is_model_a_ped = Function.Call<bool>(Hash.IS_MODEL_A_PED, (int)memberHash);

                                    DebugService.Log($"Failed to spawn ped {memberHash} in seat {seat} of vehicle {reinforcementVehicle.Model}. \n " +
                                        $"Has model loaded? {is_model_loaded}. Valid? {is_model_valid}. Is model ped? {is_model_a_ped}. \n" +
                                        $"Ped limit: {World.PedCapacity}. Peds count: {World.PedCount}\n" +
                                        $"Is vehicle null? {reinforcementVehicle == null}. Exists? {reinforcementVehicle.Exists()}. Is seat free ({seat})? {reinforcementVehicle.IsSeatFree(seat)}", null, true);

                                    if (spawnedGangMember == null)
                                    {
                                        DebugService.Log($"Timed out waiting for ped spawn! (Seat #{seat}). m.IsLoaded? {pedModel.IsLoaded}", null, true);
                                        Screen.ShowSubtitle($"Timed out waiting for ped spawn! (Seat #{seat})", 2500);
                                        return;
                                    }
                                }

                                DebugService.Log($"Spawned Gang Member: {spawnedGangMember} (Seat #{seat})", null, true);

                                // SetIntoVehicle puts the ped straight into the seat it was
                                // created for.
                                spawnedGangMember.SetIntoVehicle(reinforcementVehicle, seat);
                                spawnedPeds++;
                                // The car is released once every ped the loop created is seated.
                                if (spawnedPeds == queuedPeds)
                                {
                                    // If any ped times out, spawnedPeds never reaches queuedPeds
                                    // and the car is not released here.
                                    reinforcementVehicle.MarkAsNoLongerNeeded();
                                    GarbageCleaner.AddPersistentEntity(reinforcementVehicle);
                                }

                                spawnedGangMember.SetCustomData("FreshReinforcement", true);
                                spawnedGangMember.SetOwnedByImmersify(true);
                                GarbageCleaner.AddEntity(spawnedGangMember);

                                PedWeaponsManager.Instance.ForceGiveWeaponToPed(spawnedGangMember);

                                GarbageCleaner.AddEntity(spawnedGangMember);
                                spawnedGangMember.RelationshipGroup = enemyGang.Hash;

                                Enemy enemy = new Enemy(spawnedGangMember);

                                // Drivers get the same DriveTo that Process re-issues while they
                                // are within 10 units of the player; passengers enter combat at
                                // once.
                                if (seat == VehicleSeat.Driver)
                                {
                                    spawnedGangMember.Task.DriveTo(
                                        reinforcementVehicle,
                                        Game.Player.Character.Position.Around(5),
                                        10,
                                        50,
                                        DrivingStyle.Rushed
                                    );

                                    enemyDrivers[spawnedGangMember] = reinforcementVehicle;
                                }
                                else
                                {
                                    enemy.SetActiveCombat();
                                }
                                enemy.RemoveBlipIfPresent();
                                // EnemiesCache may be the caller's streamed set, so these peds
                                // join that set directly.
                                EnemiesCache.Add(enemy);

                            },
                            500, null
                            ));

                        }
                    },
                    500, null
                )
            );

        }

        // Set right after the cars are queued, whether or not any spawn succeeds, so the 60-second
        // cooldown starts even if no car or ped appears.
        lastReinforcementSpawn = Game.GameTime;
    }
    
    /// <summary>
    /// Counts free seats whose enum value lies in 0..14 and skips negative values; a result of 0
    /// makes maxPedCount 0, so the seat loop creates nobody.
    /// </summary>
    private static int GetPassengerSeatsCount(Vehicle vehicle)
    {
        int freeSeats = 0;

        foreach (VehicleSeat seat in Enum.GetValues(typeof(VehicleSeat)))
        {
            if ((int)seat < 0 || (int)seat > 14)
            {
                continue;
            }
            else
            {
                if (vehicle.IsSeatFree(seat))
                {
                    freeSeats++;
                }
            }
        }

        return freeSeats;
    }


    private static VehicleColor GetRandomVehicleColor(Random random)
    {
        Array colors = Enum.GetValues(typeof(VehicleColor));
        return (VehicleColor)random.Next(colors.Length);
    }



    /// <summary>
    /// True when the angle between the gameplay camera's direction and the direction from the
    /// camera to the location is under about 45.6 degrees, where cos equals 0.7; it uses the
    /// camera, not the ped's facing.
    /// </summary>
    private static bool IsPlayerLookingAtLocation(Ped player, Vector3 location)
    {
        Vector3 playerPosition = player.Position;
        Vector3 cameraPosition = GameplayCamera.Position;
        Vector3 cameraDirection = GameplayCamera.Direction;

        Vector3 toLocation = location - cameraPosition;
        toLocation.Normalize();

        float dotProduct = Vector3.Dot(cameraDirection, toLocation);

        return dotProduct > 0.7f;
    }

    /// <summary>
    /// Returns the colour letter placed between tildes in the help text. Names must match exactly,
    /// Varrios and Marabunta share "b", and every other name gets "r".
    /// </summary>
    private static string GetColorCodeForGang(string GangName)
    {
        switch (GangName)
        {
            case "Vagos":
                return "y";
            case "Ballas":
                return "p";
            case "Families":
                return "g";
            case "Lost":
                return "c";
            case "Varrios":
                return "b";
            case "Marabunta":
                return "b";
            case "Triad":
                return "s";
            default:
                return "r";
        }
    }
}
