/*
 * Records a login outcome as a success flag plus an optional error message.
 */
namespace TimeTrack.Desktop.Services;

public record LoginResult(bool Success, string? Error);
