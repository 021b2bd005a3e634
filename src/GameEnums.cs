// The game's numbers for crime types and combat settings, which the script hands to the crime and combat natives.
public enum CrimeKind
{
    /// <summary>
    /// The numbers are the ids the crime natives expect and they have gaps, so no member can be
    /// renumbered or have its value worked out from its position.
    /// </summary>
    None = 0,
    StealCar = 8,
    HitPed = 11,
    ShootPed = 13,
    FirearmDischarge = 28,
    ShootNonLethalPed = 31,
    KillPed = 40,
}

/// <summary>
/// Each value is the index the combat native takes for that attribute, and the gaps between them
/// are indexes this enum leaves out, so every number must stay as written.
/// </summary>
public enum eCombatAttribute
{
    CA_USE_COVER = 0,
    CA_LEAVE_VEHICLES = 3,
    CA_BLIND_FIRE_IN_COVER = 12,
    CA_AGGRESSIVE = 13,
    CA_ALWAYS_FLEE = 17,
    CA_CAN_CHASE_TARGET_ON_FOOT = 21,
    CA_WILL_DRAG_INJURED_PEDS_TO_SAFETY = 22,
    CA_DISABLE_SECONDARY_TARGET = 25,
    CA_MOVE_TO_LOCATION_BEFORE_COVER_SEARCH = 29,
    CA_CAN_SHOOT_WITHOUT_LOS = 30,
    CA_CAN_USE_PEEKING_VARIATIONS = 34,
    CA_OPEN_COMBAT_WHEN_DEFENSIVE_AREA_IS_REACHED = 37,
    CA_CAN_FLANK = 42,
    CA_SWITCH_TO_ADVANCE_IF_CANT_FIND_COVER = 43,
    CA_SWITCH_TO_DEFENSIVE_IF_IN_COVER = 44,
    CA_CAN_FIGHT_ARMED_PEDS_WHEN_NOT_ARMED = 46,
    CA_CAN_CHARGE = 50,
    CA_DISABLE_FLEE_FROM_COMBAT = 58,
    CA_DISABLE_REACT_TO_BUDDY_SHOT = 68,
    CA_PERMIT_CHARGE_BEYOND_DEFENSIVE_AREA = 71,
    CA_DISABLE_ALL_RANDOMS_FLEE = 78,
}

public enum eCombatMovement
{
    Stationary = 0,
    Defensive = 1,
    Offensive = 2,
    AggressivelyOffensive = 3,
}
