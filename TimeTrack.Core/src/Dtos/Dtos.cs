/*
 * Immutable records that carry screenshot upload and viewing data, projects with their tasks, and
 * time intervals sent for sync, along with the id returned for each.
 */
namespace TimeTrack.Core.Dtos;

public record PresignedUploadResponse(
    string S3Key,
    string PresignedUrl,
    string PublicUrl);

public record ScreenshotViewDto(
    Guid Id,
    Guid TimeIntervalId,
    DateTime CapturedAt,
    bool IsBlurred,
    string ViewUrl);

public record PresignedUploadRequest(
    Guid IntervalId,
    string FileName,
    string ContentType);

/// <summary>
/// Record equality compares every member, but a List member compares by reference, so two instances
/// with equal-content Tasks lists are still unequal.
/// </summary>
public record ProjectDto(
    Guid Id,
    string Name,
    List<TaskDto> Tasks);

public record TaskDto(
    Guid Id,
    Guid ProjectId,
    string Name);

/// <summary>
/// The ActivityPeriods list also compares by reference under record equality, like Tasks in
/// ProjectDto.
/// </summary>
public record TimeIntervalSyncDto(
    Guid Id,
    Guid TaskId,
    DateTime StartedAtUtc,
    DateTime EndedAtUtc,
    int KeyboardCount,
    int MouseCount,
    List<ActivityPeriodDto> ActivityPeriods);

/// <summary>
/// Id is the stored interval's id, which a screenshot upload names.
/// </summary>
public record TimeIntervalSyncResult(Guid Id);
