/*
 * Carries the running script plus the enemy and ally ped sets for an event.
 */
using System.Collections.Generic;
using GTA;

public class EventContext
{
    public Script Script { get; set; }
    public HashSet<Ped> Enemies { get; set; }
    public HashSet<Ped> Allies { get; set; }
}
