namespace TimeTrack.Core.Dtos;

/// <summary>
/// Client uploads straight to PresignedUrl, which stops working once it expires.
/// </summary>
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
