// Stand-in for the game's script host (not the real library): vehicles and their seats.
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public sealed class Vehicle : Entity
    {
        private readonly Dictionary<VehicleSeat, Ped> _seats = new Dictionary<VehicleSeat, Ped>();

        internal Vehicle(int handle, Model model, Vector3 position, float heading) : base(handle, model, position, heading)
        {
            Health = 1000;
            MaxHealth = 1000;
        }

        public int PassengerCapacity { get; set; } = 3;
        private VehicleLockStatus _lockStatus = VehicleLockStatus.Unlocked;

        /// <summary>A deleted vehicle reads as None, as the game answers for a handle that is gone.</summary>
        public VehicleLockStatus LockStatus { get => Deleted ? VehicleLockStatus.None : _lockStatus; set => _lockStatus = value; }
        public float BodyHealth { get; set; } = 1000f;
        public float EngineHealth { get; set; } = 1000f;
        public bool IsEngineRunning { get; set; } = true;
        public bool IsDriveable { get; set; } = true;
        public bool IsConsideredDestroyed => Health <= 0 || EngineHealth <= -4000f;
        public bool IsDamaged { get; set; }
        public bool HasSiren => Model.IsEmergencyVehicle;
        public bool IsSirenActive { get; set; }
        public bool IsSirenSilent { get; set; }
        public bool AreLightsOn { get; set; }
        public bool IsLeftIndicatorLightOn { get; set; }
        public bool IsRightIndicatorLightOn { get; set; }
        public bool IsWanted { get; set; }
        public bool IsOwnedByAnyScript { get; set; }
        public float Throttle { get; set; }
        public VehicleClass ClassType => World.ClassOf(Model);
        public VehicleType Type => Model.IsHelicopter ? VehicleType.Helicopter : Model.IsPlane ? VehicleType.Plane : VehicleType.Automobile;
        public bool IsHelicopter => Model.IsHelicopter;
        public bool IsPlane => Model.IsPlane;
        public VehicleModCollection Mods { get; } = new VehicleModCollection();
        public VehicleWheelCollection Wheels { get; } = new VehicleWheelCollection();

        public Ped Driver => GetPedOnSeat(VehicleSeat.Driver);
        public Ped[] Occupants => _seats.OrderBy(s => s.Key).Select(s => s.Value).Where(p => p.Exists()).ToArray();
        public Ped[] Passengers => _seats.Where(s => s.Key != VehicleSeat.Driver).Select(s => s.Value).Where(p => p.Exists()).ToArray();
        public int PassengerCount => Passengers.Length;

        public Ped GetPedOnSeat(VehicleSeat seat) => _seats.TryGetValue(seat, out var ped) && ped.Exists() ? ped : null;

        /// <summary>Any: some seat is free.</summary>
        public bool IsSeatFree(VehicleSeat seat) => seat == VehicleSeat.Any ? Occupants.Length <= PassengerCapacity : GetPedOnSeat(seat) == null;

        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            var ped = World.CreatePed(model, Position, Heading);
            PutPed(ped, seat);
            return ped;
        }

        internal void PutPed(Ped ped, VehicleSeat seat)
        {
            if (seat == VehicleSeat.Any)
            {
                seat = VehicleSeat.Driver;
                while (!IsSeatFree(seat)) seat++;
            }
            ped.CurrentVehicle?.RemovePed(ped);
            _seats[seat] = ped;
            ped.CurrentVehicle = this;
            ped.LastVehicle = this;
            ped.SeatIndex = seat;
            ped.Position = Position;
        }

        /// <summary>The ped gets out, as a task to leave would make it do.</summary>
        public void RemovePassenger(Ped ped) => RemovePed(ped);

        internal void RemovePed(Ped ped)
        {
            foreach (var seat in _seats.Where(s => s.Value == ped).Select(s => s.Key).ToList()) _seats.Remove(seat);
            if (ped.CurrentVehicle == this)
            {
                ped.CurrentVehicle = null;
                ped.SeatIndex = VehicleSeat.None;
            }
        }

        /// <summary>
        /// Zeroes the velocity at once and ignores distance, duration and the last flag, while the
        /// library's BringToHalt has the game slow the vehicle to a stop over the given distance.
        /// </summary>
        public void BringToHalt(float distance = 1f, int duration = 1, bool unknown = false) => Velocity = Vector3.Zero;

        public bool PlaceOnNextStreet()
        {
            Position = World.GetNextPositionOnStreet(Position);
            return true;
        }

        public override void Delete()
        {
            foreach (var ped in Occupants) RemovePed(ped);
            base.Delete();
        }
    }

    public sealed class VehicleWheelCollection
    {
        private readonly Dictionary<int, VehicleWheel> _wheels = new Dictionary<int, VehicleWheel>();

        public VehicleWheel this[int index] => _wheels.TryGetValue(index, out var w) ? w : _wheels[index] = new VehicleWheel();
    }

    public sealed class VehicleWheel
    {
        public bool IsBursted { get; private set; }

        public void Burst() => IsBursted = true;
    }

    public sealed class VehicleModCollection
    {
        public string LicensePlate { get; set; } = "";
        public VehicleColor PrimaryColor { get; set; }
        public VehicleColor SecondaryColor { get; set; }
    }
}
