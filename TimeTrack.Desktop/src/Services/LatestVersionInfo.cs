/*
 * Holds a latest version and a download URL as a record; both may be null.
 */
namespace TimeTrack.Desktop.Services;

public record LatestVersionInfo(string? LatestVersion, string? DownloadUrl);
