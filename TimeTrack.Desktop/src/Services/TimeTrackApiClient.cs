/*
 * Wraps the TimeTrack backend HTTP API for the desktop app. One HttpClient holds the base address
 * and the bearer token for all API calls, and a separate static client PUTs screenshot bytes to
 * presigned URLs. Session state is kept in three places: the Session property, the client's
 * Authorization header and secure storage. ApplySession sets them, and Logout clears all three.
 * Most authenticated calls go through SendAsync, which turns timeouts and transport errors into
 * null, and a 401/403 into a logout plus the Unauthorized event. Each caller disposes the response
 * it gets back.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using TimeTrack.Core.Dtos;

namespace TimeTrack.Desktop.Services;

public class TimeTrackApiClient : IDisposable
{
    /// <summary>
    /// Shared by every instance and never disposed by Dispose. It has no BaseAddress and no
    /// Authorization header, so presigned URLs must be absolute and the bearer token is not sent
    /// with uploads. Its two-minute timeout replaces the 20 seconds used for API calls.
    /// </summary>
    private static readonly HttpClient UploadClient = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>
    /// Owned by this instance. Its DefaultRequestHeaders carry the bearer token, so every request
    /// made through it after ApplySession is authenticated.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly SecureStorageService _secureStorage;
    private readonly ILogger<TimeTrackApiClient>? _logger;

    /// <summary>
    /// Set only by ApplySession and cleared only by Logout, which also keeps the Authorization
    /// header in step.
    /// </summary>
    public StoredSession? Session { get; private set; }

    /// <summary>
    /// A session restored from storage by the constructor may already be expired; this property
    /// reports that, because the restore itself does not check expiry.
    /// </summary>
    public bool HasValidSession => Session is not null && !Session.IsExpired;

    /// <summary>
    /// Raised when an authenticated call is rejected with 401/403. The session has
    /// already been cleared.
    /// </summary>
    public event EventHandler? Unauthorized;

    /// <summary>
    /// settings.ApiBaseUrl must be an absolute URI or the Uri constructor throws. Relative paths
    /// such as "api/projects" are resolved against it.
    /// </summary>
    public TimeTrackApiClient(SecureStorageService secureStorage, DesktopSettings settings, ILogger<TimeTrackApiClient>? logger = null)
    {
        _secureStorage = secureStorage;
        _logger = logger;
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(settings.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        };

        // Restore a previous session if one exists.
        StoredSession? savedSession = _secureStorage.GetSavedSession();
        if (savedSession is not null)
        {
            // persist is false because this session was just read from storage, so writing it back
            // would change nothing.
            ApplySession(savedSession, persist: false);
        }
    }

    /// <summary>
    /// Replaces any earlier token on the shared header, so requests already configured on this
    /// client switch to the new session. With persist left at true, the session is also written to
    /// secure storage.
    /// </summary>
    public void ApplySession(StoredSession session, bool persist = true)
    {
        Session = session;
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        if (persist)
        {
            _secureStorage.SaveSession(session);
        }
    }

    /// <summary>
    /// Transport failures and timeouts are mapped to a LoginResult message instead of being thrown.
    /// The 429 check runs before the general failure check so that rate limiting gets its own
    /// message. Any other non-success status, including a 500, is reported as invalid credentials.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "api/auth/login",
                new { Email = email, Password = password },
                cancellationToken);

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                return new LoginResult(false, "Too many sign-in attempts. Please wait a few minutes and try again.");
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("Login failed with {Status}.", response.StatusCode);
                return new LoginResult(false, "Invalid email or password.");
            }

            LoginResponseDto? result = await response.Content.ReadFromJsonAsync<LoginResponseDto>(cancellationToken);
            // A missing token counts as a bad response, because ApplySession would otherwise
            // install an empty bearer header.
            if (result is null || string.IsNullOrEmpty(result.Token))
            {
                return new LoginResult(false, "The server returned an unexpected response.");
            }

            // Persists by default, so the next constructor call restores this login without asking
            // for credentials again.
            ApplySession(new StoredSession(
                result.Token,
                result.ExpiresAtUtc,
                result.UserId,
                result.Email,
                result.FullName,
                result.Role,
                result.OrganizationId,
                result.AllowIdleTimeTracking));

            // Fire-and-forget: a timezone report failing must never undo a good login.
            _ = ReportDetectedTimeZoneAsync(cancellationToken);

            return new LoginResult(true, null);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 20-second timeout as TaskCanceledException. Cancellation by
            // the caller lands here too and gets the same message.
            return new LoginResult(false, "The server did not respond. Check your connection and try again.");
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogWarning(ex, "Login transport failure.");
            return new LoginResult(false, "Could not reach the TimeTrack server.");
        }
    }

    /// <summary>
    /// Runs after ApplySession, so the request carries the new bearer token. It is not routed
    /// through SendAsync, which means a 401/403 here is only logged and does not log the user out.
    /// </summary>
    private async Task ReportDetectedTimeZoneAsync(CancellationToken cancellationToken)
    {
        try
        {
            // If the local zone id cannot be converted to an IANA id, nothing is reported.
            if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out string? iana) || iana is null)
            {
                return;
            }

            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "api/users/me/detected-timezone",
                new { TimeZoneId = iana },
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("Reporting detected timezone returned {Status}.", response.StatusCode);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger?.LogWarning(ex, "Reporting detected timezone failed.");
        }
    }

    /// <summary>
    /// Returns null for transport failure, 401/403, a non-success status or a body that cannot be
    /// deserialized. Every exception raised while reading the body is caught and logged.
    /// </summary>
    public async Task<List<ProjectDto>?> GetProjectsAsync(CancellationToken cancellationToken = default)
    {
        HttpResponseMessage? result = await SendAsync(
            () => _httpClient.GetAsync("api/projects", cancellationToken),
            nameof(GetProjectsAsync));

        if (result is null || !result.IsSuccessStatusCode)
        {
            return null;
        }

        try
        {
            return await result.Content.ReadFromJsonAsync<List<ProjectDto>>(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Could not deserialize the project list.");
            return null;
        }
        finally
        {
            result.Dispose();
        }
    }

    /// <summary>
    /// Bypasses SendAsync, so an authorization failure here neither logs out nor raises
    /// Unauthorized. The request still carries the bearer header if a session is applied.
    /// </summary>
    public async Task<LatestVersionInfo?> GetLatestVersionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync("api/appversion", cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<LatestVersionInfo>(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // An update check is advisory only; a failure here must never block the app.
            _logger?.LogWarning(ex, "Could not check for a newer version.");
            return null;
        }
    }

    /// <summary>
    /// Creates a task under the given project. Returns null if the call fails.
    /// </summary>
    public async Task<TaskDto?> CreateTaskAsync(Guid projectId, string name, CancellationToken cancellationToken = default)
    {
        // Null is returned for transport failure, 401/403 or a rejection. For a rejection, up to
        // 500 characters of the body are logged first.
        HttpResponseMessage? response = await SendAsync(
            () => _httpClient.PostAsJsonAsync("api/tasks", new { ProjectId = projectId, Name = name }, cancellationToken),
            nameof(CreateTaskAsync));

        try
        {
            if (response is null || !response.IsSuccessStatusCode)
            {
                if (response is not null)
                {
                    string detail = await SafeReadAsync(response, cancellationToken);
                    _logger?.LogWarning("Task creation rejected with {Status}: {Detail}", response.StatusCode, detail);
                }
                return null;
            }

            return await response.Content.ReadFromJsonAsync<TaskDto>(cancellationToken);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>One tracked session per user. Returns null when the claim succeeds, or the
    /// conflicting device's name when another device already holds it.</summary>
    public async Task<string?> ClaimTrackingSessionAsync(CancellationToken cancellationToken = default)
    {
        // A null result also comes from a transport failure, a 401/403, or any failing status
        // other than 409. So null alone does not prove that the claim was granted.
        HttpResponseMessage? response = await SendAsync(
            () => _httpClient.PostAsJsonAsync("api/tracking/session", new { DeviceName = Environment.MachineName }, cancellationToken),
            nameof(ClaimTrackingSessionAsync));

        try
        {
            if (response is null || response.IsSuccessStatusCode)
            {
                return null;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                TrackingSessionConflict? body = await response.Content
                    .ReadFromJsonAsync<TrackingSessionConflict>(cancellationToken);
                // A 409 body without a Device value still returns non-null text, so the caller
                // still sees a conflict.
                return body?.Device ?? "another device";
            }

            _logger?.LogWarning("Tracking-session claim returned {Status}.", response.StatusCode);
            return null;
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>Releases the session claim.</summary>
    public async Task ReleaseTrackingSessionAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage? response = await SendAsync(
            () => _httpClient.DeleteAsync($"api/tracking/session?deviceName={Uri.EscapeDataString(Environment.MachineName)}", cancellationToken),
            nameof(ReleaseTrackingSessionAsync));

        // Release failures are only logged. The machine name is escaped in the query so that names
        // with special characters reach the server intact.
        if (response is not null && !response.IsSuccessStatusCode)
        {
            _logger?.LogWarning("Tracking-session release returned {Status}.", response.StatusCode);
        }
    }

    /// <summary>
    /// Marks that work on this task has actually begun.
    /// </summary>
    public async Task StartWorkAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage? response = await SendAsync(
            () => _httpClient.PostAsync($"api/tasks/{taskId}/start", content: null, cancellationToken),
            nameof(StartWorkAsync));

        // Like release, the outcome is not returned. A transport failure or a 401/403 comes back
        // as null from SendAsync and is silent here.
        if (response is not null && !response.IsSuccessStatusCode)
        {
            _logger?.LogWarning("Start-work for task {TaskId} returned {Status}.", taskId, response.StatusCode);
        }
    }

    /// <summary>
    /// A 401/403 also yields RetryLater, because SendAsync returns null for it after logging out.
    /// The interval stays queued until a new login.
    /// </summary>
    public async Task<IntervalSyncAttempt> SyncIntervalAsync(TimeIntervalSyncDto interval, CancellationToken cancellationToken = default)
    {
        // Outcome matters to the caller: a network failure is worth retrying later, while a
        // definite rejection is not.
        HttpResponseMessage? response = await SendAsync(
            () => _httpClient.PostAsJsonAsync("api/timeintervals", interval, cancellationToken),
            nameof(SyncIntervalAsync));

        try
        {
            if (response is null)
            {
                return new IntervalSyncAttempt(IntervalSyncOutcome.RetryLater, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                string detail = await SafeReadAsync(response, cancellationToken);
                _logger?.LogWarning("Interval {IntervalId} rejected with {Status}: {Detail}",
                    interval.Id, response.StatusCode, detail);
                // Only 400–499 counts as a definite rejection, for example 400 or 422. A 408, 429,
                // 500 or 503 stays RetryLater. 401 and 403 never get here because SendAsync turns
                // them into null.
                int status = (int)response.StatusCode;
                return new IntervalSyncAttempt(
                    status >= 400 && status < 500 && status is not 408 and not 429
                        ? IntervalSyncOutcome.Rejected : IntervalSyncOutcome.RetryLater,
                    null);
            }

            // Synced is reported on any 2xx, even if the body deserializes to null and Result is
            // therefore null.
            TimeIntervalSyncResult? result = await response.Content.ReadFromJsonAsync<TimeIntervalSyncResult>(cancellationToken);
            return new IntervalSyncAttempt(IntervalSyncOutcome.Synced, result);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Null covers every failure, from transport problems through 401/403 to rejection, so the
    /// caller cannot tell them apart.
    /// </summary>
    public async Task<PresignedUploadResponse?> GetPresignedUrlAsync(Guid intervalId, string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        // A 404 here (unknown interval) does not mean the backend lacks the endpoint, so it is
        // not treated as a signal to disable screenshot syncing.
        HttpResponseMessage? response = await SendAsync(
            () => _httpClient.PostAsJsonAsync(
                "api/screenshots/presigned-url",
                new PresignedUploadRequest(intervalId, fileName, contentType),
                cancellationToken),
            nameof(GetPresignedUrlAsync));

        try
        {
            // Null here means SendAsync already logged the cause, or logged out on a 401/403.
            if (response is null)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                string detail = await SafeReadAsync(response, cancellationToken);
                _logger?.LogWarning("Presigned URL request for interval {IntervalId} rejected with {Status}: {Detail}",
                    intervalId, response.StatusCode, detail);
                return null;
            }

            return await response.Content.ReadFromJsonAsync<PresignedUploadResponse>(cancellationToken);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Uses UploadClient, not _httpClient, so the presigned URL alone authorizes the PUT and no
    /// session is needed. Failures come back as false and are not thrown.
    /// </summary>
    public async Task<bool> UploadToPresignedUrlAsync(string presignedUrl, byte[] bytes, string contentType, CancellationToken cancellationToken = default)
    {
        try
        {
            using var content = new ByteArrayContent(bytes);
            // The Content-Type header is set from the caller's value; bytes are sent unchanged.
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

            using HttpResponseMessage response = await UploadClient.PutAsync(presignedUrl, content, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("S3 upload failed with {Status}.", response.StatusCode);
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger?.LogWarning(ex, "S3 upload transport failure.");
            return false;
        }
    }

    /// <summary>
    /// Does not raise Unauthorized. SendAsync raises it after calling this, but a direct logout by
    /// the user stays silent.
    /// </summary>
    public void Logout()
    {
        Session = null;
        _httpClient.DefaultRequestHeaders.Authorization = null;
        _secureStorage.ClearSession();
    }

    /// <summary>
    /// Runs an authenticated call, converting transport failures into null and converting an
    /// unauthorized response into a logout plus the <see cref="Unauthorized"/> event. This
    /// is what keeps an expired token from looking like a transient network problem.
    /// </summary>
    private async Task<HttpResponseMessage?> SendAsync(Func<Task<HttpResponseMessage>> send, string operation)
    {
        try
        {
            // Any exception other than the two caught below propagates to the caller.
            HttpResponseMessage response = await send();

            // Both 401 and 403 count as a lost session. The response is disposed, the session is
            // cleared and only then is the event raised, so handlers already see HasValidSession
            // as false.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                _logger?.LogWarning("{Operation} returned {Status}; session is no longer valid.", operation, response.StatusCode);
                response.Dispose();
                Logout();
                Unauthorized?.Invoke(this, EventArgs.Empty);
                return null;
            }

            // Other failing statuses are logged but still returned, so callers can read the status
            // and body, for example to sort SyncIntervalAsync outcomes.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("{Operation} returned {Status}.", operation, response.StatusCode);
            }

            return response;
        }
        catch (TaskCanceledException ex)
        {
            // Covers both the client timeout and cancellation through the token captured in the
            // send delegate.
            _logger?.LogWarning(ex, "{Operation} timed out.", operation);
            return null;
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogWarning(ex, "{Operation} transport failure.", operation);
            return null;
        }
    }

    /// <summary>
    /// Used only to build log detail. A body of 1,200 characters is cut to its first 500; a
    /// 40-character body is returned whole. Any exception, including cancellation, yields the
    /// placeholder text instead.
    /// </summary>
    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            return body.Length > 500 ? body[..500] : body;
        }
        catch
        {
            return "<unreadable>";
        }
    }

    /// <summary>Outcome of a sync attempt. Retry only makes sense for <see cref="RetryLater"/>.</summary>
    public enum IntervalSyncOutcome
    {
        /// <summary>The server accepted the interval.</summary>
        Synced,
        /// <summary>The call never succeeded (offline, timeout); keep it queued.</summary>
        RetryLater,
        /// <summary>The server refused the payload; retrying the same bytes cannot help.</summary>
        Rejected
    }

    /// <summary>
    /// Result is set only when Outcome is Synced, and even then it may be null.
    /// </summary>
    public record IntervalSyncAttempt(IntervalSyncOutcome Outcome, TimeIntervalSyncResult? Result);

    /// <summary>
    /// Filled by ReadFromJsonAsync, whose web defaults match JSON property names
    /// case-insensitively. LoginAsync copies the fields into StoredSession in this order.
    /// </summary>
    private sealed record LoginResponseDto(
        string Token,
        DateTime ExpiresAtUtc,
        Guid UserId,
        string Email,
        string FullName,
        string Role,
        Guid OrganizationId,
        bool AllowIdleTimeTracking);

    /// <summary>
    /// Disposes only the instance client. The static UploadClient stays usable for other instances.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
