using System.Timers;

namespace Garretor;

/// <summary>
/// Raises Elapsed every interval after Start(), but never begins a firing while the handlers of
/// the one before are still running.
/// </summary>
public class SingleExecutionTimer
{
    private readonly Timer _timer;

    public event ElapsedEventHandler Elapsed;

    public SingleExecutionTimer(double interval)
    {
        _timer = new Timer(interval) { AutoReset = false };
        _timer.Elapsed += Timer_Elapsed;
    }

    public void Start() => _timer.Start();

    /// <summary>
    /// The next interval is counted only once the handlers have returned or thrown.
    /// </summary>
    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        try
        {
            Elapsed?.Invoke(this, e);
        }
        finally
        {
            _timer.Start();
        }
    }
}
