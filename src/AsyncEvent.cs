/*
 * Defines polled tasks driven by a caller that passes the current game time to Update. The base
 * class latches completion and raises OnFinished when the task finishes or is cancelled, and each
 * subclass supplies the completion test: one fires after a fixed delay, the other runs while a
 * condition holds. Exceptions from OnFinished handlers are swallowed, while exceptions from
 * OnUpdate reach the caller.
 */
using System;
using GTA;

public abstract class AsyncEvent
{
    public string Id { get; protected set; }     // optional stable ID (portable)
    public bool IsFinished { get; protected set; }

    public event Action OnFinished;

    protected AsyncEvent(string id = null) { Id = id; }

    // returns true if finished
    public bool Update(int now)
    {
        // Once finished, OnUpdate is never called again, so an action cannot run twice.
        if (IsFinished) return true;
        bool finished = OnUpdate(now);
        if (finished)
        {
            IsFinished = true;
            try { OnFinished?.Invoke(); } catch { }
        }
        return finished;
    }

    /// <summary>
    /// Cancel raises OnFinished just as completion does, so listeners such as the manager's id
    /// index are cleared either way.
    /// </summary>
    public virtual void Cancel()
    {
        IsFinished = true;
        try { OnFinished?.Invoke(); } catch { }
    }

    protected abstract bool OnUpdate(int now);
}

public sealed class DelayedAsyncEvent : AsyncEvent
{
    private readonly int _delayMs;
    private readonly Action _action;
    private readonly int _start;

    public DelayedAsyncEvent(int delayMilliseconds, Action action, string id = null) : base(id)
    {
        _delayMs = delayMilliseconds;
        _action = action;
        // The delay counts from construction, not from the first Update. Built at 5000 with a 1500
        // delay, the event fires on the first Update where now is 6500 or more.
        _start = Game.GameTime;
    }

    protected override bool OnUpdate(int now)
    {
        if (now - _start >= _delayMs)
        {
            _action?.Invoke();
            return true;
        }
        return false;
    }
}

public sealed class ContinuousAsyncEvent : AsyncEvent
{
    private readonly Func<bool> _condition;
    private readonly Action _whileTrue;
    private readonly Action _onceFalse; // once per run
    private readonly int _intervalMs;
    private int _last;

    public ContinuousAsyncEvent(Func<bool> condition, Action actionWhileTrue, Action actionOnceFalse, int intervalMilliseconds = 0, string id = null) : base(id)
    {
        // Null delegates become no-ops and a null condition is always false, so such an event runs
        // only its once-false action on its first checked update and then finishes.
        _condition = condition ?? (() => false);
        _whileTrue = actionWhileTrue ?? (() => { });
        _onceFalse = actionOnceFalse ?? (() => { });
        _intervalMs = Math.Max(0, intervalMilliseconds);
        // The first condition check therefore waits one full interval after construction.
        _last = Game.GameTime;
    }

    protected override bool OnUpdate(int now)
    {
        // Within the interval the condition is not evaluated. With interval 10 and _last at 1000,
        // an update at 1005 returns at once and one at 1010 runs the check.
        if (now - _last < _intervalMs) return false;

        if (_condition())
        {
            _whileTrue();
            // The interval restarts only after a true tick; the false branch ends the event
            // instead.
            _last = now;
            return false;
        }
        else
        {
            _onceFalse();
            return true;
        }
    }
}
