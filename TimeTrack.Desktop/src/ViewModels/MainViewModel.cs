using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TimeTrack.Core.Dtos;
using TimeTrack.Core.Interfaces;
using TimeTrack.Desktop.Services;
using static TimeTrack.Desktop.Services.TimeTrackApiClient;

namespace TimeTrack.Desktop.ViewModels;

/// <summary>
/// Tasks, time tracking and the queue of intervals waiting to be sent. It holds no WPF type: the
/// views bind to it, and it reaches them through the hooks App sets (ShowLogin, ShowNewTaskDialog,
/// ShowIdleDialog, ConfirmRecordingDisclosure).
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private static readonly TimeSpan IntervalLength = TimeSpan.FromMinutes(10);

    private readonly TimeTrackApiClient _apiClient;
    private readonly IActivityMonitor _activityMonitor;
    private readonly IScreenCaptureService _screenCapture;
    private readonly UserPreferencesService _preferences;
    private readonly TimeProvider _time;
    private readonly ILogger<MainViewModel>? _logger;
    private readonly ConcurrentQueue<QueuedInterval> _queue = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private PeriodicTimer? _ticker;
    private Task _stopping = Task.CompletedTask;
    private TaskDto? _trackedTask;
    private DateTime _intervalStartUtc;
    private TimeSpan _trackedBefore;
    private List<ActivityPeriodDto> _activityPeriods = [];
    private ActiveWindowInfo? _activeWindow;
    private DateTime _activeWindowSinceUtc;
    private bool _idleDialogOpen;

    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private TaskDto? _selectedTask;
    [ObservableProperty] private bool _isTaskPanelOpen;
    [ObservableProperty] private bool _isTracking;
    [ObservableProperty] private string _elapsedText = "00:00:00";
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ObservableCollection<ProjectDto> Projects { get; } = [];

    public ObservableCollection<TaskDto> Tasks { get; } = [];

    /// <summary>Asks once for the recording disclosure; true when the user accepts it.</summary>
    public Func<bool>? ConfirmRecordingDisclosure { get; set; }

    /// <summary>Shows the dialog modally and returns when it has closed.</summary>
    public Action<NewTaskDialogViewModel>? ShowNewTaskDialog { get; set; }

    /// <summary>Shows the dialog modally and returns when it has closed.</summary>
    public Action<IdleDialogViewModel>? ShowIdleDialog { get; set; }

    /// <summary>Takes the app back to the login window after a sign-out or a lost session.</summary>
    public Action? ShowLogin { get; set; }

    public MainViewModel(
        TimeTrackApiClient apiClient,
        IActivityMonitor activityMonitor,
        IScreenCaptureService screenCapture,
        UserPreferencesService preferences,
        TimeProvider? time = null,
        ILogger<MainViewModel>? logger = null)
    {
        _apiClient = apiClient;
        _activityMonitor = activityMonitor;
        _screenCapture = screenCapture;
        _preferences = preferences;
        _time = time ?? TimeProvider.System;
        _logger = logger;

        _activityMonitor.IdleThresholdExceeded += OnIdleThresholdExceeded;
        _activityMonitor.ActiveWindowChanged += OnActiveWindowChanged;
        _apiClient.Unauthorized += (_, _) =>
        {
            _ = StopTracking();
            ShowLogin?.Invoke();
        };
    }

    private DateTime UtcNow => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Run after every sign-in and at start with a restored session: shows the user, loads the
    /// tasks and sends what stayed queued.
    /// </summary>
    public async Task OnSignedInAsync()
    {
        UserName = _apiClient.Session?.FullName ?? string.Empty;
        await LoadTasksAsync();
        await SendQueueAsync();
    }

    public async Task LoadTasksAsync()
    {
        List<ProjectDto>? projects = await _apiClient.GetProjectsAsync();
        if (projects is null)
        {
            StatusMessage = "Could not load the task list.";
            return;
        }

        StatusMessage = string.Empty;
        SetProjects(projects);
    }

    private void SetProjects(IReadOnlyList<ProjectDto> projects)
    {
        // The drop-down drops its selection while its items are replaced, so the id is read first.
        Guid? selectedId = SelectedTask?.Id;
        Projects.Clear();
        Tasks.Clear();
        foreach (ProjectDto project in projects)
        {
            Projects.Add(project);
            foreach (TaskDto task in project.Tasks)
            {
                Tasks.Add(task);
            }
        }

        SelectedTask = Tasks.FirstOrDefault(t => t.Id == selectedId);
    }

    [RelayCommand]
    private void ToggleTaskPanel() => IsTaskPanelOpen = !IsTaskPanelOpen;

    [RelayCommand]
    private void NewTask()
    {
        if (AskForNewTask() is { } task)
        {
            SelectedTask = task;
        }
    }

    private TaskDto? AskForNewTask()
    {
        var dialog = new NewTaskDialogViewModel(_apiClient, Projects.ToList());
        ShowNewTaskDialog?.Invoke(dialog);
        if (dialog.CreatedTask is not { } task)
        {
            return null;
        }

        Projects.FirstOrDefault(p => p.Id == task.ProjectId)?.Tasks.Add(task);
        SetProjects(Projects.ToList());
        return task;
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        await StopTracking();
        _apiClient.Logout();
        ShowLogin?.Invoke();
    }

    [RelayCommand]
    private async Task ToggleTrackingAsync()
    {
        if (IsTracking)
        {
            await StopTracking();
            return;
        }

        if (SelectedTask is not { } task)
        {
            StatusMessage = "Please select a task first.";
            return;
        }

        if (!_preferences.Current.AcknowledgedRecordingDisclosure)
        {
            if (ConfirmRecordingDisclosure?.Invoke() != true)
            {
                return;
            }

            _preferences.Update(_preferences.Current with { AcknowledgedRecordingDisclosure = true });
        }

        // A stop still sending would otherwise release the claim this start is about to make.
        await _stopping;
        string? device = await _apiClient.ClaimTrackingSessionAsync();
        if (device is not null)
        {
            StatusMessage = $"Tracking is already running on {device}.";
            return;
        }

        // A 401 on the claim has already signed the user out.
        if (!_apiClient.HasValidSession)
        {
            return;
        }

        await _apiClient.StartWorkAsync(task.Id);

        StatusMessage = string.Empty;
        _trackedTask = task;
        _trackedBefore = TimeSpan.Zero;
        _intervalStartUtc = _activeWindowSinceUtc = UtcNow;
        _activityPeriods = [];
        _activeWindow = _activityMonitor.GetActiveWindowInfo();
        // Input counted before the start belongs to no interval.
        _activityMonitor.GetInputCountsAndReset();
        ElapsedText = "00:00:00";
        IsTracking = true;
        _ticker = new PeriodicTimer(TimeSpan.FromSeconds(1), _time);
        _ = TickAsync(_ticker);
    }

    /// <summary>
    /// Closes the open interval, sends the queue and releases the session claim. Returns that
    /// work, or the last stop's when not tracking, so that an exit can wait for it.
    /// </summary>
    public Task StopTracking()
    {
        if (!IsTracking)
        {
            return _stopping;
        }

        IsTracking = false;
        _ticker?.Dispose();
        return _stopping = FinishTrackingAsync(UtcNow);
    }

    private async Task FinishTrackingAsync(DateTime endUtc)
    {
        await CloseIntervalAsync(endUtc, endUtc);
        await _apiClient.ReleaseTrackingSessionAsync();
    }

    private async Task TickAsync(PeriodicTimer ticker)
    {
        while (await ticker.WaitForNextTickAsync())
        {
            DateTime now = UtcNow;
            // No interval closes while the idle dialog waits, so the idle span stays in this one.
            if (!_idleDialogOpen && now - _intervalStartUtc >= IntervalLength)
            {
                await CloseIntervalAsync(now, now);
            }

            ElapsedText = (_trackedBefore + (now - _intervalStartUtc)).ToString(@"hh\:mm\:ss");
        }
    }

    /// <summary>
    /// Ends the open interval at endUtc with its input counts, activity periods and a screenshot,
    /// opens the next one at nextStartUtc, and sends the queue.
    /// </summary>
    private async Task CloseIntervalAsync(DateTime endUtc, DateTime nextStartUtc)
    {
        (int keyboard, int mouse) = _activityMonitor.GetInputCountsAndReset();
        AddActivityPeriod(endUtc);
        var interval = new TimeIntervalSyncDto(
            Guid.NewGuid(), _trackedTask!.Id, _intervalStartUtc, endUtc, keyboard, mouse, _activityPeriods);
        _activityPeriods = [];
        _intervalStartUtc = _activeWindowSinceUtc = nextStartUtc;

        // An interval that idle time emptied, or a stop right after the start, has nothing to send.
        if (endUtc > interval.StartedAtUtc)
        {
            _trackedBefore += endUtc - interval.StartedAtUtc;
            _queue.Enqueue(new QueuedInterval(interval, await CaptureScreenAsync()));
        }

        await SendQueueAsync();
    }

    private void OnActiveWindowChanged(object? sender, ActiveWindowInfo window)
    {
        if (!IsTracking)
        {
            return;
        }

        DateTime now = UtcNow;
        AddActivityPeriod(now);
        _activeWindow = window;
        _activeWindowSinceUtc = now;
    }

    private void AddActivityPeriod(DateTime endUtc)
    {
        int seconds = (int)(endUtc - _activeWindowSinceUtc).TotalSeconds;
        if (_activeWindow is not null && seconds > 0)
        {
            // The client does not classify windows, so Category stays empty.
            _activityPeriods.Add(new ActivityPeriodDto(
                Guid.NewGuid(), _activeWindow.ProcessName, _activeWindow.WindowTitle, string.Empty, seconds, _activeWindowSinceUtc));
        }
    }

    private async Task<ScreenCaptureResult?> CaptureScreenAsync()
    {
        try
        {
            return await _screenCapture.CaptureScreenAsync();
        }
        catch (Exception ex)
        {
            // A failed grab, on a locked desktop for one, must not cost the interval itself.
            _logger?.LogWarning(ex, "Screen capture failed.");
            return null;
        }
    }

    /// <summary>
    /// Sends the queue in order. RetryLater keeps an interval and those behind it for the next
    /// close or sign-in, Rejected drops it, and Synced uploads its screenshot.
    /// </summary>
    private async Task SendQueueAsync()
    {
        await _sendLock.WaitAsync();
        try
        {
            while (_queue.TryPeek(out QueuedInterval? item))
            {
                IntervalSyncAttempt attempt = await _apiClient.SyncIntervalAsync(item.Interval);
                if (attempt.Outcome == IntervalSyncOutcome.RetryLater)
                {
                    return;
                }

                _queue.TryDequeue(out _);
                if (attempt.Result is not null && item.Screenshot is { } screenshot)
                {
                    await UploadScreenshotAsync(attempt.Result.Id, screenshot);
                }
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task UploadScreenshotAsync(Guid intervalId, ScreenCaptureResult screenshot)
    {
        PresignedUploadResponse? upload = await _apiClient.GetPresignedUrlAsync(
            intervalId, intervalId + screenshot.FileExtension, screenshot.ContentType);
        if (upload is not null)
        {
            await _apiClient.UploadToPresignedUrlAsync(upload.PresignedUrl, screenshot.Bytes, screenshot.ContentType);
        }
    }

    private async void OnIdleThresholdExceeded(object? sender, long idleMilliseconds)
    {
        if (!IsTracking)
        {
            return;
        }

        TimeSpan idle = TimeSpan.FromMilliseconds(idleMilliseconds);
        // Idle time in an interval already sent stays there; only this interval's part can leave.
        DateTime idleStartUtc = UtcNow - idle;
        if (idleStartUtc < _intervalStartUtc)
        {
            idleStartUtc = _intervalStartUtc;
        }

        var dialog = new IdleDialogViewModel
        {
            IdleDurationText = idle.ToString(@"hh\:mm\:ss"),
            ActiveTaskName = _trackedTask!.Name,
            CanKeepIdleTime = _apiClient.Session?.AllowIdleTimeTracking ?? false
        };
        _idleDialogOpen = true;
        ShowIdleDialog?.Invoke(dialog);
        _idleDialogOpen = false;

        if (dialog.SelectedAction == IdleAction.Keep || !IsTracking)
        {
            return;
        }

        // Discard and split both close the interval where idling began and open a new one now.
        DateTime resumedUtc = UtcNow;
        Task closing = CloseIntervalAsync(idleStartUtc, resumedUtc);
        if (dialog.SelectedAction == IdleAction.SplitToNewTask && AskForNewTask() is { } task)
        {
            _queue.Enqueue(new QueuedInterval(
                new TimeIntervalSyncDto(Guid.NewGuid(), task.Id, idleStartUtc, resumedUtc, 0, 0, []), null));
        }

        await closing;
        await SendQueueAsync();
    }

    /// <summary>
    /// The latest version the server offers when it is newer than this app's own; null when it is
    /// not, when a part is missing or unparsable, or when the check fails.
    /// </summary>
    public async Task<LatestVersionInfo?> CheckForUpdateAsync()
    {
        LatestVersionInfo? latest = await _apiClient.GetLatestVersionAsync();
        Version? own = typeof(MainViewModel).Assembly.GetName().Version;
        return latest is { LatestVersion: { } offered, DownloadUrl: { Length: > 0 } }
            && Version.TryParse(offered, out Version? version) && version > own
            ? latest
            : null;
    }

    private sealed record QueuedInterval(TimeIntervalSyncDto Interval, ScreenCaptureResult? Screenshot);
}
