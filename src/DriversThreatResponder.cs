/*
 * Makes unarmed drivers stop, get out and flee when the player aims at them, and sends armed
 * drivers to fight. Process runs only while the player is free-aiming. It considers peds within 30
 * units that are in a vehicle, are not gang members, cops or companions, and are not in aircraft
 * or ignored vehicles. A low stored roll, a speed of 50 or less and the mutual aim check start
 * HandleThreatenedPed, which records a stage and schedules async steps that advance it. CleanUp
 * runs every 60000 ms and purges peds that no longer exist.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;

public static class DriversThreatResponder
{
    /// <summary>
    /// Per-ped stage: -1 when handling starts, then 1 (halted with animation), 2 (leaving the
    /// vehicle) and 3 (fleeing). Any entry also stops Process from starting handling again.
    /// </summary>
    private static Dictionary<Ped, int> pedsProcessStage = new Dictionary<Ped, int>();
    /// <summary>
    /// Roll from Util.RandomInt(1, 100), made once per ped so the outcome stays fixed across ticks.
    /// </summary>
    private static Dictionary<Ped, int> pedChances = new Dictionary<Ped, int>();
    private static Dictionary<Ped, int> lastThreatenedAt = new Dictionary<Ped, int>();
    private static PeriodicExecutor cleaner = new PeriodicExecutor(CleanUp, 60000);

    private static HashSet<VehicleHash> IgnoredVehicles = new HashSet<VehicleHash> {
        VehicleHash.Rhino, VehicleHash.Khanjali
    };

    public static void Process()
    {
        cleaner.Update();

        if (!SafeNative.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player)) return;

        var nearbyPeds = World.GetNearbyPeds(Game.Player.Character, 30);

        foreach (Ped ped in nearbyPeds)
        {
            if (!ped.IsInVehicle()) continue;
            if (GangData.IsPedGangMember(ped) || GangData.IsPedCop(ped) || !ped.IsHuman)
                continue;
            if (ped.GetRelationshipWithPed(Game.Player.Character) == Relationship.Companion)
                continue;
            if (ped.CurrentVehicle.IsHelicopter || ped.CurrentVehicle.IsPlane
                || IgnoredVehicles.Contains((VehicleHash)ped.CurrentVehicle.Model.Hash)) continue;
            if (!pedChances.ContainsKey(ped)) pedChances[ped] = Util.RandomInt(1, 100);
            // With a configured chance of 30, a roll of 25 continues and a roll of 30 is skipped
            // for good. A vehicle faster than 50 is skipped only for this tick.
            if (pedChances[ped] >= Config.General.PedChanceToSurrenderVehicle 
                || ped.CurrentVehicle.Speed > 50) continue;
            if (pedsProcessStage.ContainsKey(ped)) continue;

            if (IsPedThreatened(ped))
            {
                // Peds whose best weapon is neither unarmed nor melee fight instead and get no
                // stage entry.
                bool shouldFight = ped.Weapons.BestWeapon.Group != WeaponGroup.Unarmed && ped.Weapons.BestWeapon.Group != WeaponGroup.Melee;
                if (shouldFight)
                {
                    ped.Task.FightAgainst(Game.Player.Character);
                } else
                {
                    DebugService.Log("[ThreatProcessor] Player aims at ped's vehicle...", ped);
                    // -1 is below every stage guard, so the first step can run.
                    pedsProcessStage[ped] = -1;
                    lastThreatenedAt[ped] = Game.GameTime;
                    HandleThreatenedPed(ped);
                }
            }
        }
    }

    private static void HandleThreatenedPed(Ped ped)
    {
        if (!pedsProcessStage.ContainsKey(ped)) return;
        SafeNative.Call(Hash.REQUEST_ANIM_SET, "veh@busted_truck");
        int threatenedAt = Game.GameTime;
        if (!lastThreatenedAt.ContainsKey(ped)) lastThreatenedAt[ped] = threatenedAt;

        var key = $"threatenedPedHandling:{ped.Handle}";
        GlobalAsync.Ensure(key, () => new ContinuousAsyncEvent(
            () => ped.IsInVehicle() && (IsPedThreatened(ped) || Game.GameTime - lastThreatenedAt[ped] <= 1500),
            () => {
                if (IsPedThreatened(ped)) lastThreatenedAt[ped] = Game.GameTime;
                // For the first 2000 ms after handling starts, the vehicle is braked with
                // BringToHalt(3f). After that its speed is forced to 0 on each run.
                if (ped.IsInVehicle() && (Game.GameTime - threatenedAt <= 2000))
                    ped.CurrentVehicle.BringToHalt(3f);
                else if (ped.IsInVehicle())
                    ped.CurrentVehicle.Speed = 0;
                // Stage guards make each step fire once and never move the stage backward; once
                // the entry is removed, no step fires.
                if (!pedsProcessStage.TryGetValue(ped, out int stage) || stage >= 1) return;
                pedsProcessStage[ped] = 1;
                ped.Task.PlayAnimation("veh@busted_truck", "stay_in_car_crim", 8, -1, AnimationFlags.UpperBodyOnly | AnimationFlags.Secondary);
            },
            () => {
                if (!ped.IsInVehicle() && !ped.IsFleeing) {
                    ped.Task.ReactAndFlee(Game.Player.Character);
                }
            }, 100,
            key
        ));

        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => IsPedThreatened(ped),
            () => {
                if (!pedsProcessStage.TryGetValue(ped, out int stage) || stage >= 2) return;
                pedsProcessStage[ped] = 2;
                ped.Task.LeaveVehicle(LeaveVehicleFlags.None);
            },
            () => {
                if (!ped.IsInVehicle() && !ped.IsFleeing) {
                    ped.Task.ReactAndFlee(Game.Player.Character);
                }
            }, 4000));


        GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
            () => IsPedThreatened(ped),
            () => {
                if (!pedsProcessStage.TryGetValue(ped, out int stage) || stage >= 3) return;
                pedsProcessStage[ped] = 3;
                ped.Task.ReactAndFlee(Game.Player.Character);
            },
            () => {
                if (!ped.IsInVehicle() && !ped.IsFleeing) {
                    ped.Task.ReactAndFlee(Game.Player.Character);
                }
            }, 6000));


        // Removing the stage after 8000 ms disables every pending step and lets Process pick the
        // ped up again.
        GlobalAsync.AddAsyncEvent(new DelayedAsyncEvent(8000, () => pedsProcessStage.Remove(ped)));
    }

    public static bool IsPedThreatened(Ped ped)
    {
        return IsPlayerAimingAtPed(ped) && IsPlayerInNPCsFOV(ped);
    }

    public static bool IsPlayerAimingAtPed(Ped ped)
    {
        if (!SafeNative.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player))
        {
            return false;
        }

        Vector3 playerPosition = Game.Player.Character.Position;
        Vector3 pedPosition = ped.Position;
        Vector3 aimDirection = GameplayCamera.Direction;

        Vector3 toPed = pedPosition - playerPosition;
        toPed.Normalize();

        float dotProduct = Vector3.Dot(toPed, aimDirection);
        // Angle in degrees between the aim direction and the direction to the ped. A dot of 0.99
        // gives about 8.1 and passes; 0.98 gives about 11.5 and fails.
        float angleToPed = (float)Math.Acos(dotProduct) * (180.0f / (float)Math.PI);

        if (angleToPed >= 10.0f)
        {
            return false;
        }

        Entity ignoreEntity = ped.IsInVehicle() ? (Entity)ped.CurrentVehicle : ped;
        RaycastResult raycast = World.Raycast(playerPosition, pedPosition, (IntersectFlags)511, null);

        // Any hit entity other than the ped or its vehicle counts as blocking the aim.
        if (raycast.HitEntity != null && raycast.HitEntity != ignoreEntity)
        {
            return false;
        }

        return true;
    }

    public static bool IsPlayerInNPCsFOV(Ped npc)
    {
        Vector3 toPlayer = Game.Player.Character.Position - npc.Position;
        toPlayer.Normalize();

        float angleToPlayer = Vector3.Angle(npc.ForwardVector, toPlayer);

        // Allows 130 degrees either side of the ped's forward vector, so only a player roughly
        // behind the ped is out of view. A player 90 degrees to the side passes; one directly
        // behind, at 180, fails.
        bool isInFOV = angleToPlayer <= 130;
        bool isLineOfSightClear = SafeNative.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, npc, Game.Player.Character, 17);

        return isInFOV && isLineOfSightClear;
    }

    private static void CleanUp()
    {
        // Gone peds are collected first because the dictionaries cannot be modified while their
        // keys are enumerated.
        var purgatory = new HashSet<Ped>();
        foreach (var ped in pedChances.Keys)
        {
            if (!ped.Exists())
            {
                purgatory.Add(ped);
            }
        }
        foreach (var ped in pedsProcessStage.Keys)
        {
            if (!ped.Exists() && !purgatory.Contains(ped))
            {
                purgatory.Add(ped);
            }
        }
        foreach(var ped in purgatory)
        {
            pedChances.Remove(ped);
            pedsProcessStage.Remove(ped);
        }
    }
}
