/*
 * Records a conflict as a message and a device string, both non-nullable.
 */
namespace TimeTrack.Desktop.Services;

public record TrackingSessionConflict(string Message, string Device);
