/*
 * Tracks on-foot peds the player is aiming at and hands each one to a ThreatenedPerson that runs
 * its reaction. Process first ticks or drops existing entries. Then, only while the player is
 * free-aiming, it scans peds within 20 units. It creates one entry per ped handle for those that
 * are suitable, are targeted and can see the player.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System.Collections.Generic;
using System.Linq;

public static class ThreatResponder
{
    private static HashSet<ThreatenedPerson> ThreatenedPeople = new HashSet<ThreatenedPerson>();
    private static Scaleform InstructionalButtons = new Scaleform("instructional_buttons");

    public static void Process()
    {

        foreach (var person in ThreatenedPeople.ToHashSet())
        {
            if (person.MarkedForRemoval)
            {
                ThreatenedPeople.Remove(person);
            }
            else person.ProcessThreatTick();
        }

        if (!SafeNative.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player)) return;

        var nearbyPeds = World.GetNearbyPeds(Game.Player.Character, 20f);
        for (int i = 0; i < nearbyPeds.Length; i++)
        {
            var ped = nearbyPeds[i];
            if (!IsPedSuitable(ped) || !IsPedThreatened(ped)) continue;

            // Armed peds not yet in combat have events blocked on each tick they are aimed at,
            // even when already tracked.
            if (ped.HasFirearm() && !ped.IsInCombat) ped.BlockPermanentEvents = true;
            if (ThreatenedPeople.Any(p => p.Actor.Handle == ped.Handle)) continue;

            var threatened = new ThreatenedPerson(ped);
            ThreatenedPeople.Add(threatened);
        }
    }

    private static bool IsPedSuitable(Ped ped)
    {
        if (ped.IsPersistent && !ped.IsOwnedByImmersify()) return false;

        return !ped.IsCop() && !ped.IsInVehicle()
            && !ped.GetCustomDataAsBool("IsWitness")
            && !ped.IsDead && ped.IsHuman && ped.Exists()
               && ped.GetRelationshipWithPed(Game.Player.Character) != Relationship.Companion;
    }
    private static bool IsPedThreatened(Ped ped)
    {
        return IsPlayerAimingAtPed(ped) && ped.CanSeePlayer();
    }

    public static bool IsPlayerAimingAtPed(Ped ped)
    {
        if (!SafeNative.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player)) return false;
        var aimedEntity = Game.Player.TargetedEntity;
        // Relies on the player's current target, so this is true only for the exact entity locked
        // on.
        if (aimedEntity != null) return aimedEntity.Handle == ped.Handle;
        return false;
    }
    /// <summary>
    /// Builds a single Context-button prompt labelled Rob and draws it fullscreen. ThreatenedPerson
    /// calls it on each tick while a robbery is on offer.
    /// </summary>
    public static void DrawRobberyUI()
    {
        InstructionalButtons.CallFunction("CLEAR_ALL");
        InstructionalButtons.CallFunction("TOGGLE_MOUSE_BUTTONS", 0);
        InstructionalButtons.CallFunction("CREATE_CONTAINER");
        InstructionalButtons.CallFunction("SET_DATA_SLOT", 0, "~INPUT_CONTEXT~", "Rob");
        InstructionalButtons.CallFunction("DRAW_INSTRUCTIONAL_BUTTONS", -1);
        SafeNative.Call(Hash.DRAW_SCALEFORM_MOVIE_FULLSCREEN, InstructionalButtons.Handle, 255, 255, 255, 255, 0);
    }
}
