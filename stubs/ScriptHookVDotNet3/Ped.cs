// Stand-in for the game's script host (not the real library): peds, their tasks and weapons.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public sealed class Ped : Entity
    {
        internal Ped(int handle, Model model, Vector3 position, float heading) : base(handle, model, position, heading)
        {
            Task = new TaskInvoker(this);
            Weapons = new WeaponCollection(this);
        }

        /// <summary>A ped in a vehicle is where the vehicle is.</summary>
        public override Vector3 Position { get => IsInVehicle() ? CurrentVehicle.Position : base.Position; set => base.Position = value; }

        public TaskInvoker Task { get; }
        public WeaponCollection Weapons { get; }
        /// <summary>Ambient peds start in the civilians' group, the player in the player's.</summary>
        public RelationshipGroup RelationshipGroup { get; set; } = "CIVMALE";
        public PedGroup PedGroup { get; set; }
        public Vehicle CurrentVehicle { get; internal set; }
        public VehicleSeat SeatIndex { get; internal set; } = VehicleSeat.None;
        public Vehicle LastVehicle { get; internal set; }
        public bool IsHuman { get; set; } = true;
        public bool IsPlayer => this == Game.Player.Character;
        public bool BlockPermanentEvents { get; set; }
        public bool AlwaysKeepTask { get; set; }
        public bool CanBeTargetted { get; set; } = true;
        public bool CanWrithe { get; set; } = true;
        public bool CanSwitchWeapons { get; set; } = true;
        public bool NeverLeavesGroup { get; set; }
        public bool IsFleeing { get; set; }
        public bool IsInCombat => CombatTarget != null && CombatTarget.Exists();
        public bool IsInMeleeCombat { get; set; }
        public bool IsShooting { get; set; }
        public bool IsRunning { get; set; }
        public bool IsWalking { get; set; }
        public bool IsClimbing { get; set; }
        public bool IsVaulting { get; set; }
        public bool IsJacking { get; set; }
        public bool IsGettingIntoVehicle { get; set; }
        public bool IsInStealthMode { get; set; }
        public bool IsInjured => Health < 100;
        /// <summary>
        /// The game asks whether speech is really playing; here a line counts as playing for a
        /// fixed 2000 ms however long it is, so speech at GameTime 5000 reads true at 6999 and
        /// false at 7000, and a ped that never spoke (LastSpeechTime -1) reads false.
        /// </summary>
        public bool IsAmbientSpeechPlaying => LastSpeechTime >= 0 && Game.GameTime - LastSpeechTime < 2000;
        public bool WasKilledByStealth { get; set; }
        public int Money { get; set; }
        public int Armor { get; set; }
        public int Accuracy { get; set; } = 50;
        public int TimeOfDeath { get; internal set; }
        public string Voice { get; set; }
        public Entity Killer { get; set; }
        public Ped MeleeTarget { get; set; }
        /// <summary>The ped this one fights; set by a combat task or by the host.</summary>
        public Ped CombatTarget { get; set; }
        /// <summary>Every line of speech the ped played, in order.</summary>
        public List<string> Speech { get; } = new List<string>();
        internal int LastSpeechTime = -1;
        internal readonly HashSet<int> ConfigFlags = new HashSet<int>();

        public bool IsInVehicle() => CurrentVehicle != null && CurrentVehicle.Exists();
        public bool IsInVehicle(Vehicle vehicle) => IsInVehicle() && CurrentVehicle == vehicle;
        public bool IsInCombatAgainst(Ped target) => CombatTarget == target;

        /// <summary>
        /// No sound plays and the modifier is ignored; the line's name is only appended to Speech
        /// and stamped with the game time.
        /// </summary>
        public void PlayAmbientSpeech(string speechName, SpeechModifier modifier = SpeechModifier.Standard)
        {
            Speech.Add(speechName);
            LastSpeechTime = Game.GameTime;
        }

        public bool GetConfigFlag(PedConfigFlagToggles flagId) => GetConfigFlag((int)flagId);
        public bool GetConfigFlag(int flagId) => ConfigFlags.Contains(flagId);
        public void SetConfigFlag(PedConfigFlagToggles flagId, bool value) => SetConfigFlag((int)flagId, value);

        public void SetConfigFlag(int flagId, bool value)
        {
            if (value) ConfigFlags.Add(flagId); else ConfigFlags.Remove(flagId);
        }

        public PedBoneCollection Bones => new PedBoneCollection(this);
        /// <summary>Who damaged the ped; the host or a test adds them.</summary>
        public List<EntityDamageRecord> DamageRecords { get; } = new List<EntityDamageRecord>();
        public int ShootRate { get; set; } = 100;
        public int TaskSequenceProgress { get; set; } = -1;

        /// <summary>Makes the ped persistent and leaves its tasks as they are.</summary>
        public void SetIsPersistentNoClearTask(bool value) => IsPersistent = value;

        public Relationship GetRelationshipWithPed(Ped ped) => RelationshipGroup.GetRelationshipBetweenGroups(ped.RelationshipGroup);

        public void Kill()
        {
            Health = 0;
            TimeOfDeath = Game.GameTime;
        }

        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat) => vehicle.PutPed(this, seat);

        public override void Delete()
        {
            CurrentVehicle?.RemovePed(this);
            base.Delete();
        }
    }

    public sealed class PedBoneCollection
    {
        private readonly Ped _ped;

        internal PedBoneCollection(Ped ped) { _ped = ped; }

        /// <summary>Every bone sits at the ped's position, the head 0.7 m above it.</summary>
        public PedBone this[Bone bone] => new PedBone(_ped.Position + new Vector3(0, 0, bone == Bone.SkelHead ? 0.7f : 0f));
    }

    public sealed class PedBone
    {
        internal PedBone(Vector3 position) { Position = position; }

        public Vector3 Position { get; }
    }

    public struct EntityDamageRecord
    {
        public EntityDamageRecord(Entity attacker, WeaponHash weapon)
        {
            Attacker = attacker;
            WeaponHash = weapon;
        }

        public Entity Attacker { get; }
        public WeaponHash WeaponHash { get; }
    }

    public sealed class PedGroup
    {
        public PedGroup(int handle = 0) { Handle = handle; }
        public int Handle { get; }
        public List<Ped> Members { get; } = new List<Ped>();

        /// <summary>
        /// The leader flag is ignored, so no ped becomes the group's leader, unlike the game, where
        /// passing true makes it one.
        /// </summary>
        public void Add(Ped ped, bool leader)
        {
            if (!Members.Contains(ped)) Members.Add(ped);
            ped.PedGroup = this;
        }

        public void Remove(Ped ped)
        {
            Members.Remove(ped);
            if (ped.PedGroup == this) ped.PedGroup = null;
        }
    }

    /// <summary>Tasks are recorded on the ped, not simulated: the last one given and the whole history.</summary>
    public sealed class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped) { _ped = ped; }

        public string Current => History.Count > 0 ? History[History.Count - 1] : null;
        public List<string> History { get; } = new List<string>();

        private void Record(string name, Entity target = null)
        {
            History.Add(name);
            if (target is Ped ped && (name == nameof(FightAgainst))) _ped.CombatTarget = ped;
        }

        public void ClearAll() { Record(nameof(ClearAll)); _ped.CombatTarget = null; }
        public void ClearAllImmediately() { Record(nameof(ClearAllImmediately)); _ped.CombatTarget = null; }
        public void FightAgainst(Ped target) => Record(nameof(FightAgainst), target);
        public void FightAgainst(Ped target, int duration) => Record(nameof(FightAgainst), target);
        public void FightAgainstHatedTargets(float radius) => Record(nameof(FightAgainstHatedTargets));
        public void FleeFrom(Ped ped, int duration = -1) { Record(nameof(FleeFrom)); _ped.IsFleeing = true; }
        public void FleeFrom(Vector3 position, int duration = -1) { Record(nameof(FleeFrom)); _ped.IsFleeing = true; }
        public void ReactAndFlee(Ped ped) { Record(nameof(ReactAndFlee)); _ped.IsFleeing = true; }
        public void HandsUp(int duration) => Record(nameof(HandsUp));
        public void Cower(int duration) => Record(nameof(Cower));
        public void StandStill(int duration) => Record(nameof(StandStill));
        public void AimAt(Entity target, int duration) => Record(nameof(AimAt));
        public void AimAt(Vector3 target, int duration) => Record(nameof(AimAt));
        public void LookAt(Entity target, int duration = -1) => Record(nameof(LookAt));
        public void LookAt(Vector3 position, int duration = -1) => Record(nameof(LookAt));
        public void TurnTo(Entity target, int duration = -1) => Record(nameof(TurnTo));
        public void TurnTo(Vector3 position, int duration = -1) => Record(nameof(TurnTo));
        public void GoTo(Entity target, Vector3 offset = default, int timeout = -1) { Record(nameof(GoTo)); Destination = target.Position + offset; }
        public void GoTo(Vector3 position, int timeout = -1) { Record(nameof(GoTo)); Destination = position; }
        public void RunTo(Vector3 position, bool ignorePaths = false, int timeout = -1) { Record(nameof(RunTo)); Destination = position; }

        /// <summary>Where the last task to go somewhere sends the ped.</summary>
        public Vector3 Destination { get; private set; }
        public void WanderAround() => Record(nameof(WanderAround));
        public void WanderAround(Vector3 position, float radius) => Record(nameof(WanderAround));
        public void UseMobilePhone() => Record(nameof(UseMobilePhone));
        public void UseMobilePhone(int duration) => Record(nameof(UseMobilePhone));
        public void StartScenario(string name, float heading) => Record(nameof(StartScenario) + ":" + name);
        public void StartScenario(string name, Vector3 position, float heading) => Record(nameof(StartScenario) + ":" + name);
        public void PlayAnimation(string animDict, string animName) => Record(nameof(PlayAnimation) + ":" + animName);
        public void PlayAnimation(string animDict, string animName, float blendInSpeed, int duration, AnimationFlags flags) => Record(nameof(PlayAnimation) + ":" + animName);
        public void PlayAnimation(string animDictionary, string animationName, float speed, int duration, AnimationFlags flag, float playbackRate = 0f) => Record(nameof(PlayAnimation) + ":" + animationName);
        public void PlayAnimation(string animDict, string animName, float blendInSpeed, float blendOutSpeed, int duration, AnimationFlags flags, float playbackRate) => Record(nameof(PlayAnimation) + ":" + animName);

        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat = VehicleSeat.Any, int timeout = -1, float speed = 1f, EnterVehicleFlags flag = EnterVehicleFlags.None) => Record(nameof(EnterVehicle));
        public void LeaveVehicle(LeaveVehicleFlags flags = LeaveVehicleFlags.None) => Record(nameof(LeaveVehicle));
        public void LeaveVehicle(Vehicle vehicle, LeaveVehicleFlags flags) => Record(nameof(LeaveVehicle));
        public void LeaveVehicle(Vehicle vehicle, bool closeDoor) => Record(nameof(LeaveVehicle));
        public void WarpIntoVehicle(Vehicle vehicle, VehicleSeat seat) { Record(nameof(WarpIntoVehicle)); vehicle.PutPed(_ped, seat); }
        public void WarpOutOfVehicle(Vehicle vehicle) { Record(nameof(WarpOutOfVehicle)); vehicle.RemovePed(_ped); }
        public void CruiseWithVehicle(Vehicle vehicle, float speed, DrivingStyle style = DrivingStyle.Normal) { Record(nameof(CruiseWithVehicle)); CruiseSpeed = speed; }
        public void DriveTo(Vehicle vehicle, Vector3 target, float radius, float speed, DrivingStyle style = DrivingStyle.Normal) { Record(nameof(DriveTo)); CruiseSpeed = speed; }
        public void VehicleChase(Ped target) => Record(nameof(VehicleChase));
        public void StartVehicleMission(Vehicle vehicle, Vector3 target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDistance, float straightLineDistance, bool driveAgainstTraffic) { Record(nameof(StartVehicleMission)); CruiseSpeed = cruiseSpeed; }
        public void StartVehicleMission(Vehicle vehicle, Ped target, VehicleMissionType missionType, float cruiseSpeed, VehicleDrivingFlags drivingFlags, float targetReachedDistance, float straightLineDistance, bool driveAgainstTraffic) { Record(nameof(StartVehicleMission)); CruiseSpeed = cruiseSpeed; }

        /// <summary>The cruise speed of the last driving task given.</summary>
        public float CruiseSpeed { get; private set; }
    }

    public sealed class Weapon
    {
        internal Weapon(WeaponHash hash, int ammo) { Hash = hash; Ammo = ammo; }

        public WeaponHash Hash { get; }
        public int Ammo { get; set; }
        public WeaponGroup Group => WeaponCollection.GroupOf(Hash);
    }

    public sealed class WeaponCollection
    {
        private readonly Ped _ped;
        private readonly Dictionary<WeaponHash, Weapon> _weapons = new Dictionary<WeaponHash, Weapon>();
        private WeaponHash _current = WeaponHash.Unarmed;

        internal WeaponCollection(Ped ped) { _ped = ped; }

        public Weapon Current => _current == WeaponHash.Unarmed || !_weapons.TryGetValue(_current, out var w) ? new Weapon(WeaponHash.Unarmed, 0) : w;
        /// <summary>
        /// The game ranks a ped's weapons to pick its best; here it is the first non-melee weapon
        /// the dictionary yields, then any weapon at all, then a fresh Unarmed with 0 ammo.
        /// </summary>
        public Weapon BestWeapon => _weapons.Values.Where(w => w.Group != WeaponGroup.Melee).FirstOrDefault() ?? _weapons.Values.FirstOrDefault() ?? new Weapon(WeaponHash.Unarmed, 0);
        public IEnumerable<WeaponHash> All => _weapons.Keys;

        /// <summary>
        /// isAmmoLoaded is ignored, and a weapon already held keeps its object and has the new ammo
        /// added to its count.
        /// </summary>
        public Weapon Give(WeaponHash weapon, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            if (!_weapons.TryGetValue(weapon, out var w)) _weapons[weapon] = w = new Weapon(weapon, ammoCount);
            else w.Ammo += ammoCount;
            if (equipNow) _current = weapon;
            return w;
        }

        public Weapon this[WeaponHash hash] => _weapons.TryGetValue(hash, out var w) ? w : null;

        public bool HasWeapon(WeaponHash weapon) => weapon == WeaponHash.Unarmed || _weapons.ContainsKey(weapon);

        public bool Select(WeaponHash weapon) => Select(weapon, true);

        /// <summary>
        /// equipNow is ignored: the weapon becomes current at once either way, where the game plays
        /// the draw animation when it is false.
        /// </summary>
        public bool Select(WeaponHash weapon, bool equipNow)
        {
            if (!HasWeapon(weapon)) return false;
            _current = weapon;
            return true;
        }

        /// <summary>A ped whose weapon in hand is taken takes up its best remaining one.</summary>
        public void Remove(WeaponHash weapon)
        {
            _weapons.Remove(weapon);
            if (_current == weapon) _current = BestWeapon.Hash;
        }

        public void Remove(Weapon weapon) => Remove(weapon.Hash);

        public void RemoveAll()
        {
            _weapons.Clear();
            _current = WeaponHash.Unarmed;
        }

        public void Drop() => Remove(_current);

        /// <summary>Melee weapons by their names, everything else counts as a firearm.</summary>
        internal static WeaponGroup GroupOf(WeaponHash hash)
        {
            switch (hash)
            {
                case WeaponHash.Unarmed: return WeaponGroup.Unarmed;
                case WeaponHash.Bat: case WeaponHash.Crowbar: case WeaponHash.Knife: case WeaponHash.KnuckleDuster: case WeaponHash.SwitchBlade:
                    return WeaponGroup.Melee;
                default: return WeaponGroup.Pistol;
            }
        }
    }
}
