// Stand-in for the game's script host (not the real library): entities as plain world state.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public abstract class Entity : IEquatable<Entity>
    {
        protected Entity(int handle, Model model, Vector3 position, float heading)
        {
            Handle = handle;
            Model = model;
            Position = position;
            Heading = heading;
        }

        public int Handle { get; }
        public Model Model { get; internal set; }
        public virtual Vector3 Position { get; set; }
        public float Heading { get; set; }
        public Vector3 Velocity { get; set; }
        public float Speed { get => Velocity.Length(); set => Velocity = ForwardVector * value; }
        public int Health { get; set; } = 200;
        public int MaxHealth { get; set; } = 200;
        public bool IsDead => Health <= 0;
        public bool IsAlive => !IsDead;
        public bool IsPersistent { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsPositionFrozen { get; set; }
        public bool IsCollisionEnabled { get; set; } = true;
        public bool HasGravity { get; set; } = true;
        public bool IsInvincible { get; set; }
        public bool HasCollided { get; set; }
        public int Alpha { get; set; } = 255;
        /// <summary>The script that owns the entity; empty for an ambient one.</summary>
        public string OwnerScript { get; set; } = "";
        internal bool Deleted;
        /// <summary>The entity that last damaged this one; the host or a test sets it.</summary>
        public Entity LastDamagedBy { get; set; }
        public HashSet<Entity> Touching { get; } = new HashSet<Entity>();

        /// <summary>
        /// The vector is worked out from heading alone with Z at 0, so it never shows pitch or
        /// roll, while the library reads the entity's real orientation from the game; RightVector,
        /// UpVector and Rotation below are flat in the same way.
        /// </summary>
        public Vector3 ForwardVector
        {
            get
            {
                double rad = Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(rad), (float)System.Math.Cos(rad), 0);
            }
        }

        public Vector3 RightVector => new Vector3(ForwardVector.Y, -ForwardVector.X, 0);
        public Vector3 UpVector => new Vector3(0, 0, 1);
        public Vector3 Rotation => new Vector3(0, 0, Heading);
        public EntityType EntityType => this is Ped ? EntityType.Ped : this is Vehicle ? EntityType.Vehicle : EntityType.Prop;

        public Blip AttachedBlip => World.Blips.FirstOrDefault(b => b.Entity == this && b.Exists());
        public Blip[] AttachedBlips => World.Blips.Where(b => b.Entity == this && b.Exists()).ToArray();

        public Blip AddBlip()
        {
            var blip = new Blip(World.NextHandle(), Position) { Entity = this };
            World.Blips.Add(blip);
            return blip;
        }

        public bool Exists() => !Deleted;

        public virtual void Delete()
        {
            Deleted = true;
            foreach (var blip in AttachedBlips) blip.Delete();
            World.Remove(this);
        }

        public void MarkAsNoLongerNeeded() => IsPersistent = false;

        public float DistanceTo(Vector3 position) => Position.DistanceTo(position);
        public float DistanceTo(Entity entity) => Position.DistanceTo(entity.Position);

        /// <summary>
        /// This stub checks only the single LastDamagedBy value, while the library asks the game
        /// whether that entity has damaged this one.
        /// </summary>
        public bool HasBeenDamagedBy(Entity entity) => LastDamagedBy != null && LastDamagedBy == entity;
        public bool IsTouching(Entity entity) => Touching.Contains(entity);

        /// <summary>
        /// This stub adds the direction straight to Velocity and ignores rotation and forceType,
        /// unlike the library, which hands all three to the game's physics.
        /// </summary>
        public void ApplyForce(Vector3 direction, Vector3 rotation = default, ForceType forceType = ForceType.MaxForceRot2) => Velocity += direction;

        public static Entity FromHandle(int handle) => World.FindEntity(handle);

        public bool Equals(Entity other) => !(other is null) && other.Handle == Handle;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => Handle;
        public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !(a == b);
    }

    public sealed class Prop : Entity
    {
        internal Prop(int handle, Model model, Vector3 position, float heading) : base(handle, model, position, heading) { }
    }

    public sealed class Player
    {
        private Ped _character;

        /// <summary>
        /// When there is no live ped, this stub makes one, a Franklin at the origin in the PLAYER
        /// group and added to a new group; the library instead returns the ped the game already
        /// holds for the player.
        /// </summary>
        public Ped Character
        {
            get
            {
                if (_character == null || !_character.Exists())
                {
                    _character = World.CreatePed(PedHash.Franklin, Vector3.Zero);
                    _character.RelationshipGroup = "PLAYER";
                    new PedGroup(World.NextHandle()).Add(_character, true);
                }
                return _character;
            }
            internal set => _character = value;
        }

        public int WantedLevel { get; set; }
        public int Money { get; set; }
        public Entity TargetedEntity { get; set; }
        public Vehicle LastVehicle { get; set; }
        public bool IsFreeAiming { get; set; }
    }

    public sealed class Pickup
    {
        internal Pickup(int handle, PickupType type, Vector3 position, Model model, int value)
        {
            Handle = handle; Type = type; Position = position; Model = model; Value = value;
        }

        public int Handle { get; }
        public PickupType Type { get; }
        public Vector3 Position { get; }
        public Model Model { get; }
        public int Value { get; }
        public bool IsCollected { get; set; }
        internal bool Deleted;

        public bool Exists() => !Deleted;
        public bool ObjectExists() => Exists() && !IsCollected;
        public void Delete() => Deleted = true;
    }
}
