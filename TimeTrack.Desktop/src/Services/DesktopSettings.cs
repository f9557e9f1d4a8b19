namespace TimeTrack.Desktop.Services;

/// <summary>
/// Read from appsettings.json at start. ApiBaseUrl ends in a slash, so the client's relative
/// paths ("api/...") resolve below it.
/// </summary>
public record DesktopSettings(string ApiBaseUrl);
