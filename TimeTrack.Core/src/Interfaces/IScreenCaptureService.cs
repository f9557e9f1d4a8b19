namespace TimeTrack.Core.Interfaces;

/// <summary>
/// Service for capturing screenshots of the user's screen.
/// </summary>
public interface IScreenCaptureService
{
    /// <summary>
    /// Capture a screenshot of the primary monitor or all monitors.
    /// </summary>
    /// <returns>Compressed JPEG image bytes and metadata.</returns>
    Task<ScreenCaptureResult> CaptureScreenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Save a screenshot to a file (optional local storage).
    /// </summary>
    /// <param name="filePath">Path to save the screenshot.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SaveScreenshotToFileAsync(string filePath, CancellationToken cancellationToken = default);
}
