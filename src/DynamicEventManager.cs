using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Runs at most one event at a time and spaces event starts by a global interval and by each
/// event's own interval.
/// </summary>
public static class DynamicEventManager
{
    // Declare a static variable of type Script.
    private static Script script;

    // Static variable to store the dynamic event that is currently in progress
    private static DynamicEventBase eventInProgress;

    // Method to handle the unload event of the script
    public static void OnScriptUnload()
    {
        // Save the event data
        EventDataManager.SaveEventData();
    }

    // Method to register a dynamic event
    public static void RegisterEvent(DynamicEventBase dynamicEvent)
    {
        // This parse serves only the log line below; an unknown name logs the default value
        // DriveBy.
        EventTypes e;
        Enum.TryParse(dynamicEvent.Name, out e);
        DebugService.Log($"Regestering event: {dynamicEvent.Name} | Ett: {e}");
        // Get the event type from the EventTypes Enum
        if (Enum.TryParse(dynamicEvent.Name, out EventTypes eventType) && EventsToggleState[eventType])
        {
            DebugService.Log("[DynamicEventManager] Registering event: " + dynamicEvent.Name);
            events.Add(dynamicEvent);
        }
    }

    public static bool IsEventRegistered(DynamicEventBase dynamicEvent)
    {
        return events.Contains(dynamicEvent);
    }

    // Method to unregister a dynamic event
    public static void UnregisterEvent(DynamicEventBase dynamicEvent)
    {
        if (events.Contains(dynamicEvent))
        {
            events.Remove(dynamicEvent);
        }
    }

    // List to store registered dynamic events
    private static List<DynamicEventBase> events = new List<DynamicEventBase>();

    // Time intervals for event checks and execution timing
    private static int lastCheckTime = 0;
    private static int lastEventStartedAt = 0;
    private static int IntervalBetweenEvents = Config.DynamicEvents.MinutesBetweenAllEvents * 60 * 1000;
    private static readonly int CheckInterval = 5000; // Interval for checking player location for events now

    // Dictionary to store the toggle state of dynamic events
    public static Dictionary<EventTypes, bool> EventsToggleState = new Dictionary<EventTypes, bool>();

    public enum EventTypes
    {
        DriveBy = 0,
        GangWar = 1,
        ShopRobbery = 2,
        PedPickup = 3,
        BreakingBad = 4,
        Mugging = 5,
        HostageSituation = 6,
        GangWarAdvanced = 7,
        MuggingAdvanced = 8,
        AssaultAdvanced = 9,
    }

    // Method to process dynamic events
    public static void Process()
    {
        // This is re-read on every call so a config change takes effect without a reload.
        IntervalBetweenEvents = Config.DynamicEvents.MinutesBetweenAllEvents * 60 * 1000;
        var currentTime = Game.GameTime;
        // The expensive checks below run at most once every 5 seconds of game time.
        if (currentTime - lastCheckTime < CheckInterval) return;
        lastCheckTime = currentTime;

        // The play-time counter advances and is saved only when none of the guards above returned
        // early.
        EventDataManager.UpdateTimeSpentInGame();
        if (Combat.Enemies.Count > 0) return;

        if (Game.IsMissionActive || Game.Player.WantedLevel > 0) return;
        DebugService.Log($"[DynamicEventManager] eventInProgress: {eventInProgress}");
        if (eventInProgress != null)
        {
            if (eventInProgress.InProgress == false)
            {
                // Only the first Completed entry is recorded, and only when it is true; declined
                // or failed encounters keep their previous cooldown.
                if (eventInProgress.Completed.Count > 0 && eventInProgress.Completed.First().Value == true)
                {
                    DebugService.Log($"[DynamicEventManager] Event COMPLETED, updating event data... | Encounter Id: {eventInProgress.Completed.First().Key}");
                    EventDataManager.UpdateEventData(eventInProgress.Completed.First().Key);
                }
                DebugService.Log($"[DynamicEventManager] Previous event in progress but ended, REMOVING! {eventInProgress.Name}.inprogress: {eventInProgress.InProgress}");
                SecurityCameras.Suppress = false;
                eventInProgress = null;
            }
            else
            {
                DebugService.Log($"[DynamicEventManager] CANNOT trigger events: other event already in progress! {eventInProgress.Name}.inprogress: {eventInProgress.InProgress}");
            }
        }
        else if(currentTime - lastEventStartedAt < IntervalBetweenEvents && (!(Config.DevMode && Config.DynamicEvents.InstaStart) || lastEventStartedAt != 0))
        {
            DebugService.Log($"[DynamicEventManager] CANNOT trigger events: Time since last event: {((currentTime - lastEventStartedAt) / 1000)} s | Interval: {IntervalBetweenEvents / 1000}");
        }
        else if (Game.Player.Character.IsInCombat || Game.Player.Character.IsInMeleeCombat || Game.Player.WantedLevel > 0)
        {
			DebugService.Log($"[DynamicEventManager] CANNOT trigger events: Player is in combat");
		}
        else
        {
            // Shuffling gives each registered event an equal chance when several qualify on the
            // same tick.
            events.Shuffle();
            // Iterate through the registered events
            foreach (var dynamicEvent in events)
            {
                // Check if the player is near the event location and if event can be triggered
                if (eventInProgress != null) continue; // execute firts, don't overwrite

                // An event that has never run ignores its own interval.
                bool dynamicTimesUp = dynamicEvent.PrevExecutionTime > 0 ? Game.GameTime >= dynamicEvent.NextExecutionTime : true; // dynamic events only
				DebugService.Log($"[DynamicEventManager] HERE 0 {dynamicEvent.Name} | dynamicTimesUp: {dynamicTimesUp} | IsPlNear?: {IsPlayerNearEventLocation(dynamicEvent, out _)} | CanBeTriggered?: {dynamicEvent.CanEventBeTriggered()}");

                // if all of the above do
                if (dynamicTimesUp && IsPlayerNearEventLocation(dynamicEvent, out Vector3 eventLocation) && dynamicEvent.CanEventBeTriggered())
                {
                    DebugService.Log("[DynamicEventManager] HERE 1 " + dynamicEvent.Name);
					if(dynamicEvent.HasNoStaticLocation || !IsPlayerLookingAtLocation(Game.Player.Character, eventLocation, dynamicEvent))
                    {
						DebugService.Log("[DynamicEventManager] HERE 2 " + dynamicEvent.Name);
						EventContext context = new EventContext()
						{
							Script = script, // Assuming that 'script' is the parent Script object
							Enemies = GTA.World.GetAllPeds().Where(p => p.RelationshipGroup == RelationshipGroups.HatesPlayer).ToHashSet(), // Pass the list of enemies to the context
							Allies = GTA.World.GetAllPeds().Where(p => p.RelationshipGroup == RelationshipGroups.NoRelationship).ToHashSet() // Pass the list of allies to the context
						};
						DebugService.Log($"[DynamicEventManager | {dynamicEvent.Name}] PERFORMING...");
						eventInProgress = dynamicEvent;
                        DebugService.Log("setting new eventInProgress to " + dynamicEvent.Name);
						// eventInProgress is set before Perform so the event counts as active for
						// the rest of this loop.
						dynamicEvent.Perform(context, eventLocation);
						lastEventStartedAt = Game.GameTime;
                        dynamicEvent.PrevExecutionTime = Game.GameTime;
                        dynamicEvent.UpdateNextExecutionTime();
					}
                    else
                    {
						DebugService.Log($"[DynamicEventManager | {dynamicEvent.Name}] CANNOT trigger event: Player is looking!");
					}
                }
            }
        }
    }

    /// <summary>
    /// Function to check if the player is near the event location
    /// </summary>
    /// <param name="dynamicEvent">the event subroutine which is triggered if the func returns true</param>
    /// <param name="closestLocation">the location at which the event is supposed to happen</param>
    /// <returns>true if player is near the event location</returns>
    private static bool IsPlayerNearEventLocation(DynamicEventBase dynamicEvent, out Vector3 closestLocation)
	{
        var playerPosition = Game.Player.Character.Position;
		closestLocation = dynamicEvent.GetClosestLocation(playerPosition);

        // Both bounds are strict: a player exactly at MinTriggerDistance or MaxTriggerDistance
        // does not trigger.
        return playerPosition.DistanceTo(closestLocation) < dynamicEvent.MaxTriggerDistance && playerPosition.DistanceTo(closestLocation) > dynamicEvent.MinTriggerDistance;
    }

	private static bool IsPlayerLookingAtLocation(Ped player, Vector3 location, DynamicEventBase e)
	{
		// Beyond MinTriggerDistanceWhileLooking the camera direction is ignored, so the event may
		// start in view.
		if(e.MinTriggerDistanceWhileLooking > 0f && player.Position.DistanceTo(location) >= e.MinTriggerDistanceWhileLooking) return false;
        // Get player's current position
        var playerPosition = player.Position;

		// Get the player's camera position
		var cameraPosition = GameplayCamera.Position;

		// Get the player's camera direction vector
		var cameraDirection = GameplayCamera.Direction;

		// Calculate the vector from camera position to the location
		var vectorToLocation = location - cameraPosition;
		vectorToLocation.Normalize(); // Normalize the vector to get the direction

		// Calculate the dot product between the camera direction and the vector to the location
		var dotProduct = Vector3.Dot(cameraDirection, vectorToLocation);

		// Set an appropriate threshold to determine if the player is looking at the location
		var threshold = 0.7f; // Adjust this value according to your game's requirements

		// Check if the dot product is above the threshold
		return dotProduct > threshold;
	}
}
