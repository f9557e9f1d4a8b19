using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using TimeTrack.Core.Dtos;
using TimeTrack.Core.Interfaces;
using TimeTrack.Desktop.Services;
using TimeTrack.Desktop.ViewModels;
using Xunit;

// Each test points the data folder at a temporary one through an environment variable, which is
// process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeTrack.Tests;

/// <summary>
/// One test's world: the stand-in server on a free loopback port, a data folder of its own, and
/// the app's classes joined as App joins them, with doubles for the Windows monitor and screen grab.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    public const string Email = "ada@example.com";
    public const string Password = "analytical-engine";

    private Harness(WebApplication server, string dataFolder)
    {
        Server = server;
        DataFolder = dataFolder;
        Settings = new DesktopSettings(server.Urls.First() + "/");
        Preferences = new UserPreferencesService();
        Client = NewClient();
        ViewModel = new MainViewModel(Client, Monitor, Screen, Preferences, Time)
        {
            ConfirmRecordingDisclosure = () => true
        };
    }

    public WebApplication Server { get; private set; }
    public ServerState State => Server.Services.GetRequiredService<ServerState>();
    public string DataFolder { get; }
    public DesktopSettings Settings { get; }
    public FakeTimeProvider Time { get; } = new(DateTimeOffset.UtcNow);
    public FakeActivityMonitor Monitor { get; } = new();
    public FakeScreenCapture Screen { get; } = new();
    public UserPreferencesService Preferences { get; }
    public TimeTrackApiClient Client { get; }
    public MainViewModel ViewModel { get; }

    public static async Task<Harness> StartAsync(bool signedIn = true)
    {
        // The services keep the session and preferences under LocalApplicationData, which on
        // Linux follows XDG_DATA_HOME: a temporary folder, never the user's own.
        string dataFolder = Directory.CreateTempSubdirectory("timetrack-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);
        WebApplication server = await StartServerAsync("http://127.0.0.1:0", null);
        var harness = new Harness(server, dataFolder);
        if (signedIn)
        {
            Assert.True((await harness.Client.LoginAsync(Email, Password)).Success);
        }

        return harness;
    }

    public TimeTrackApiClient NewClient() => new(new SecureStorageService(), Settings);

    public TaskDto Task(string name) => State.ProjectList.SelectMany(p => p.Tasks).Single(t => t.Name == name);

    public List<TimeIntervalSyncDto> Intervals() => State.Intervals.Values.OrderBy(i => i.StartedAtUtc).ToList();

    public async Task StartTrackingAsync(string taskName)
    {
        ViewModel.SelectedTask = Task(taskName);
        await ViewModel.ToggleTrackingCommand.ExecuteAsync(null);
        Assert.True(ViewModel.IsTracking);
    }

    public async Task StopServerAsync() => await Server.StopAsync();

    /// <summary>The server back on the same port with the state it had.</summary>
    public async Task RestartServerAsync()
    {
        ServerState state = State;
        await Server.DisposeAsync();
        Server = await StartServerAsync(Settings.ApiBaseUrl.TrimEnd('/'), state);
    }

    private static async Task<WebApplication> StartServerAsync(string url, ServerState? state)
    {
        WebApplication server = TimeTrackServer.Build(["--urls", url, "--Logging:LogLevel:Default=Warning"], state);
        await server.StartAsync();
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await Server.DisposeAsync();
        Directory.Delete(DataFolder, recursive: true);
    }
}

public sealed class FakeActivityMonitor : IActivityMonitor
{
    public int KeyboardCount { get; set; }
    public int MouseCount { get; set; }
    public ActiveWindowInfo Window { get; set; } = new("code", "MainViewModel.cs", "/usr/bin/code");

    public event EventHandler<long>? IdleThresholdExceeded;
    public event EventHandler<ActiveWindowInfo>? ActiveWindowChanged;

    public void Start() { }
    public void Stop() { }
    public long GetIdleTimeMilliseconds() => 0;

    public (int keyboardCount, int mouseCount) GetInputCountsAndReset()
    {
        (int, int) counts = (KeyboardCount, MouseCount);
        KeyboardCount = MouseCount = 0;
        return counts;
    }

    public ActiveWindowInfo GetActiveWindowInfo() => Window;

    public void SwitchTo(ActiveWindowInfo window)
    {
        Window = window;
        ActiveWindowChanged?.Invoke(this, window);
    }

    public void RaiseIdle(TimeSpan idle) => IdleThresholdExceeded?.Invoke(this, (long)idle.TotalMilliseconds);
}

public sealed class FakeScreenCapture : IScreenCaptureService
{
    public byte[] Bytes { get; } = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];

    public Task<ScreenCaptureResult> CaptureScreenAsync(CancellationToken cancellationToken = default) =>
        System.Threading.Tasks.Task.FromResult(new ScreenCaptureResult(Bytes, false, "image/jpeg", ".jpg"));

    public Task SaveScreenshotToFileAsync(string filePath, CancellationToken cancellationToken = default) =>
        File.WriteAllBytesAsync(filePath, Bytes, cancellationToken);
}
