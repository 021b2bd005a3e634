/*
 * Re-tasks ambient drivers within 300 units of the player to cruise at their street's speed limit.
 * It handles each unscripted, living driver of an automobile who is not fleeing or fighting. For
 * each one it looks up the street in Streets.All and issues a cruise mission at the limit times a
 * random factor of 0.7–1, converted from mph to m/s. The street name and the chosen destination
 * are cached on the ped, so a driver is re-tasked only when the street changes, no destination is
 * stored, or it is within 30 units of the destination.
 */
using GTA;
using GTA.Native;
using GTA.Math;
using System.Linq;

public static class DriverSpeedsManager
{
  public static void Process()
  {
    Ped player = Game.Player.Character;
    // Ordinary vehicles
    foreach (Ped driver in World.GetNearbyPeds(player, 300))
    {
      // Main conditions
      if (!
          (
            driver.IsInVehicle() && driver.CurrentVehicle != null && !driver.CurrentVehicle.IsWanted &&
            !driver.CurrentVehicle.IsConsideredDestroyed && driver.CurrentVehicle.Type == VehicleType.Automobile &&
            !driver.CurrentVehicle.IsSirenActive && !(driver.CurrentVehicle.Driver != driver) && driver.IsAlive
            && !driver.IsFleeing && !driver.IsInCombat && driver != Game.Player.Character
          ) || (driver.IsPersistent || driver.IsOwnedByAnyScript())
         ) continue;
      string newStreetName = World.GetStreetName(driver.Position);
      Vector3 destination =
        (driver.GetCustomData("Destination") as Vector3?) ?? Vector3.Zero;
      // Skips drivers who are still on the cached street and have a destination at least 30 units
      // away.
      if (newStreetName == (driver.GetCustomData("DriverStreetNameCache") as string)
        && destination != Vector3.Zero && driver.DistanceTo(destination) >= 30) continue;
      Streets.Street street = Streets.All.FirstOrDefault(s => s.Name.Equals(newStreetName, System.StringComparison.OrdinalIgnoreCase));
      if (street == null) continue;
      float limit = street.SpeedLimit;
      driver.Task.ClearAll();
      Vector3 dest = destination;
      if (destination == Vector3.Zero || driver.DistanceTo(destination) < 30)
        dest = (driver.Position + (driver.CurrentVehicle.ForwardVector * 500)).Around(300);
      float randomFactor = Util.RandomFloat(0.7f, 1);
      // For example, a 35 mph limit with a factor of 0.8 gives 35 × 0.8 × 0.44704 ≈ 12.5 m/s.
      driver.Task.StartVehicleMission(
        driver.CurrentVehicle,
        dest,
        VehicleMissionType.Cruise,
        limit * randomFactor * 0.44704f,
        (VehicleDrivingFlags)DrivingStyle.Normal,
        5,
        5,
        false);
      driver.SetCustomData("DriverStreetNameCache", newStreetName);
      driver.SetCustomData("Destination", dest);
    }
  }
}
