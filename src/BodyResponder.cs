/*
 * Each tick, this pairs dead bodies near the player with living bystanders who react to them, and
 * drives those reactions. Process first prunes the pool of candidate reactors and advances or
 * drops active BodyReactorPerson entries. It then scans peds within 50 units: living ones that
 * pass PedFitsReactorCriteria join the pool, and dead ones that pass BodyFitsCriteria and the cop,
 * killer and count checks get the first matching reactor from the pool. The ReactingPeople set and
 * each body's "ReactorsCount" custom data are the shared state that limits how many reactors a
 * body gets.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;

public static class BodyResponder
{
    /// <summary>
    /// Peds with this model hash are excluded alongside IsCop, both as reactors and when counting
    /// cops that block a body reaction.
    /// </summary>
    private const int CopModelHash = -1286380898;

    private static HashSet<BodyReactorPerson> ReactingPeople = new HashSet<BodyReactorPerson>();
    private static HashSet<Ped> AvailableReactors = new HashSet<Ped>();

    public static void Process()
    {
        // Iterates a copy so peds that no longer qualify can be removed from the set inside the
        // loop.
        foreach (var reactor in AvailableReactors.ToHashSet())
        {
            if (!PedFitsReactorCriteria(reactor)) AvailableReactors.Remove(reactor);
        }

        foreach (var person in (ReactingPeople.ToHashSet()))
        {
            if (person.MarkedForRemoval)
            {
                // Tells the game to keep the actor's current task before the entry is dropped from
                // tracking.
                SafeNative.Call(Hash.SET_PED_KEEP_TASK, person.Actor, true);
                ReactingPeople.Remove(person);
            }
            else person.ProcessBodyReactionTick();
        }

        var nearbyPeds = World.GetNearbyPeds(Game.Player.Character, 50f);
        foreach (var ped in nearbyPeds)
        {
            if (!AvailableReactors.Contains(ped) && PedFitsReactorCriteria(ped)) AvailableReactors.Add(ped);

            if (!ped.IsDead || !BodyFitsCriteria(ped)) continue;
            var body = ped;
            var bodyReactorsCount = body.GetCustomData("ReactorsCount");
            if (bodyReactorsCount == null)
            {
                bodyReactorsCount = 0;
                body.SetCustomData("ReactorsCount", 0);
            }
            // A body is skipped while two reactors are active on it, or once its stored count
            // exceeds 3. The count goes 0, 1, 2, 3, 4, so at most four reactors are ever assigned
            // here.
            if (ReactingPeople.Count(rp => rp.Body.Handle == body.Handle) >= 2 ||  (int)bodyReactorsCount > 3) continue;

            int nearbyCopsCount = World.GetNearbyPeds(body, 10f).Count(p => p.Model.Hash == CopModelHash || p.IsCop());

            if (nearbyCopsCount > 0) continue;

            Ped bodyKiller = null;
            if (body.Killer != null && body.Killer.Exists()
                && body.Killer.EntityType == EntityType.Ped) bodyKiller = (Ped)body.Killer;
            // A living killer blocks the reaction if it is within 15 units of the body, is in
            // combat, or holds anything other than unarmed.
            if (bodyKiller != null && bodyKiller.IsAlive 
                && (body.DistanceTo(bodyKiller) <= 15f
                || bodyKiller.IsInCombat || bodyKiller.Weapons.Current.Hash != WeaponHash.Unarmed)) continue;

            if (AvailableReactors.Count == 0) continue;
            // Picks the first pooled ped that is within 20 units, can see the body and is not the
            // killer. It must also be either not a gang member or in the same gang as the body.
            Ped reactor = AvailableReactors
                                .FirstOrDefault(p => p.Position.DistanceTo(body.Position) <= 20f && p.CanSee(body)
                                && (!GangData.IsPedGangMember(p) || GangData.IsPedAndPedSameGang(p, body)) && body.Killer != p);
            if (reactor == null) continue;

            if (ReactingPeople.Any(rp => rp.Actor.Handle == reactor.Handle)) continue;
            
            ReactingPeople.Add(new BodyReactorPerson(reactor, body));
            body.SetCustomData("ReactorsCount", (int)bodyReactorsCount + 1);
        }
    }

    private static bool BodyFitsCriteria(Ped body)
    {
        // Persistent bodies count only when IsOwnedByImmersify returns true.
        // PedFitsReactorCriteria also admits persistent peds that carry the OwnedByHoodcore config
        // flag.
        if (body.IsPersistent && !body.IsOwnedByImmersify()) return false;

        return !body.IsInVehicle()
            && body.IsHuman
            && body.Exists()
            && ReactingPeople.Count(rp => rp.Body.Handle == body.Handle) < 2
            && body.GetRelationshipWithPed(Game.Player.Character) != Relationship.Companion;
    }

    private static bool PedFitsReactorCriteria(Ped ped)
    {
        if (ped.IsPersistent && !ped.IsOwnedByImmersify() && !ped.GetConfigFlag((int)CustomPedFlags.OwnedByHoodcore)) return false;

        return !ped.IsCop()
            && !ped.GetCustomDataAsBool("AlreadyReactedToBody")
            && !ped.IsInVehicle()
            && !ped.GetCustomDataAsBool("IsWitness")
            && !ReactingPeople.Any(p => p.Actor == ped)
            && !ped.IsFleeing
            && !ped.IsDead
            && !Combat.Enemies.Any(e => e.Actor == ped)
            && ped.IsAlive
            && !ped.IsInCombat
            && ped.Model.Hash != CopModelHash
            && ped != Game.Player.Character
            && ped.IsHuman
            && ped.Exists()
            && ped.GetRelationshipWithPed(Game.Player.Character) != Relationship.Companion;
    }
}
