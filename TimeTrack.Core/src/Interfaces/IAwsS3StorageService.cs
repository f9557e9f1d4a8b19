namespace TimeTrack.Core.Interfaces;

/// <summary>
/// Service for uploading screenshots to AWS S3.
/// </summary>
public interface IAwsS3StorageService
{
    /// <summary>
    /// Upload a screenshot to AWS S3.
    /// </summary>
    /// <param name="imageBytes">Image data (JPEG).</param>
    /// <param name="s3Key">S3 key (path in the bucket).</param>
    /// <param name="contentType">Content type (default: image/jpeg).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>S3 object key if successful, null otherwise.</returns>
    Task<string?> UploadScreenshotAsync(byte[] imageBytes, string s3Key, string contentType = "image/jpeg", CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a presigned URL for uploading a file to S3.
    /// </summary>
    /// <param name="s3Key">S3 key (path in the bucket).</param>
    /// <param name="expiration">URL expiration time.</param>
    /// <param name="contentType">Content type.</param>
    /// <returns>Presigned URL string.</returns>
    Task<string?> GetPresignedUploadUrlAsync(string s3Key, TimeSpan expiration, string contentType = "image/jpeg");

    /// <summary>
    /// Get a presigned URL for downloading/viewing a file from S3.
    /// </summary>
    /// <param name="s3Key">S3 key (path in the bucket).</param>
    /// <param name="expiration">URL expiration time.</param>
    /// <returns>Presigned URL string.</returns>
    Task<string?> GetPresignedDownloadUrlAsync(string s3Key, TimeSpan expiration);

    /// <summary>
    /// Delete an object from S3.
    /// </summary>
    /// <param name="s3Key">S3 key (path in the bucket).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DeleteAsync(string s3Key, CancellationToken cancellationToken = default);
}
