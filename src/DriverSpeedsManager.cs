using GTA;
using GTA.Native;
using GTA.Math;
using System.Linq;

public static class DriverSpeedsManager
{
  /// <summary>
  /// Gives each ambient AI driver a cruise task based on the speed limit of its current street.
  /// </summary>
  public static void Process()
  {
    Ped player = Game.Player.Character;
    // Ordinary vehicles
    foreach (Ped d in World.GetNearbyPeds(player, 300))
    {
      // Main conditions
      if (!
          (
            d.IsInVehicle() && d.CurrentVehicle != null && !d.CurrentVehicle.IsWanted &&
            !d.CurrentVehicle.IsConsideredDestroyed && d.CurrentVehicle.Type == VehicleType.Automobile &&
            !d.CurrentVehicle.IsSirenActive && !(d.CurrentVehicle.Driver != d) && d.IsAlive
            && !d.IsFleeing && !d.IsInCombat && d != Game.Player.Character
          ) || (d.IsPersistent || d.IsOwnedByAnyScript())
         ) continue;
      string newStreetName = World.GetStreetName(d.Position);
      Vector3 destination =
        (d.GetCustomData("Destination") as Vector3?) ?? Vector3.Zero;
      // A driver is only re-tasked when it changes street or gets within 30 units of its stored
      // destination.
      if (newStreetName == (d.GetCustomData("DriverStreetNameCache") as string)
        && destination != Vector3.Zero && d.DistanceTo(destination) >= 30) continue;
      Streets.Street strt = Streets.All.FirstOrDefault(s => s.Name.Equals(newStreetName, System.StringComparison.OrdinalIgnoreCase));
      if (strt == null) continue;
      float limit = strt.SpeedLimit;
      d.Task.ClearAll();
      Vector3 dest = destination;
      if (destination == Vector3.Zero || d.DistanceTo(destination) < 30)
        dest = (d.Position + (d.CurrentVehicle.ForwardVector * 500)).Around(300);
      // Drivers go at 70–100% of the limit. Limits are in mph, and 0.44704 converts them to m/s.
      // For example, 30 × 0.85 × 0.44704 ≈ 11.4 m/s.
      float randomFactor = Util.RandomFloat(0.7f, 1);
      d.Task.StartVehicleMission(
        d.CurrentVehicle,
        dest,
        VehicleMissionType.Cruise,
        limit * randomFactor * 0.44704f,
        (VehicleDrivingFlags)786603,
        5,
        5,
        false);
      // Both keys are stored so the check above can skip this driver on later calls.
      d.SetCustomData("DriverStreetNameCache", newStreetName);
      d.SetCustomData("Destination", dest);
    }
  }
}
