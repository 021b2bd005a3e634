/*
 * Runs a stored action at most once per interval, and only when Update is called, so the caller
 * must call Update repeatedly.
 */
using System;


public class PeriodicExecutor
{
    private Action _routine;
    public int _intervalMilliseconds;
    private DateTime _lastExecutionTime;

    public PeriodicExecutor(Action routine, int intervalMilliseconds)
    {
        _routine = routine;
        _intervalMilliseconds = intervalMilliseconds;
        // Starting at MinValue makes the first Update run the routine at once.
        _lastExecutionTime = DateTime.MinValue;
    }

    public void Update()
    {
        if ((DateTime.Now - _lastExecutionTime).TotalMilliseconds >= _intervalMilliseconds)
        {
            _routine();
            // The interval restarts after the routine returns, so its run time is not counted.
            _lastExecutionTime = DateTime.Now;
        }
    }
}
