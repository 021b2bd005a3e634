/*
 * Marks dead peds on the map with short-range blips and removes those marks when the feature is
 * off, the body is gone or, optionally, the body is too far from the player. Process drives
 * everything. At most about once a second it scans all peds and hands new dead ones to
 * AddBlipForDeadBody, then sweeps the tracked set through RemoveBlipForDeadBody. Bodies that
 * already carry a blip this class does not replace go into a skip set, which a periodic cleaner
 * prunes of peds that no longer exist.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;


public class BodyMarkersManager
{
    /// <summary>
    /// Each tracked body maps to the one marker created for it; a key stays only while that marker
    /// is in use.
    /// </summary>
    private readonly Dictionary<Ped, Blip> _deadBodies = new Dictionary<Ped, Blip>();
    private bool enabled;
    private DateTime lastProcessTime = DateTime.MinValue;
    private bool hideOnDistance;
    private int distanceThreshold;
    /// <summary>
    /// Bodies stay here until they stop existing, so Process does not retry them while they remain.
    /// </summary>
    private readonly HashSet<Ped> skippedBodies = new HashSet<Ped>();
    private readonly PeriodicExecutor skippedBodiesCleaner;

    public BodyMarkersManager()
    {
        enabled = Config.BodyMarkers.Enabled;
        hideOnDistance = Config.BodyMarkers.HideOnDistance;
        distanceThreshold = Config.BodyMarkers.DistanceToHide;

        // The cleaner only runs when Process calls its Update, so pruning can happen no more often
        // than Process gets past its one-second gate.
        skippedBodiesCleaner = new PeriodicExecutor(CleanSkippedBodies, 60000);
    }

    private void CleanSkippedBodies()
    {
        // Vanished peds are gathered first and removed in a second loop because a HashSet cannot
        // be changed while it is being enumerated.
        var toRemove = new List<Ped>();
        foreach (var b in skippedBodies)
        {
            if (!b.Exists())
                toRemove.Add(b);
        }

        foreach (var b in toRemove)
        {
            skippedBodies.Remove(b);
        }
    }

    public void Process(bool enabled)
    {
        // The flag is stored before the throttle check, so a call that returns early still records
        // it for the next full pass.
        this.enabled = enabled;
        // Starting from DateTime.MinValue lets the first call through; after that a pass runs only
        // once more than one second has elapsed. For example, calls at 0.0 s and 0.9 s give one
        // pass, and a call at 1.1 s gives the next.
        if ((DateTime.Now - lastProcessTime).TotalSeconds <= 1)
            return;

        skippedBodiesCleaner.Update();

        lastProcessTime = DateTime.Now;

        Vector3 playerPosition = Game.Player.Character.Position;
        var allPeds = World.GetAllPeds();

        foreach (var ped in allPeds)
        {
            // Tracked and skipped bodies are excluded so each dead ped is handled once rather than
            // on every pass.
            if (!ped.IsPlayer &&
                ped.Exists() &&
                ped.IsDead &&
                !_deadBodies.ContainsKey(ped) &&
                !skippedBodies.Contains(ped))
            {
                AddBlipForDeadBody(ped);
            }
        }

        // Cleanup: remove markers if disabled, missing body, or out of distance
        var toRemove = new List<Ped>();

        foreach (var kvp in _deadBodies)
        {
            var ped = kvp.Key;
            // When the feature is off, every key lands in toRemove, so all markers are cleared in
            // one pass.
            if (!enabled || !ped.Exists())
            {
                DebugService.Log($"[BodyMarker] Removing blip due to disabled or missing body", ped);
                toRemove.Add(ped);
            }
            else if (hideOnDistance)
            {
                // With a threshold of 100, a body 150 units from the player loses both its marker
                // and its dictionary entry.
                if (ped.Position.DistanceTo(playerPosition) > distanceThreshold)
                {
                    DebugService.Log($"[BodyMarker] Removing blip due to distance", ped);
                    toRemove.Add(ped);
                }
            }
        }

        foreach (var ped in toRemove)
            RemoveBlipForDeadBody(ped);
    }

    public void Toggle(bool enable)
    {
        DebugService.Log("[BodyMarker] Toggle " + (enable ? "ON" : "OFF") + " blips...");

        // Copy keys to avoid modifying dictionary while iterating
        var keys = new List<Ped>(_deadBodies.Keys);

        // Enabling rebuilds the marker of each tracked body: AddBlipForDeadBody recognises the
        // stored blip as its own, deletes it and attaches a fresh one. Disabling deletes the
        // markers and drops the entries.
        foreach (var ped in keys)
        {
            if (enable)
                AddBlipForDeadBody(ped);
            else
                RemoveBlipForDeadBody(ped);
        }
    }

    private void AddBlipForDeadBody(Ped deadBody)
    {
        DebugService.Log($"[BodyMarker] Adding blip for body", deadBody);

        var blips = deadBody.AttachedBlips;
        bool existing = false;
        // existing ends up true if even one attached blip falls outside the deletable kinds below,
        // even when others were deleted.
        foreach (var blip in blips)
        {
            var sprite = blip.Sprite;
            // Enemy blips, blips with sprite 472, and this manager's own marker, are deleted and
            // replaced.
            // Any other attached blip marks the body as owned elsewhere, so it is skipped.
            if (sprite == BlipSprite.Enemy || sprite == (BlipSprite)472 || (_deadBodies.TryGetValue(deadBody, out Blip own) && own == blip))
            {
                blip.Delete();
            }
            else
            {
                existing = true;
            }
        }

        if (existing)
        {
            skippedBodies.Add(deadBody);
            return;
        }


        Blip marker = deadBody.AddBlip();
        // The new marker is also registered with GarbageCleaner under the Default type.
        GarbageCleaner.AddBlip(marker, GarbageCleaner.BlipTypes.Default);

        if (deadBody.IsHuman)
        {
            marker.Sprite = (BlipSprite)274;
            marker.Name = "Dead Body";
        }
        else
        {
            marker.Sprite = (BlipSprite)442;
            marker.Name = "Dead Animal";
            marker.Color = (BlipColor)40;
            marker.Scale = 0.4f;
        }

        marker.IsShortRange = true;
        marker.Alpha = 80;
        marker.Scale = 0.6f;
        // The indexer overwrites any earlier entry, which is what lets Toggle recreate a marker
        // for a body that is already tracked.
        _deadBodies[deadBody] = marker;
    }

    private void RemoveBlipForDeadBody(Ped deadBody)
    {
        // A body that is not tracked is ignored.
        if (_deadBodies.TryGetValue(deadBody, out Blip blip))
        {
            blip.Delete();
            _deadBodies.Remove(deadBody);
        }
    }
}
