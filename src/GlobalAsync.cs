using System;

public static class GlobalAsync
{
    /// <summary>
    /// One shared manager for the whole script; nothing runs unless Update is called each tick.
    /// </summary>
    private static readonly AsyncEventsManager _mgr = new AsyncEventsManager();

    public static void Update() => _mgr.Update();

    public static void AddAsyncEvent(AsyncEvent e) => _mgr.Add(e);

    /// <summary>Start if not already present by ID. Returns true if started.</summary>
    public static bool Ensure(string id, Func<AsyncEvent> factory) => _mgr.Ensure(id, factory);

    public static bool Exists(string id) => _mgr.Exists(id);
    public static void Cancel(string id) => _mgr.Cancel(id);
}
