/*
 * Works out, once per frame, which crime the local player is committing. It runs checks in a fixed
 * priority order and returns the first match: recent kills, melee hits, carjacking or break-ins,
 * aiming at an unarmed person, shooting at a person, and plain firing. Detect is the per-frame
 * entry point. When cameras are near and the player is not wanted, it first suppresses every crime
 * kind natively, then stores the result in CurrentPlayerCrime and advances the kill cleaner and
 * async events. The kill timestamps in reportedKills are shared by detection and the cleaner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
public static class CrimeDetector
{
    /// <summary>
    /// Peds with this config flag set are skipped by every ped-based check below.
    /// </summary>
    private const int DontInfluenceWantedLevelFlag = 42;

    private static bool SkipCrimeDetection { get; set; } = false;

    private static AsyncEventsManager eventsManager = new AsyncEventsManager();

    public static bool StopCrimeSuppressionByWitness { get; set; } = false;
    public static bool StopCrimeSuppressionByCamera { get; set; } = false;

    public static CrimeKind CurrentPlayerCrime;

    /// <summary>
    /// Maps each killed ped to the GameTime when its kill was first seen, and keeps the entry until
    /// the ped stops existing.
    /// </summary>
    public static Dictionary<GTA.Ped, int> reportedKills = new Dictionary<GTA.Ped, int>();

    /// <summary>
    /// Calls CleanReportedKills on a 60000 interval. It only advances through the Update call in
    /// Detect.
    /// </summary>
    public static PeriodicExecutor reportedKillsCleaner = new PeriodicExecutor(CleanReportedKills, 60000);

    public static CrimeKind DetectCurrentPlayerCrime()
    {
        if (SkipCrimeDetection)
            return CrimeKind.None;

        var peds = GTA.World.GetAllPeds();

        foreach (var ped in peds)
        {
            if (ped.GetConfigFlag(DontInfluenceWantedLevelFlag))
                continue;

            // The kill counts as already reported once 8500 or more has passed since it was first
            // recorded. For example, recorded at 10000, the ped is skipped from 18500 on.
            var isKillReported = reportedKills.ContainsKey(ped) && !(GTA.Game.GameTime - reportedKills[ped] < 8500);

            if (ped != null && ped.Exists() && ped.IsHuman && ped.IsDead && ped.Killer == GTA.Game.Player.Character && GTA.Game.GameTime - ped.TimeOfDeath <= 2000 && !isKillReported)
            {
                // Persistent peds only count when PedExtensions.IsOwnedByImmersify accepts them.
                if (!ped.IsPersistent || PedExtensions.IsOwnedByImmersify(ped))
                {
                    if (!reportedKills.ContainsKey(ped))
                        reportedKills[ped] = GTA.Game.GameTime;

                    // A kill yields KillPed only while the first record is at most 8000 old and
                    // the death is at most 2000 old.
                    if (GTA.Game.GameTime - reportedKills[ped] <= 8000)
                        return CrimeKind.KillPed;
                }
            }
        }

        if (GTA.Game.Player.Character.IsInMeleeCombat && GTA.Game.Player.TargetedEntity != null && GTA.Game.Player.TargetedEntity is GTA.Ped targetedEntityPed && targetedEntityPed.IsHuman
            && targetedEntityPed.CanBeTargetted
            && !targetedEntityPed.GetConfigFlag(DontInfluenceWantedLevelFlag))
            return CrimeKind.HitPed;

        if (GTA.Game.Player.Character.IsJacking)
        {
            // Takes the first vehicle within 2 of the player. Jacking counts only if that vehicle
            // has an existing driver.
            var vehicle = GTA.World.GetNearbyVehicles(GTA.Game.Player.Character, 2f).FirstOrDefault();

            if (vehicle != null && vehicle.Driver != null && vehicle.Driver.Exists())
            {
                DebugService.Log("Player is jacking! (1)", null, true);
                return CrimeKind.StealCar;
            }
        }

        if (GTA.Game.Player.Character.IsGettingIntoVehicle)
        {
            var vehicle = GTA.World.GetNearbyVehicles(GTA.Game.Player.Character, 2f).FirstOrDefault();

            // Getting into a vehicle counts as theft only when the first nearby vehicle is in the
            // CanBeBrokenInto lock state.
            if (vehicle != null && vehicle.LockStatus == GTA.VehicleLockStatus.CanBeBrokenInto)
            {
                DebugService.Log("Player is jacking! (2)", null, true);
                return CrimeKind.StealCar;
            }
        }

        // Aiming a weapon without firing at a person who holds no non-melee weapon counts as a
        // gunpoint threat; an armed target does not.
        if (GTA.Game.Player.TargetedEntity != null && !GTA.Game.Player.Character.IsShooting && GTA.Game.Player.TargetedEntity is GTA.Ped targetedEntity && targetedEntity.IsAlive && SafeNative.Call<bool>(GTA.Native.Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, GTA.Game.Player, GTA.Game.Player.TargetedEntity)
            && targetedEntity.IsHuman && !targetedEntity.GetConfigFlag(DontInfluenceWantedLevelFlag)
            && !PedWeaponsManager.HasNonMeleeWeapon(targetedEntity)
            && GTA.Game.Player.Character.Weapons.Current.Group != GTA.WeaponGroup.Unarmed
        )
        {
            return CrimeKind.ShootNonLethalPed;
        }

        // Firing while targeting a human ped ranks above plain discharge.
        if (GTA.Game.Player.TargetedEntity != null && GTA.Game.Player.Character.IsShooting && GTA.Game.Player.TargetedEntity is GTA.Ped shotPed )
        {
            if (shotPed.IsHuman && !shotPed.GetConfigFlag(DontInfluenceWantedLevelFlag))
                return CrimeKind.ShootPed;
        }

        // Any shot that matched no earlier check still counts as a crime.
        if (GTA.Game.Player.Character.IsShooting)
        {
            return CrimeKind.FirearmDischarge;
        }

        return CrimeKind.None;
    }

    public static Dictionary<CrimeKind, string> humanCrimeNames = new Dictionary<CrimeKind, string>()
    {
        { CrimeKind.KillPed, "commiting a homicide" },
        { CrimeKind.HitPed, "commiting an assault" },
        { CrimeKind.StealCar, "commiting a theft" },
        { CrimeKind.ShootNonLethalPed, "holding a person at a gunpoint" },
        { CrimeKind.ShootPed, "commiting an assault with a deadly weapon" },
        { CrimeKind.FirearmDischarge, "shooting" },
    };

    public static void Detect()
    {
        // Suppression runs before detection, only while the wanted level is 0 and cameras are
        // near. It covers every CrimeKind value, including None.
        if (!StopCrimeSuppressionByCamera && SecurityCameras.AreAnyCamerasNearPlayer() && GTA.Game.Player.WantedLevel == 0)
        {
            foreach (CrimeKind crime in Enum.GetValues(typeof(CrimeKind)))
                SafeNative.Call(GTA.Native.Hash.SUPPRESS_CRIME_THIS_FRAME, GTA.Game.Player, (int)crime);
        }

        CurrentPlayerCrime = DetectCurrentPlayerCrime();
        reportedKillsCleaner.Update();
        eventsManager.Update();
    }

    /// <summary>
    /// Ranks crime kinds from 0 for KillPed upward. Detection itself picks by check order, not by
    /// these values.
    /// </summary>
    public static Dictionary<CrimeKind, int> CrimesSeverity = new()
    {
        { CrimeKind.KillPed, 0 },
        { CrimeKind.ShootPed, 1 },
        { CrimeKind.ShootNonLethalPed, 2 },
        { CrimeKind.HitPed, 3 },
        { CrimeKind.FirearmDischarge, 4 },
        { CrimeKind.StealCar, 5 },
    };

    private static void CleanReportedKills()
    {
        // Iterates over a copy of the keys so that removing entries does not break the
        // enumeration.
        foreach (var key in reportedKills.Keys.ToHashSet())
        {
            if (!key.Exists())
                reportedKills.Remove(key);
        }
    }
}
