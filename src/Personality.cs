/*
 * Maps three combat personalities to native combat settings and applies them to a ped. Apply first
 * sets the movement style for the type, then writes each attribute flag listed for that type.
 * Attributes not listed for a type keep whatever value the ped already had, and the three lists
 * cover different attributes.
 */
using System.Collections.Generic;
using GTA;
using GTA.Native;

public static class Personality
{
    public enum Type { Coward, Tactical, Aggressive }

    /// <summary>
    /// Per-personality flags passed to SET_PED_COMBAT_ATTRIBUTES. Coward relies on cover and
    /// switching to defensive, with flanking and chasing turned off. Tactical flanks from cover and
    /// can't shoot without line of sight. Aggressive drops cover and turns on aggression, flanking
    /// and advancing when no cover is found.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<eCombatAttribute, bool>> personalityAttributes =
        new Dictionary<Type, Dictionary<eCombatAttribute, bool>>
        {
            {
                Type.Coward, new Dictionary<eCombatAttribute, bool>
                {
                    { eCombatAttribute.CA_USE_COVER, true },
                    { eCombatAttribute.CA_BLIND_FIRE_IN_COVER, true },
                    { eCombatAttribute.CA_AGGRESSIVE, false },
                    { eCombatAttribute.CA_CAN_CHARGE, true },
                    { eCombatAttribute.CA_MOVE_TO_LOCATION_BEFORE_COVER_SEARCH, false },
                    { eCombatAttribute.CA_CAN_USE_PEEKING_VARIATIONS, true },
                    { eCombatAttribute.CA_OPEN_COMBAT_WHEN_DEFENSIVE_AREA_IS_REACHED, false },
                    { eCombatAttribute.CA_CAN_FLANK, false },
                    { eCombatAttribute.CA_SWITCH_TO_ADVANCE_IF_CANT_FIND_COVER, false },
                    { eCombatAttribute.CA_SWITCH_TO_DEFENSIVE_IF_IN_COVER, true },
                    { eCombatAttribute.CA_DISABLE_REACT_TO_BUDDY_SHOT, false },
                    { eCombatAttribute.CA_PERMIT_CHARGE_BEYOND_DEFENSIVE_AREA, true },
                    { eCombatAttribute.CA_WILL_DRAG_INJURED_PEDS_TO_SAFETY, true },
                    { eCombatAttribute.CA_CAN_CHASE_TARGET_ON_FOOT, false }
                }
            },
            {
                Type.Tactical, new Dictionary<eCombatAttribute, bool>
                {
                    { eCombatAttribute.CA_USE_COVER, true },
                    { eCombatAttribute.CA_BLIND_FIRE_IN_COVER, false },
                    { eCombatAttribute.CA_AGGRESSIVE, false },
                    { eCombatAttribute.CA_CAN_CHARGE, true },
                    { eCombatAttribute.CA_CAN_USE_PEEKING_VARIATIONS, true },
                    { eCombatAttribute.CA_CAN_FLANK, true },
                    { eCombatAttribute.CA_PERMIT_CHARGE_BEYOND_DEFENSIVE_AREA, true },
                    { eCombatAttribute.CA_WILL_DRAG_INJURED_PEDS_TO_SAFETY, true },
                    { eCombatAttribute.CA_CAN_SHOOT_WITHOUT_LOS, false }
                }
            },
            {
                Type.Aggressive, new Dictionary<eCombatAttribute, bool>
                {
                    { eCombatAttribute.CA_USE_COVER, false },
                    { eCombatAttribute.CA_BLIND_FIRE_IN_COVER, true },
                    { eCombatAttribute.CA_AGGRESSIVE, true },
                    { eCombatAttribute.CA_CAN_CHARGE, true },
                    { eCombatAttribute.CA_CAN_USE_PEEKING_VARIATIONS, true },
                    { eCombatAttribute.CA_OPEN_COMBAT_WHEN_DEFENSIVE_AREA_IS_REACHED, true },
                    { eCombatAttribute.CA_CAN_FLANK, true },
                    { eCombatAttribute.CA_SWITCH_TO_ADVANCE_IF_CANT_FIND_COVER, true },
                    { eCombatAttribute.CA_SWITCH_TO_DEFENSIVE_IF_IN_COVER, false },
                    { eCombatAttribute.CA_DISABLE_REACT_TO_BUDDY_SHOT, false },
                    { eCombatAttribute.CA_PERMIT_CHARGE_BEYOND_DEFENSIVE_AREA, true }
                }
            }
        };

    /// <summary>
    /// Movement style for each type. Every Type has an entry here, which Apply needs because it
    /// indexes this map directly and would throw on a missing key.
    /// </summary>
    private static readonly Dictionary<Type, eCombatMovement> combatMovements = new Dictionary<Type, eCombatMovement>
    {
        { Type.Coward, eCombatMovement.Defensive },
        { Type.Tactical, eCombatMovement.Offensive },
        { Type.Aggressive, eCombatMovement.AggressivelyOffensive }
    };

    /// <summary>
    /// Calling Apply again with another type doesn't reset attributes the new type leaves out. For
    /// example, switching from Coward to Tactical keeps Coward's CA_SWITCH_TO_DEFENSIVE_IF_IN_COVER
    /// set to true.
    /// </summary>
    public static void Apply(Ped ped, Type type)
    {
        // The native takes the movement style as an integer, hence the cast.
        SafeNative.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped, (int)combatMovements[type]);

        if (personalityAttributes.TryGetValue(type, out var attributes))
        {
            foreach (var attribute in attributes)
            {
                // Each flag goes through its own native call, with the attribute cast to its
                // integer id.
                SafeNative.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, (int)attribute.Key, attribute.Value);
            }
        }
    }
}
