// Stand-in for the game's script host (not the real library): native calls, answered from the world state.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA.Native
{
    public class InputArgument
    {
        internal InputArgument(object value) { Value = value; }

        public object Value { get; }

        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(byte value) => new InputArgument((int)value);
        public static implicit operator InputArgument(Player value) => new InputArgument(value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(unchecked((int)value));
        public static implicit operator InputArgument(long value) => new InputArgument(unchecked((int)value));
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(double value) => new InputArgument((float)value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Enum value) => new InputArgument(Convert.ToInt32(unchecked((int)Convert.ToInt64(value))));
        public static implicit operator InputArgument(Entity value) => new InputArgument(value);
        public static implicit operator InputArgument(Blip value) => new InputArgument(value);
        public static implicit operator InputArgument(Model value) => new InputArgument(value.Hash);
        public static implicit operator InputArgument(RelationshipGroup value) => new InputArgument(value.Hash);
        public static implicit operator InputArgument(OutputArgument value) => new InputArgument(value);

        public override string ToString() => Value?.ToString() ?? "null";
    }

    public class OutputArgument
    {
        internal object Result;

        public T GetResult<T>() =>
            Result is T t ? t : Result == null ? default
            : typeof(T).IsEnum ? (T)Enum.ToObject(typeof(T), Result) : (T)Convert.ChangeType(Result, typeof(T));
    }

    public static class Function
    {
        /// <summary>Every native call, in order: the hash and its arguments.</summary>
        public static readonly List<KeyValuePair<Hash, object[]>> CallLog = new List<KeyValuePair<Hash, object[]>>();

        public static void Call(Hash hash, params InputArgument[] arguments) => Call<object>(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object[] args = arguments.Select(a => a?.Value).ToArray();
            CallLog.Add(new KeyValuePair<Hash, object[]>(hash, args));
            object result = Answer(hash, args);
            if (result == null || typeof(T) == typeof(object)) return result is T t ? t : default;
            if (result is T typed) return typed;
            if (typeof(T).IsEnum) return (T)Enum.ToObject(typeof(T), result);
            return (T)Convert.ChangeType(result, typeof(T));
        }

        private static Entity EntityArg(object[] args, int i) =>
            i >= args.Length ? null : args[i] is Entity e ? e : args[i] is int handle ? World.FindEntity(handle) : null;

        private static Model ModelArg(object[] args, int i) => new Model(args[i] is int h ? h : 0);

        /// <summary>
        /// Only the hashes listed get an answer; any other native returns null, so Call&lt;T&gt;
        /// gives default(T) and nothing changes, whereas the real library runs the game's own
        /// native.
        /// </summary>
        private static object Answer(Hash hash, object[] args)
        {
            switch (hash)
            {
                case Hash.GET_ZONE_AT_COORDS: return 0;
                case Hash.GET_ZONE_SCUMMINESS: return 0; // the city is one zone, of the best sort
                case Hash.GET_VEHICLE_MODEL_VALUE: return World.ModelValues.TryGetValue(ModelArg(args, 0).Hash, out int value) ? value : 0;
                case Hash.GET_ENTITY_SCRIPT: return EntityArg(args, 0)?.OwnerScript ?? "";
                case Hash.DOES_ENTITY_EXIST: return EntityArg(args, 0)?.Exists() == true;
                case Hash.GET_HASH_KEY: return Game.GenerateHash(args[0] as string);
                // The task-type argument is ignored: a ped whose last recorded task is
                // FightAgainst reads 1 for any task asked about, while the game reports the status
                // of the task named.
                case Hash.GET_SCRIPT_TASK_STATUS: return (EntityArg(args, 0) as Ped)?.Task.Current == "FightAgainst" ? 1 : 7; // performing, or finished
                case Hash.IS_MODEL_VALID:
                case Hash.IS_MODEL_IN_CDIMAGE: return ModelArg(args, 0).IsPed || ModelArg(args, 0).IsVehicle;
                case Hash.IS_MODEL_LOADED: return ModelArg(args, 0).IsValid;
                case Hash.IS_MODEL_A_VEHICLE: return ModelArg(args, 0).IsVehicle;
                case Hash.IS_MODEL_A_PED: return ModelArg(args, 0).IsPed;
                case Hash.IS_THIS_MODEL_A_BOAT: return ModelArg(args, 0).IsBoat;
                case Hash.IS_THIS_MODEL_A_HELI: return ModelArg(args, 0).IsHelicopter;
                case Hash.IS_THIS_MODEL_A_PLANE: return ModelArg(args, 0).IsPlane;
                case Hash.IS_THIS_MODEL_A_TRAIN: return ModelArg(args, 0).IsTrain;
                case Hash.GET_VEHICLE_CLASS_FROM_NAME: return (int)World.ClassOf(ModelArg(args, 0));
                // These report loaded at once with no request made, where the game returns false
                // until the asset has streamed in.
                case Hash.HAS_ANIM_DICT_LOADED:
                case Hash.HAS_CLIP_SET_LOADED:
                case Hash.HAS_NAMED_PTFX_ASSET_LOADED: return true;
                case Hash.IS_PED_IN_ANY_POLICE_VEHICLE:
                    return (EntityArg(args, 0) as Ped)?.CurrentVehicle?.Model.IsEmergencyVehicle == true;
                case Hash.IS_PLAYER_FREE_AIMING: return Game.Player.IsFreeAiming;
                case Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY: return Game.Player.IsFreeAiming && Game.Player.TargetedEntity == EntityArg(args, 1);
                // No line-of-sight test is made, so two existing entities see each other through
                // walls.
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY: return EntityArg(args, 0)?.Exists() == true && EntityArg(args, 1)?.Exists() == true;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY: return EntityArg(args, 0)?.HasBeenDamagedBy(EntityArg(args, 1)) == true;
                case Hash.IS_ENTITY_TOUCHING_MODEL:
                    return EntityArg(args, 0)?.Touching.Any(e => e.Model.Hash == ModelArg(args, 1).Hash) == true;
                // Only the animation name in args[2] is matched and the dictionary in args[1] is
                // ignored, unlike the game, which checks both.
                case Hash.IS_ENTITY_PLAYING_ANIM:
                    return (EntityArg(args, 0) as Ped)?.Task.History.Contains("PlayAnimation:" + args[2]) == true;
                case Hash.TASK_PLAY_ANIM:
                    (EntityArg(args, 0) as Ped)?.Task.History.Add("PlayAnimation:" + args[2]);
                    return null;
                case Hash.HAS_PED_GOT_WEAPON:
                    return (EntityArg(args, 0) as Ped)?.Weapons.HasWeapon(unchecked((WeaponHash)(int)args[1])) == true;
                case Hash.GET_WEAPONTYPE_GROUP: return (int)WeaponCollection.GroupOf(unchecked((WeaponHash)(int)args[0]));
                case Hash.SET_CURRENT_PED_WEAPON:
                    (EntityArg(args, 0) as Ped)?.Weapons.Select(unchecked((WeaponHash)(int)args[1]));
                    return null;
                case Hash.GET_CURRENT_PED_WEAPON:
                    if (args.Length > 1 && args[1] is OutputArgument weapon && EntityArg(args, 0) is Ped armed)
                    {
                        weapon.Result = unchecked((int)armed.Weapons.Current.Hash);
                        return armed.Weapons.Current.Hash != WeaponHash.Unarmed;
                    }
                    return false;
                // The coordinates passed are ignored and the height at the origin is written out,
                // with true returned even where the game would find no ground.
                case Hash.GET_GROUND_Z_FOR_3D_COORD:
                    if (args.Length > 3 && args[3] is OutputArgument z) z.Result = World.GetGroundHeight(Vector3.Zero);
                    return true;
                case Hash.SET_PED_CONFIG_FLAG:
                    if (EntityArg(args, 0) is Ped flagged) flagged.SetConfigFlag((PedConfigFlagToggles)(int)args[1], (bool)args[2]);
                    return true;
                case Hash.REPORT_CRIME:
                    Game.Player.WantedLevel = System.Math.Max(Game.Player.WantedLevel, 1);
                    return null;
                default: return null;
            }
        }
    }
}
