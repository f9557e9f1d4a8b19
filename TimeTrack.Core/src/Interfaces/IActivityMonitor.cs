namespace TimeTrack.Core.Interfaces;

/// <summary>
/// Monitors keyboard, mouse, and application activity for idle detection and statistics.
/// </summary>
public interface IActivityMonitor
{
    /// <summary>
    /// Start monitoring activity. Should be called when the application starts.
    /// </summary>
    void Start();

    /// <summary>
    /// Stop monitoring activity. Should be called when the application exits.
    /// </summary>
    void Stop();

    /// <summary>
    /// Get the time in milliseconds since last user activity.
    /// </summary>
    long GetIdleTimeMilliseconds();

    /// <summary>
    /// Get keyboard and mouse event counts since last call.
    /// </summary>
    /// <returns>Tuple of (keyboardCount, mouseCount)</returns>
    (int keyboardCount, int mouseCount) GetInputCountsAndReset();

    /// <summary>
    /// Get information about the currently active foreground window.
    /// </summary>
    ActiveWindowInfo GetActiveWindowInfo();

    /// <summary>
    /// Event raised when idle threshold is exceeded (user has been inactive).
    /// </summary>
    event EventHandler<long>? IdleThresholdExceeded;

    /// <summary>
    /// Event raised when the active window changes.
    /// </summary>
    event EventHandler<ActiveWindowInfo>? ActiveWindowChanged;
}
