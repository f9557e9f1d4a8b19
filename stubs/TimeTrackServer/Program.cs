// Stand-in for the TimeTrack backend API, which is not part of this project: a small ASP.NET Core
// server that answers the desktop client's calls from memory, seeded from seed.json.
// Start: dotnet run --project stubs/TimeTrackServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;
using TimeTrack.Core.Dtos;

TimeTrackServer.Build(args).Run();

public record SeedUser(string Email, string Password, string FullName, string Role, bool AllowIdleTimeTracking)
{
    public Guid Id { get; } = Guid.NewGuid();
}

public record SeedProject(string Name, List<string> Tasks);

/// <summary>The server's whole state, in memory; tests reach it through the app's services.</summary>
public class ServerState
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);
    public const int MaxFailedLogins = 5;
    public static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(5);

    public Guid OrganizationId { get; } = Guid.NewGuid();
    public List<SeedUser> Users { get; init; } = [];
    public List<SeedProject> Projects { get; init; } = [];
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }

    public List<ProjectDto> ProjectList { get; private set; } = [];
    public ConcurrentDictionary<string, (SeedUser User, DateTime ExpiresAtUtc)> Tokens { get; } = new();
    public ConcurrentDictionary<string, (int Count, DateTime LastUtc)> FailedLogins { get; } = new();
    public ConcurrentDictionary<Guid, string> TimeZones { get; } = new();
    public ConcurrentDictionary<Guid, DateTime> StartedTasks { get; } = new();
    /// <summary>The device that holds each user's tracking session.</summary>
    public ConcurrentDictionary<Guid, string> TrackingSessions { get; } = new();
    public ConcurrentDictionary<Guid, TimeIntervalSyncDto> Intervals { get; } = new();
    /// <summary>The S3 stand-in: keys handed out in presigned URLs, then the bytes put to them.</summary>
    public ConcurrentDictionary<string, Guid> IssuedUploadKeys { get; } = new();
    public ConcurrentDictionary<string, byte[]> Uploads { get; } = new();

    public static ServerState Load(string path)
    {
        ServerState state = JsonSerializer.Deserialize<ServerState>(File.ReadAllText(path))!;
        state.ProjectList = state.Projects.Select(p =>
        {
            Guid projectId = Guid.NewGuid();
            return new ProjectDto(projectId, p.Name, p.Tasks.Select(t => new TaskDto(Guid.NewGuid(), projectId, t)).ToList());
        }).ToList();
        return state;
    }

    public TaskDto? FindTask(Guid id)
    {
        lock (ProjectList)
        {
            return ProjectList.SelectMany(p => p.Tasks).FirstOrDefault(t => t.Id == id);
        }
    }
}

public static class TimeTrackServer
{
    private const string UserKey = "user";

    public static WebApplication Build(string[] args, ServerState? state = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        state ??= ServerState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(state);
        WebApplication app = builder.Build();

        // Every api/ path but login and appversion wants a bearer token this server issued and
        // that has not expired.
        app.Use(async (context, next) =>
        {
            PathString path = context.Request.Path;
            if (path.StartsWithSegments("/api")
                && !path.StartsWithSegments("/api/auth/login")
                && !path.StartsWithSegments("/api/appversion"))
            {
                string header = context.Request.Headers.Authorization.ToString();
                string token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : string.Empty;
                if (!state.Tokens.TryGetValue(token, out var issued) || issued.ExpiresAtUtc <= DateTime.UtcNow)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                context.Items[UserKey] = issued.User;
            }

            await next();
        });

        app.MapPost("/api/auth/login", (LoginRequest request) =>
        {
            string email = request.Email.Trim().ToLowerInvariant();
            if (state.FailedLogins.TryGetValue(email, out var failed)
                && failed.Count >= ServerState.MaxFailedLogins
                && DateTime.UtcNow - failed.LastUtc < ServerState.LockoutTime)
            {
                return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            }

            SeedUser? user = state.Users.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            if (user is null || user.Password != request.Password)
            {
                state.FailedLogins.AddOrUpdate(email, (1, DateTime.UtcNow), (_, f) => (f.Count + 1, DateTime.UtcNow));
                return Results.Unauthorized();
            }

            state.FailedLogins.TryRemove(email, out _);
            string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            DateTime expiresAtUtc = DateTime.UtcNow + ServerState.TokenLifetime;
            state.Tokens[token] = (user, expiresAtUtc);
            return Results.Ok(new
            {
                Token = token,
                ExpiresAtUtc = expiresAtUtc,
                UserId = user.Id,
                user.Email,
                user.FullName,
                user.Role,
                state.OrganizationId,
                user.AllowIdleTimeTracking
            });
        });

        app.MapPost("/api/users/me/detected-timezone", (TimeZoneRequest request, HttpContext context) =>
        {
            state.TimeZones[CurrentUser(context).Id] = request.TimeZoneId;
            return Results.NoContent();
        });

        app.MapGet("/api/projects", () =>
        {
            lock (state.ProjectList)
            {
                return Results.Ok(state.ProjectList.Select(p => p with { Tasks = [.. p.Tasks] }).ToList());
            }
        });

        app.MapGet("/api/appversion", () => Results.Ok(new { state.LatestVersion, state.DownloadUrl }));

        app.MapPost("/api/tasks", (CreateTaskRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Results.BadRequest(new { Message = "A task needs a name." });
            }

            lock (state.ProjectList)
            {
                ProjectDto? project = state.ProjectList.FirstOrDefault(p => p.Id == request.ProjectId);
                if (project is null)
                {
                    return Results.NotFound(new { Message = "Unknown project." });
                }

                var task = new TaskDto(Guid.NewGuid(), project.Id, request.Name.Trim());
                project.Tasks.Add(task);
                return Results.Created($"/api/tasks/{task.Id}", task);
            }
        });

        app.MapPost("/api/tasks/{id:guid}/start", (Guid id) =>
        {
            if (state.FindTask(id) is null)
            {
                return Results.NotFound();
            }

            state.StartedTasks[id] = DateTime.UtcNow;
            return Results.NoContent();
        });

        app.MapPost("/api/tracking/session", (ClaimRequest request, HttpContext context) =>
        {
            Guid userId = CurrentUser(context).Id;
            string holder = state.TrackingSessions.GetOrAdd(userId, request.DeviceName);
            return holder == request.DeviceName
                ? Results.NoContent()
                : Results.Conflict(new { Message = $"Tracking is already running on {holder}.", Device = holder });
        });

        app.MapDelete("/api/tracking/session", (string deviceName, HttpContext context) =>
        {
            state.TrackingSessions.TryRemove(new KeyValuePair<Guid, string>(CurrentUser(context).Id, deviceName));
            return Results.NoContent();
        });

        app.MapPost("/api/timeintervals", (TimeIntervalSyncDto interval) =>
        {
            if (interval.EndedAtUtc <= interval.StartedAtUtc)
            {
                return Results.BadRequest(new { Message = "The interval must end after it starts." });
            }

            if (state.FindTask(interval.TaskId) is null)
            {
                return Results.BadRequest(new { Message = "Unknown task." });
            }

            state.Intervals[interval.Id] = interval;
            return Results.Ok(new TimeIntervalSyncResult(interval.Id));
        });

        app.MapPost("/api/screenshots/presigned-url", (PresignedUploadRequest request, HttpContext context) =>
        {
            if (!state.Intervals.ContainsKey(request.IntervalId))
            {
                return Results.NotFound(new { Message = "Unknown interval." });
            }

            string key = $"screenshots/{request.IntervalId}/{Guid.NewGuid():N}{Path.GetExtension(request.FileName)}";
            state.IssuedUploadKeys[key] = request.IntervalId;
            string baseUrl = $"{context.Request.Scheme}://{context.Request.Host}";
            return Results.Ok(new PresignedUploadResponse(key, $"{baseUrl}/s3/{key}", $"{baseUrl}/s3/{key}"));
        });

        // The storage stand-in: only a key handed out above takes an upload, and only once.
        app.MapPut("/s3/{**key}", async (string key, HttpRequest request) =>
        {
            if (!state.IssuedUploadKeys.TryRemove(key, out _))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            state.Uploads[key] = body.ToArray();
            return Results.Ok();
        });

        return app;
    }

    private static SeedUser CurrentUser(HttpContext context) => (SeedUser)context.Items[UserKey]!;

    private record LoginRequest(string Email, string Password);
    private record TimeZoneRequest(string TimeZoneId);
    private record CreateTaskRequest(Guid ProjectId, string Name);
    private record ClaimRequest(string DeviceName);
}
