// Stand-in for the game's script host (not the real library): the world as plain memory.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public static class World
    {
        private static int _nextHandle = 1;
        internal static readonly List<Entity> Entities = new List<Entity>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly List<Pickup> Pickups = new List<Pickup>();
        internal static readonly Dictionary<int, VehicleClass> ModelClasses = new Dictionary<int, VehicleClass>();
        /// <summary>What each vehicle model is worth.</summary>
        internal static readonly Dictionary<int, int> ModelValues = new Dictionary<int, int>();
        /// <summary>Street names by area; a position takes the name of the nearest entry.</summary>
        internal static readonly List<KeyValuePair<Vector3, string>> StreetNames = new List<KeyValuePair<Vector3, string>>();
        /// <summary>Points placed on streets and on sidewalks; with none of a kind placed, that kind is everywhere.</summary>
        internal static readonly List<Vector3> StreetPoints = new List<Vector3>();
        internal static readonly List<Vector3> SidewalkPoints = new List<Vector3>();

        public static int PedCapacity { get; set; } = 256;
        public static int VehicleCapacity { get; set; } = 256;
        public static int PedCount => Entities.OfType<Ped>().Count();
        public static int VehicleCount => Entities.OfType<Vehicle>().Count();
        public static TimeSpan CurrentTimeOfDay { get; set; } = TimeSpan.FromHours(12);

        internal static int NextHandle() => _nextHandle++;

        internal static void Remove(Entity entity) => Entities.Remove(entity);

        internal static Entity FindEntity(int handle) => Entities.FirstOrDefault(e => e.Handle == handle);

        internal static VehicleClass ClassOf(Model model) => ModelClasses.TryGetValue(model.Hash, out var c) ? c : VehicleClass.Compacts;

        internal static void Reset()
        {
            Entities.Clear();
            Blips.Clear();
            Pickups.Clear();
            PedCapacity = VehicleCapacity = 256;
        }

        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            // Unlike CreateVehicle, this checks no PedCapacity, so it never returns null, whereas
            // the game also fails to create a ped when its ped pool is full.
            var ped = new Ped(NextHandle(), model, position, heading);
            Entities.Add(ped);
            return ped;
        }

        /// <summary>Fails, as the game does, when the vehicle pool is full.</summary>
        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            if (VehicleCount >= VehicleCapacity) return null;
            var vehicle = new Vehicle(NextHandle(), model, position, heading);
            Entities.Add(vehicle);
            return vehicle;
        }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) => CreateProp(model, position, Vector3.Zero, dynamic, placeOnGround);

        public static Prop CreateProp(Model model, Vector3 position, Vector3 rotation, bool dynamic, bool placeOnGround)
        {
            // The dynamic and placeOnGround flags are ignored and only the rotation's Z is kept,
            // as the heading, while the library makes the prop dynamic, puts it on the ground when
            // asked and applies the whole rotation.
            var prop = new Prop(NextHandle(), model, position, rotation.Z);
            Entities.Add(prop);
            return prop;
        }

        public static Pickup CreatePickup(PickupType type, Vector3 position, Model model, int value)
        {
            var pickup = new Pickup(NextHandle(), type, position, model, value);
            Pickups.Add(pickup);
            return pickup;
        }

        /// <summary>An ambient pickup is a prop lying on the ground that holds the value.</summary>
        public static Prop CreateAmbientPickup(PickupType type, Vector3 position, Model model, int value)
        {
            var prop = CreateProp(model, position, false, false);
            Pickups.Add(new Pickup(prop.Handle, type, position, model, value));
            return prop;
        }

        public static Blip CreateBlip(Vector3 position, float radius = 0f)
        {
            var blip = new Blip(NextHandle(), position) { Radius = radius };
            Blips.Add(blip);
            return blip;
        }

        public static Blip[] GetAllBlips(params BlipSprite[] sprites) =>
            Blips.Where(b => b.Exists() && (sprites.Length == 0 || sprites.Contains(b.Sprite))).ToArray();

        public static Ped[] GetAllPeds(params Model[] models) => Alive<Ped>(models).ToArray();
        public static Vehicle[] GetAllVehicles(params Model[] models) => Alive<Vehicle>(models).ToArray();

        public static Ped[] GetNearbyPeds(Ped ped, float radius, params Model[] models) =>
            Alive<Ped>(models).Where(p => p != ped && p.DistanceTo(ped.Position) <= radius).ToArray();

        public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models) =>
            Alive<Ped>(models).Where(p => p.DistanceTo(position) <= radius).ToArray();

        public static Vehicle[] GetNearbyVehicles(Ped ped, float radius, params Model[] models) =>
            Alive<Vehicle>(models).Where(v => v.DistanceTo(ped.Position) <= radius).ToArray();

        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius, params Model[] models) =>
            Alive<Vehicle>(models).Where(v => v.DistanceTo(position) <= radius).ToArray();

        public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models) =>
            Alive<Prop>(models).Where(p => p.DistanceTo(position) <= radius).ToArray();

        private static IEnumerable<T> Alive<T>(Model[] models) where T : Entity =>
            Entities.OfType<T>().Where(e => e.Exists() && (models == null || models.Length == 0 || models.Contains(e.Model))).ToList();

        /// <summary>A flat world at height zero; the next street or sidewalk position is the nearest placed point of its kind.</summary>
        public static float GetGroundHeight(Vector3 position) => 0f;
        public static float GetGroundHeight(Vector2 position) => 0f;
        public static Vector3 GetNextPositionOnStreet(Vector3 position, bool unoccupied = false) => Nearest(StreetPoints, position);
        public static Vector3 GetNextPositionOnSidewalk(Vector3 position) => Nearest(SidewalkPoints, position);

        private static Vector3 Nearest(List<Vector3> points, Vector3 position) =>
            points.Count == 0 ? new Vector3(position.X, position.Y, 0f) : points.OrderBy(p => p.DistanceTo(position)).First();

        public static string GetStreetName(Vector3 position) =>
            StreetNames.OrderBy(s => s.Key.DistanceTo(position)).Select(s => s.Value).FirstOrDefault() ?? "";

        /// <summary>
        /// The first entity, nearest the source, whose position lies within a metre of the segment;
        /// the half metre at the source, where the ray starts, hits nothing.
        /// </summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options, Entity ignoreEntity = null)
        {
            // The options are ignored and only entity positions are tested, not collision shapes
            // or map geometry, whereas the game's raycast tests whatever the flags select.
            Vector3 segment = target - source;
            float length = segment.Length();
            Entity hit = null;
            float best = float.MaxValue;
            foreach (var e in Entities.Where(e => e.Exists() && e != ignoreEntity))
            {
                Vector3 toEntity = e.Position - source;
                float along = length == 0 ? 0 : Vector3.Dot(toEntity, segment) / length;
                if (along < 0.5f || along > length + 0.5f) continue;
                Vector3 closest = length == 0 ? source : source + segment * (along / length);
                if (closest.DistanceTo(e.Position) > 1f || along >= best) continue;
                best = along;
                hit = e;
            }
            return new RaycastResult(hit);
        }

        public static RelationshipGroup AddRelationshipGroup(string name) => new RelationshipGroup(Game.GenerateHash(name));

        /// <summary>
        /// Draws nothing, while in the game DrawMarker and DrawLine draw for the current frame.
        /// </summary>
        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, System.Drawing.Color color,
            bool bobUpAndDown = false, bool faceCamera = false, bool rotateY = false, string textueDict = null, string textureName = null, bool drawOnEntity = false) { }

        public static void DrawLine(Vector3 start, Vector3 end, System.Drawing.Color color) { }
    }

    public readonly struct RaycastResult
    {
        public RaycastResult(Entity hitEntity) { HitEntity = hitEntity; }

        public bool DidHit => HitEntity != null;
        public Entity HitEntity { get; }
    }

    public sealed class Blip
    {
        internal Blip(int handle, Vector3 position) { Handle = handle; _position = position; }

        /// <summary>A blip that refers to nothing in the world.</summary>
        public Blip(int handle) : this(handle, Vector3.Zero) { Deleted = true; }

        private Vector3 _position;
        internal bool Deleted;

        public int Handle { get; }
        public Entity Entity { get; internal set; }
        public Vector3 Position { get => Entity?.Position ?? _position; set => _position = value; }
        public float Radius { get; internal set; }
        public BlipSprite Sprite { get; set; } = BlipSprite.Standard;
        public BlipColor Color { get; set; } = BlipColor.White;
        public System.Drawing.Color SecondaryColor { get; set; }
        public string Name { get; set; }
        public int Alpha { get; set; } = 255;
        public float Scale { get; set; } = 1f;
        public int Rotation { get; set; }
        public int Priority { get; set; }
        public bool IsFlashing { get; set; }
        public int FlashInterval { get; set; }
        public int FlashTimeLeft { get; set; }
        public bool IsShortRange { get; set; }
        public bool ShowRoute { get; set; }
        public bool ShowsHeadingIndicator { get; set; }
        public BlipDisplayType DisplayType { get; set; } = BlipDisplayType.Default;

        public bool Exists() => !Deleted;
        public void Delete() => Deleted = true;
    }

    public readonly struct Model : IEquatable<Model>
    {
        public Model(int hash) { Hash = hash; }
        public Model(string name) : this(Game.GenerateHash(name)) { }
        public Model(PedHash hash) : this((int)hash) { }
        public Model(VehicleHash hash) : this((int)hash) { }
        public Model(WeaponHash hash) : this((int)hash) { }

        public int Hash { get; }
        public bool IsValid => Hash != 0;
        /// <summary>
        /// Any nonzero hash counts as present and loaded, and Request returns at once, while the
        /// game checks that the model exists in its files and loads it over some frames.
        /// </summary>
        public bool IsInCdImage => IsValid;
        public bool IsLoaded => IsValid;
        public bool IsPed => Enum.IsDefined(typeof(PedHash), unchecked((uint)Hash));
        public bool IsVehicle => Enum.IsDefined(typeof(VehicleHash), unchecked((uint)Hash));
        public bool IsHelicopter => IsVehicle && World.ClassOf(this) == VehicleClass.Helicopters;
        public bool IsPlane => IsVehicle && World.ClassOf(this) == VehicleClass.Planes;
        public bool IsBoat => IsVehicle && World.ClassOf(this) == VehicleClass.Boats;
        public bool IsTrain => IsVehicle && World.ClassOf(this) == VehicleClass.Trains;
        public bool IsEmergencyVehicle => IsVehicle && World.ClassOf(this) == VehicleClass.Emergency;

        public bool Request(int timeout) => IsValid;
        public void Request() { }
        public void MarkAsNoLongerNeeded() { }

        public static implicit operator Model(int hash) => new Model(hash);
        public static implicit operator Model(string name) => new Model(name);
        public static implicit operator Model(PedHash hash) => new Model(hash);
        public static implicit operator Model(VehicleHash hash) => new Model(hash);
        public static implicit operator int(Model model) => model.Hash;
        public static implicit operator PedHash(Model model) => unchecked((PedHash)model.Hash);
        public static implicit operator VehicleHash(Model model) => unchecked((VehicleHash)model.Hash);

        public bool Equals(Model other) => Hash == other.Hash;
        public override bool Equals(object obj) => obj is Model m && Equals(m);
        public override int GetHashCode() => Hash;
        public static bool operator ==(Model a, Model b) => a.Equals(b);
        public static bool operator !=(Model a, Model b) => !a.Equals(b);

        public override string ToString() => "0x" + unchecked((uint)Hash).ToString("X");
    }

    public readonly struct RelationshipGroup : IEquatable<RelationshipGroup>
    {
        public RelationshipGroup(int hash) { Hash = hash; }

        public int Hash { get; }

        /// <summary>Peds of one group respect each other; other groups are neutral.</summary>
        public Relationship GetRelationshipBetweenGroups(RelationshipGroup targetGroup) =>
            Hash == targetGroup.Hash ? Relationship.Respect : Relationship.Neutral;

        public static implicit operator RelationshipGroup(int hash) => new RelationshipGroup(hash);
        public static implicit operator RelationshipGroup(uint hash) => new RelationshipGroup(unchecked((int)hash));
        public static implicit operator RelationshipGroup(string name) => new RelationshipGroup(Game.GenerateHash(name));
        public static implicit operator int(RelationshipGroup group) => group.Hash;

        public bool Equals(RelationshipGroup other) => Hash == other.Hash;
        public override bool Equals(object obj) => obj is RelationshipGroup g && Equals(g);
        public override int GetHashCode() => Hash;
        public static bool operator ==(RelationshipGroup a, RelationshipGroup b) => a.Equals(b);
        public static bool operator !=(RelationshipGroup a, RelationshipGroup b) => !a.Equals(b);
        public override string ToString() => "0x" + unchecked((uint)Hash).ToString("X8");
    }

    public static class Audio
    {
        private static int _nextSound = 1;
        public static readonly HashSet<int> PlayingSounds = new HashSet<int>();
        public static readonly List<string> Played = new List<string>();

        public static int PlaySoundFrontend(string soundFile, string soundSet = null)
        {
            Played.Add(soundFile);
            int id = _nextSound++;
            PlayingSounds.Add(id);
            return id;
        }

        public static void StopSound(int id) => PlayingSounds.Remove(id);
        public static void ReleaseSound(int id) => PlayingSounds.Remove(id);
    }
}
