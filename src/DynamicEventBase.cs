/*
 * Base for location-driven random events: subclasses supply encounters (id plus world position)
 * and Perform, and DynamicEventManager polls GetClosestLocation, CanEventBeTriggered and the
 * execution times to decide when to call Perform. The nearest encounter position other than
 * LastLocation is chosen, or, for events without fixed places, a point near the player while
 * inside the XY boundary. Triggering is throttled per encounter by EventDataManager's persisted
 * clock and per event by Interval through NextExecutionTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

public abstract class DynamicEventBase : IDynamicEventWithEncounter
{
	public abstract string Name { get; }
	/// <summary>
	/// The manager treats a positive value as a distance beyond which the player looking toward the
	/// spot no longer blocks the trigger; 0 applies the look check at every distance.
	/// </summary>
	public virtual float MinTriggerDistanceWhileLooking { get; } = 0f;
	public virtual float MinTriggerDistance { get; } = 30f;
	public virtual float SpawnRadius { get; } = 50f;
	public virtual float MaxTriggerDistance { get; } = 150f;
	/// <summary>
	/// When true, ClosestEncounter returns the first encounter, and inside the boundary the spot is
	/// taken around the player rather than from encounter locations.
	/// </summary>
	public virtual bool HasNoStaticLocation { get; } = false;
	/// <summary>
	/// Opposite corners of the XY rectangle used by IsPlayerInEventBoundary; their order does not
	/// matter and Z is ignored.
	/// </summary>
	public virtual Vector3 BoundaryStart { get; } = new Vector3(0, 0, 0);
	public virtual Vector3 BoundaryEnd { get; } = new Vector3(0, 0, 0);
	public virtual bool InProgress { get; set; } = false;
	public virtual EventEncounter CurrentEncounter { get; set; }
	public virtual float DespawnDistance {get;}
	public virtual Vector3 LastLocation { get; set; }
	/// <summary>
	/// The manager reads only the first entry: once InProgress is false, a true value makes it
	/// record that key as the completed encounter id.
	/// </summary>
	public virtual Dictionary<string, bool> Completed { get; set; } = new Dictionary<string, bool>();
	protected HashSet<EventEncounter> _encounters = new HashSet<EventEncounter>();
	public virtual HashSet<EventEncounter> Encounters { get => _encounters; }
	public int Interval { get; private set; }
	/// <summary>
	/// The manager checks this only once PrevExecutionTime is above zero, so Interval never delays
	/// an event's first run.
	/// </summary>
	public int NextExecutionTime { get; private set; }
	public int PrevExecutionTime { get; set; }

	public DynamicEventBase(int interval)
	{
		// Keeps despawning beyond the trigger range: a configured 100 with MaxTriggerDistance 150
		// gives 200, while a configured 300 is kept.
		DespawnDistance = Config.DynamicEvents.EventDespawnDistance < MaxTriggerDistance ? MaxTriggerDistance + 50f : Config.DynamicEvents.EventDespawnDistance;
		// Interval arrives in seconds and is stored in milliseconds to match Game.GameTime, e.g.
		// 120 becomes 120000.
		Interval = interval * 1000;
		UpdateNextExecutionTime();
	}

	public void UpdateNextExecutionTime()
	{
		NextExecutionTime = Game.GameTime + Interval;
	}

	public EventEncounter ClosestEncounter()
	{
		if (HasNoStaticLocation)
		{
			// First throws if the set is empty.
			return Encounters.First();
		}
		EventEncounter closestEncounter = null;
		var closestLocation = GetClosestLocation(Game.Player.Character.Position);
		// The zero vector is GetClosestLocation's no-candidate result, e.g. when every encounter
		// sits at LastLocation, so null is returned.
		if(closestLocation != new Vector3(0, 0, 0))
			closestEncounter = Encounters.FirstOrDefault(e => e.Location == closestLocation);
		return closestEncounter;
	}

	public virtual Vector3 GetClosestLocation(Vector3 playerPosition)
	{
		if(HasNoStaticLocation && IsPlayerInEventBoundary())
		{
			var playerPos = Game.Player.Character.Position;
			return playerPos.Around(SpawnRadius);
		}

		var closestLocation = new Vector3(0, 0, 0);
		var minDistance = float.MaxValue;
		// Duplicate positions are measured once; LastLocation is skipped so the same spot is not
		// picked twice in a row.
		foreach (var location in Encounters.Select(encounter => encounter.Location).ToHashSet())
		{
			if(this.LastLocation == location) continue;

			float distance = playerPosition.DistanceTo(location);
			if (distance < minDistance)
			{
				minDistance = distance;
				closestLocation = location;
			}
		}
		return closestLocation;
	}

	// Helper method to check if the player is within the event boundary
	private bool IsPlayerInEventBoundary()
	{
		Vector3 playerPosition = Game.Player.Character.Position;

		// Example: start (10, 50) and end (-20, 0) give X -20..10 and Y 0..50, edges included.
		float minX = Math.Min(BoundaryStart.X, BoundaryEnd.X);
		float maxX = Math.Max(BoundaryStart.X, BoundaryEnd.X);
		float minY = Math.Min(BoundaryStart.Y, BoundaryEnd.Y);
		float maxY = Math.Max(BoundaryStart.Y, BoundaryEnd.Y);

		bool isInXRange = playerPosition.X >= minX && playerPosition.X <= maxX;
		bool isInYRange = playerPosition.Y >= minY && playerPosition.Y <= maxY;
		return isInXRange && isInYRange;
	}

	public Blip HandleEventBlip(Vector3 location, EventContext context, BlipSprite sprite = BlipSprite.SecurityCar, Entity attachTo = null)
	{
		Blip evtBlipRadius = null;
		Blip evtBlip = null;

		if (attachTo == null) {
			evtBlipRadius = World.CreateBlip(location);
			evtBlip = World.CreateBlip(location);
      } else {
			evtBlipRadius = attachTo.AddBlip();
			evtBlip = attachTo.AddBlip();
      }
		GarbageCleaner.AddBlip(evtBlip, GarbageCleaner.BlipTypes.Default);
		GarbageCleaner.AddBlip(evtBlipRadius, GarbageCleaner.BlipTypes.Default);
		float radius = 1.0f;
		int alpha = 100;
		evtBlip.Color = BlipColor.White;
		evtBlipRadius.Color = BlipColor.White;
		evtBlip.Sprite = BlipSprite.BlipRadiusArrow;
		evtBlipRadius.Sprite = BlipSprite.BlipRadiusArrow;
		evtBlip.Scale = 0.5f;
		evtBlip.Priority = 888;
		evtBlipRadius.Priority = 999;
		evtBlipRadius.Scale = radius;

		// On an attached entity the small marker is hidden and only the pulsing radius blip shows.
		evtBlip.Alpha = attachTo == null ? 200 : 0;
		evtBlipRadius.Alpha = 200;
		evtBlip.Name = "Random encounter";
		SafeNative.Call(Hash.SHOW_HEIGHT_ON_BLIP, evtBlipRadius, false);
		SafeNative.Call(Hash.CENTRE_GPS_ON_FLASHING_REQUESTED_BLIP);

		// The captured locals radius and alpha persist between ticks: scale grows 0.007 per tick
		// from 1.0 and, on reaching 2.3 (about 186 ticks), resets to 0.9 with alpha back at 200;
		// alpha falls by one per tick and stops at 9.
		GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
		   () => InProgress && evtBlipRadius.Exists() ,
		   () => {
			   if (radius >= 2.3f)
			   {
				   radius = 0.9f;
				   alpha = 200;
			   }
			   radius += 0.007f;
			   if(alpha >= 10) alpha--;
			   evtBlipRadius.Alpha = alpha;
			   evtBlipRadius.Scale = radius;
		   },
		   () => {
				evtBlip.Delete();
				evtBlipRadius.Delete();
		   },
		   10
	   ));

		// The condition compares the marker with the player at 20 units; the third delegate hides
		// the radius blip.
		GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
			() => evtBlip.Position.DistanceTo(Game.Player.Character.Position) >= 20,
			() => { },
			() => { evtBlipRadius.DisplayType = BlipDisplayType.NoDisplay; },
			1000
		));

		// The third delegate deletes the radius blip, so it is bound to the marker's existence.
		GlobalAsync.AddAsyncEvent(new ContinuousAsyncEvent(
			() => evtBlip.Exists(),
			() => { },
			() => { evtBlipRadius.Delete(); },
			1000
		));
        
		return evtBlip;
    }

	public abstract void Perform(EventContext context, Vector3 location);

	protected EventEncounter GetEncounterData(Vector3 location)
	{
		return Encounters.FirstOrDefault(p => p.Location == location);
	}

	public virtual bool CanEventBeTriggered()
	{
		var encounter = ClosestEncounter();
		if(encounter == null)
		{
			DebugService.Log($"[DynamicEventBase] {{CanBeTriggered?}} No | Reason: No encounter found");
			return false;
		}

		var encounterId = encounter.Id;
		EventData eventData = EventDataManager.GetEncounterData(encounterId);
		if (eventData == null) {
			DebugService.Log($"[DynamicEventBase] {{CanBeTriggered?}} Yes | Reason: no previous record");
			return true;
		} // No record, always possible

		// Uses EventDataManager's accumulated clock rather than Game.GameTime, so the wait carries
		// across reloads. Example: 30 configured minutes give 1,800,000 ms; a stamp of 500,000
		// with the clock at 2,000,000 leaves 1,500,000 elapsed, so the check fails.
		var gameTimePassedSinceLastExec = (EventDataManager.lastGameTime) - (eventData.GameTimeAtLastExecution);
		var intervalMilliseconds = (Config.DynamicEvents.MinutesBetweenEventsAtSamePlace * 1000) * 60;

		var res = gameTimePassedSinceLastExec >= 0 ? gameTimePassedSinceLastExec >= intervalMilliseconds : (true); // negative after a time rollover: always allowed

		DebugService.Log($"[DynamicEventBase | {eventData.EncounterId}] {{CanBeTriggered?}} {res} | Reason: elapsed time: {gameTimePassedSinceLastExec / 1000 / 60} min | gameTimePassedSinceLastExec: {gameTimePassedSinceLastExec} | intervalMilliseconds: {intervalMilliseconds} | gt > iM: {gameTimePassedSinceLastExec >= intervalMilliseconds} ");
		return res;
      
	}

	public abstract class EventEncounter
	{
		/// <summary>
		/// Key of the persisted EventData record for this encounter.
		/// </summary>
		public string Id { get; private set; }
		public Vector3 Location { get; set; }
		public float Radius { get; set; }
		public virtual float Reward { get; set; } = 0f;

		public EventEncounter(string id, Vector3 location, float radius = 0f)
		{
			this.Id = id;
			this.Location = location;
			this.Radius = radius;
		}
	}

	public static class EventActorFlags
	{
		public const string eventActor = "scenario_dummy_ped";
		public const string playerInteracted = "playerInteracted";
		public const string playerDeclined = "playerDeclined";
		public const string playerCanDecline = "playerCanDecline";
		public const string customInteractionLabel = "customInteractionLabel";
		public const string customDeclineLabel = "customDeclineLabel";
		public const string ableToInteract = "ableToInteract";

	}
}
