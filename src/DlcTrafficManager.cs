/*
 * Swaps one ambient car near the player for a randomly chosen model of the same class, at most
 * once every 10 seconds of game time. Process walks the nearby vehicles and skips any that are
 * scripted, damaged, tied to the player or visible to the player. It then picks a model from
 * ModelsByClassCache, and for common road classes it narrows the choice to a price band set by the
 * zone's scumminess. The old car is hidden and its occupants are parked invisibly, the new car is
 * spawned at the same spot with the old colors, plate, lock, engine, lights and velocity, and the
 * occupants are warped back in. Replaced cars are tagged DlcReplaced, so they are counted toward a
 * cap and never replaced again.
 */
using GTA.Math;
using GTA;
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Native;
using GTA.UI;

public static class DlcTrafficManager
{
  /// <summary>
  /// Game time of the last pass; -1 means no pass has run yet, so the first call always goes ahead.
  /// </summary>
  private static int LastReplacementAt = -1;
  /// <summary>
  /// Set after a successful swap so the rest of the scan stops, and reset at the start of each
  /// pass, which allows at most one swap per 10-second pass.
  /// </summary>
  private static bool OneReplacementMade = false;
  /// <summary>
  /// Only classes with an entry here are replaced; cars of any other class are left as the game
  /// spawned them.
  /// </summary>
  public static Dictionary<VehicleClass, List<VehicleHash>> ModelsByClassCache = [];
  /// <summary>
  /// Models that are never used for a generated driver, together with any model in a gang's
  /// MembersPool.
  /// </summary>
  private static HashSet<PedHash> Blacklist =
  [
    (PedHash)1074457665,
    PedHash.FreemodeMale01,
    PedHash.FreemodeFemale01,
    PedHash.Michael,
    PedHash.Franklin,
    PedHash.Trevor
  ];
  /// <summary>
  /// Maps a zone scumminess level to an inclusive price range for the new model, and higher
  /// scumminess allows only cheaper cars: level 0 needs 80000–200000, while level 5 allows at most
  /// 35000.
  /// </summary>
  private static readonly Dictionary<int, (int, int)> ScumminessValueBands = new Dictionary<int, (int, int)>
  {
    [0] = (80000, 200000),
    [1] = (50000, 150000),
    [2] = (35000, 100000),
    [3] = (25000, 80000),
    [4] = (0, 50000),
    [5] = (0, 35000)
  };
  public static void Process()
  {
    if (LastReplacementAt == -1 || Game.GameTime - LastReplacementAt >= 10000)
    {
      OneReplacementMade = false;
      LastReplacementAt = Game.GameTime;
    }
    else return; // Break the chain here

    // Caps the number of tagged cars: with 8 or more within 100 units of the player the pass ends,
    // and with 7 it continues.
    int dlcInArea = World.GetNearbyVehicles(Game.Player.Character, 100)
    .Where(v => v.GetCustomDataAsBool("DlcReplaced") == true)
    .Count();
    if (dlcInArea > 7) return;
    foreach (Vehicle v in World.GetNearbyVehicles(Game.Player.Character, 100))
    {
      //Main conditions
      if (OneReplacementMade) return;
      // Raycast step (this is the fallback condition)
      var flags = v.Position.DistanceTo(Game.Player.Character.Position) > 50f
        ? (IntersectFlags)511
        : (IntersectFlags)273;
      // A car is skipped if any of these checks fails or if the player can see it, with the
      // line-of-sight flags chosen by whether the car is more than 50 units away.
      if
      (
        !(
          v != null && v.Exists() && v.GetCustomDataAsBool("DlcReplaced") != true &&
          !v.IsPersistent && !v.IsOwnedByAnyScript() && !v.IsWanted && v.Health >= v.MaxHealth
          && v.Type == VehicleType.Automobile && !v.HasSiren && !v.IsConsideredDestroyed
          && !v.HasCollided && !v.IsDamaged &&
          (
            v.Driver == null || !v.Driver.Exists() ||
            (
              !v.Driver.IsDead && !v.Driver.IsInCombat &&
              !v.Driver.IsFleeing && v.Driver != Game.Player.Character &&
              !v.Driver.IsPersistent && !v.Driver.IsOwnedByAnyScript()
            )
          )
        ) || Game.Player.CanSee(v, flags)
      ) continue;
      // Player context
      if
      (
        Game.Player.Character.LastVehicle == v || Game.Player.LastVehicle == v ||
        Game.Player.Character.DistanceTo(v.Position) < 20 || v.AttachedBlips.Count() > 0
      ) continue;
      // Class fallback to vanilla
      VehicleClass vehicleClass = v.ClassType;
      if (!ModelsByClassCache.ContainsKey(vehicleClass)) continue;
      VehicleHash newHash = ModelsByClassCache[vehicleClass].GetRandomElement();

      // Scumminess-based value filtering
      if (vehicleClass is VehicleClass.Compacts or VehicleClass.Sedans or VehicleClass.SUVs
        or VehicleClass.Coupes or VehicleClass.Muscle or VehicleClass.SportsClassics
        or VehicleClass.Sports or VehicleClass.Super)
      {
        bool failedToFind = false;
        int retries = 0;
        const int MaxRetries = 50;
        int influenceType = Function.Call<int>(Hash.GET_ZONE_AT_COORDS,
          v.Position.X, v.Position.Y, v.Position.Z);
        int scumminess = Function.Call<int>(Hash.GET_ZONE_SCUMMINESS, influenceType);

        // Scumminess values that are not in the table fall back to band 3, which is 25000–80000.
        if (!ScumminessValueBands.ContainsKey(scumminess)) scumminess = 3;
        var (minValue, maxValue) = ScumminessValueBands[scumminess];

        int candidateValue = Function.Call<int>(Hash.GET_VEHICLE_MODEL_VALUE, (int)newHash);
        // Redraws up to 51 times until a model's value fits. If the first draw already fits, the
        // loop is skipped and failedToFind stays false. For example, in band 4 a first draw worth
        // 60000 is over the 50000 limit and triggers a redraw.
        while (retries <= MaxRetries && (candidateValue < minValue || candidateValue > maxValue))
        {
          newHash = ModelsByClassCache[vehicleClass].GetRandomElement();
          candidateValue = Function.Call<int>(Hash.GET_VEHICLE_MODEL_VALUE, (int)newHash);
          retries++;
          failedToFind = candidateValue < minValue || candidateValue > maxValue;
        }

        if (failedToFind)
        {
          DebugService.Log($"[DlcTraffic] Failed to find {vehicleClass} in value range ${minValue}-${maxValue} for scum={scumminess}");
          continue; // Try the next vehicle instead of breaking
        }

        DebugService.Log($"[DlcTraffic] Scum={scumminess} (${minValue}-${maxValue}): {v.Model} -> {newHash} (${candidateValue})");
      }

      // Create the DLC vehicle //   ↓↓↓↓
      Model mdl = newHash;
      // The model must exist in the game data and be a vehicle, and Request waits up to 150 ms for
      // it to load; if either check fails, the car is left alone.
      if (!mdl.IsInCdImage || !mdl.IsVehicle) continue;
      if (!mdl.Request(150)) continue;
      // Context for new vehicle
      Dictionary<Ped, VehicleSeat> passengers = [];
      // The driver and passengers are hidden, frozen and made persistent so they survive the old
      // car's deletion and can be seated again in the new one.
      if (v.Occupants.Count() > 0)
      {
        foreach (Ped p in v.Occupants)
        {
          passengers.Add(p, p.SeatIndex);
          p.Task.WarpOutOfVehicle(v);
          p.SetIsPersistentNoClearTask(true);
          p.IsVisible = false;
          p.IsPositionFrozen = true;
          // Disable collisions for the smoothest warp
          p.IsCollisionEnabled = false;
        }
      }
      DebugService.Log($"Monetary value: {v.Model}: {SafeNative.Call<int>(Hash.GET_VEHICLE_MODEL_VALUE, (int)v.Model)}");

      // State is read before the old car is frozen, made non-colliding and hidden, so the new car
      // can spawn in its place without hitting it.
      Vector3 oriPos = v.Position;
      float oriHeading = v.Heading;
      string plateText = v.Mods.LicensePlate;
      VehicleColor oriPrimaryColor = v.Mods.PrimaryColor;
      VehicleColor oriSecondaryColor = v.Mods.SecondaryColor;
      Vector3 oriVelocity = v.Velocity;
      bool isEngineOn = v.IsEngineRunning;
      bool areLightsOn = v.AreLightsOn;
      VehicleLockStatus oriLockStatus = v.LockStatus;
      v.IsPositionFrozen = true;
      v.IsCollisionEnabled = false;
      v.IsVisible = false;
      Vehicle newV = World.CreateVehicle(mdl, oriPos, oriHeading);
      // If spawning fails, the old car and its occupants are restored and kept, and the model is
      // released.
      if (newV == null || !newV.Exists())
      {
        mdl.MarkAsNoLongerNeeded();
        v.IsPositionFrozen = false;
        v.IsCollisionEnabled = true;
        v.IsVisible = true;
        foreach (var passenger in passengers)
        {
          passenger.Key.Task.WarpIntoVehicle(v, passenger.Value);
          passenger.Key.SetIsPersistentNoClearTask(false);
          passenger.Key.IsVisible = true;
          passenger.Key.IsPositionFrozen = false;
          passenger.Key.IsCollisionEnabled = true;
        }
        continue;
      }
      // The old car is removed only once the new one is known to exist.
      v.Delete();

      // newV originated
      newV.Mods.PrimaryColor = oriPrimaryColor;
      newV.Mods.SecondaryColor = oriSecondaryColor;
      newV.Mods.LicensePlate = plateText;
      newV.LockStatus = oriLockStatus;
      newV.IsEngineRunning = isEngineOn;
      newV.Velocity = oriVelocity;
      newV.AreLightsOn = areLightsOn;
      // Hands the new car back to the game's cleanup, while the DlcReplaced tag keeps it out of
      // later swaps and counts it toward the cap.
      newV.MarkAsNoLongerNeeded();
      newV.SetCustomData("DlcReplaced", true);
      if (passengers.Count > 0)
      {
        foreach (var passenger in passengers)
        {
          DebugService.Log($"Warping passenger into {newV.Model}", passenger.Key);
          passenger.Key.Task.WarpIntoVehicle(newV, passenger.Value);
          // Each occupant stays hidden, frozen and persistent for 500 ms after the warp is
          // ordered, and is then restored and released.
          GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(500, () =>
          {
            passenger.Key.SetIsPersistentNoClearTask(false);
            passenger.Key.IsVisible = true;
            passenger.Key.IsPositionFrozen = false;
            passenger.Key.IsCollisionEnabled = true;
          }));
        }
      }
      // A running engine with no driver carried over needs a new driver. The starting hash is
      // blacklisted on purpose, so the loop always draws at least once from nearby humans and
      // rejects gang and player models.
      if (newV.IsEngineRunning && !passengers.ContainsValue(VehicleSeat.Driver))
      {
        int retries = 0;
        bool failedToFind = false;
        const int MaxRetries = 50;
        PedHash randomPedHash = (PedHash)1074457665;
        // Each round takes the model of a random human within 100 units. If no human is found, the
        // hash stays blacklisted, so failedToFind is true once the retries run out.
        while (retries <= MaxRetries && (Blacklist.Contains(randomPedHash) || GangData.Gangs.Any(g => g.MembersPool.Contains(randomPedHash))))
        {
          var nearbyPeds = World.GetNearbyPeds(newV.Position, 100).Where(p => p.IsHuman).ToList();
          if (nearbyPeds.Count > 0) randomPedHash = (PedHash)nearbyPeds.GetRandomElement().Model;
          retries++;
          failedToFind = Blacklist.Contains(randomPedHash) || GangData.Gangs.Any(g => g.MembersPool.Contains(randomPedHash));
        }
        if (failedToFind)
        {
          // With no usable driver model, the new car is deleted and the loop is left, so no other
          // vehicle is tried in this pass.
          newV.Delete();
          break;
        }
        // A driver is spawned only if the seat is free, and it is released to the game at once.
        if (newV.IsSeatFree(VehicleSeat.Driver))
        {
          Ped driver = newV.CreatePedOnSeat(VehicleSeat.Driver, randomPedHash);
          driver.MarkAsNoLongerNeeded();
        }
      }
      // Makes the check at the top of the next iteration return.
      OneReplacementMade = true;
    }
  }
}
