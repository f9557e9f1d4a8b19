/*
 * Keeps a login session in a per-user file under the local application data folder, encrypted with
 * Windows DPAPI so only the same Windows user account can decrypt it. SaveSession serializes the
 * record to UTF-8 JSON, protects it and overwrites the file; GetSavedSession reverses those steps
 * and deletes the file when it holds no token, has expired, or cannot be read, decrypted or
 * parsed. Write and delete failures are logged rather than thrown, so callers get no error signal.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace TimeTrack.Desktop.Services;

public record StoredSession(
    string Token,
    DateTime ExpiresAtUtc,
    Guid UserId,
    string Email,
    string FullName,
    string Role,
    Guid OrganizationId,
    bool AllowIdleTimeTracking)
{
    /// <summary>
    /// JsonIgnore keeps this computed flag out of the stored JSON; it is compared against UtcNow on
    /// each read, so ExpiresAtUtc must be in UTC.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => DateTime.UtcNow > ExpiresAtUtc;
}

/// <summary>
/// DPAPI-based secure storage for sensitive data
/// </summary>
public class SecureStorageService
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes; if they change, existing files fail
    /// to decrypt, and GetSavedSession deletes them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TimeTrack_Windows_DPAPI_Entropy_v2");
    private readonly string _sessionFilePath;
    private readonly ILogger<SecureStorageService>? _logger;

    public SecureStorageService(ILogger<SecureStorageService>? logger = null)
    {
        _logger = logger;
        var appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTrack");
        // CreateDirectory does nothing when the folder exists, and creating it here stops the
        // first save from failing on a missing folder.
        Directory.CreateDirectory(appPath);
        _sessionFilePath = Path.Combine(appPath, "session.dat");
    }

    /// <summary>
    /// Save session securely using DPAPI
    /// </summary>
    public void SaveSession(StoredSession session)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(session);
            var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_sessionFilePath, encrypted);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException)
        {
            _logger?.LogError(ex, "Could not persist the session.");
        }
    }

    /// <summary>
    /// Get saved session (returns null if not found, expired, or unreadable).
    /// </summary>
    public StoredSession? GetSavedSession()
    {
        if (!File.Exists(_sessionFilePath))
        {
            return null;
        }

        try
        {
            var encrypted = File.ReadAllBytes(_sessionFilePath);
            var json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            var session = System.Text.Json.JsonSerializer.Deserialize<StoredSession>(json);

            // A session whose ExpiresAtUtc was one second ago, or whose token is empty, falls
            // through to ClearSession and yields null.
            if (session is not null && !string.IsNullOrEmpty(session.Token) && !session.IsExpired)
            {
                return session;
            }

            // Expired or invalid - clear it
            ClearSession();
            return null;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or System.Text.Json.JsonException)
        {
            _logger?.LogWarning(ex, "Stored session unreadable; clearing it.");
            ClearSession();
            return null;
        }
    }

    /// <summary>
    /// Clear saved session. Safe to call when no session is stored.
    /// </summary>
    public void ClearSession()
    {
        try
        {
            if (File.Exists(_sessionFilePath))
            {
                File.Delete(_sessionFilePath);
            }
        }
        catch (IOException ex)
        {
            _logger?.LogWarning(ex, "Could not delete the stored session.");
        }
    }
}
