/*
 * Keeps running async events in a list that Update ticks, plus an index of the events that carry
 * an id, so that at most one event per id runs at a time. An event's index entry is dropped
 * through its OnFinished, and its list entry on the next Update that sees it finished, so
 * cancelling takes effect in those two steps.
 */
using System;
using System.Collections.Generic;
using GTA;

public sealed class AsyncEventsManager
{
    private readonly List<AsyncEvent> _events = new List<AsyncEvent>(64);
    private readonly Dictionary<string, AsyncEvent> _byId = new Dictionary<string, AsyncEvent>(64);

    public void Add(AsyncEvent e)
    {
        if (e == null) return;
        if (!string.IsNullOrEmpty(e.Id))
        {
            // A second event whose id is already running is silently dropped, not queued.
            if (_byId.ContainsKey(e.Id)) return; // already running with same ID
            _byId[e.Id] = e;
            // Tying removal to OnFinished frees the id as soon as the event completes or is
            // cancelled, even before Update takes it out of the list.
            e.OnFinished += () => _byId.Remove(e.Id);
        }
        _events.Add(e);
    }

    public bool Ensure(string id, Func<AsyncEvent> factory)
    {
        // With no id there is nothing to check for duplicates, so the factory always runs.
        if (string.IsNullOrEmpty(id)) { Add(factory()); return true; }
        if (_byId.ContainsKey(id)) return false;

        var e = factory();
        // Tries to stamp the requested id onto an id-less event through reflection so that Add can
        // index it.
        if (e.Id == null) e.GetType().GetProperty("Id")?.SetValue(e, id, null); // optional assist
        Add(e);
        return true;
    }

    public bool Exists(string id) => !string.IsNullOrEmpty(id) && _byId.ContainsKey(id);

    public void Cancel(string id)
    {
        if (string.IsNullOrEmpty(id) || !_byId.TryGetValue(id, out var e)) return;
        e.Cancel(); // will remove later on next update
    }

    public void Update()
    {
        int now = Game.GameTime;
        // Iterates backwards so RemoveAt does not shift events not yet visited.
        for (int i = _events.Count - 1; i >= 0; i--)
        {
            var e = _events[i];
            try
            {
                if (e.Update(now)) _events.RemoveAt(i);
            }
            catch (Exception)
            {
                // A throwing event is cancelled, which fires OnFinished and frees its id, and is
                // then dropped.
                e.Cancel();
                _events.RemoveAt(i);
            }
        }
    }
}
