using System.IO;
using System.Text.Json;
using System.Windows;
using TimeTrack.Desktop.Services;
using TimeTrack.Desktop.Themes;
using TimeTrack.Desktop.ViewModels;
using TimeTrack.Desktop.Views;

namespace TimeTrack.Desktop;

/// <summary>
/// The start: creates the services, the main view model and the windows, joins them, and signs in
/// first when no saved session is valid. The app ends only through the tray's exit (or a cancelled
/// sign-in), after tracking has stopped and its last interval has been sent.
/// </summary>
public partial class App : Application
{
    private TimeTrackApiClient _apiClient = null!;
    private ActivityMonitor _activityMonitor = null!;
    private MainViewModel _mainViewModel = null!;
    private MainWindow _mainWindow = null!;
    private SystemTrayService _tray = null!;
    private bool _signingIn;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = JsonSerializer.Deserialize<DesktopSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))!;
        var preferences = new UserPreferencesService();
        ThemeManager.Apply(preferences.Current.Theme);

        _apiClient = new TimeTrackApiClient(new SecureStorageService(), settings);
        _activityMonitor = new ActivityMonitor();
        _activityMonitor.Start();
        _mainViewModel = new MainViewModel(_apiClient, _activityMonitor, new ScreenCaptureService(), preferences)
        {
            ConfirmRecordingDisclosure = () => MessageBox.Show(
                "While tracking, Torterel records your keyboard and mouse counts, the active window's " +
                "program and title, and a screenshot every 10 minutes. Start tracking?",
                "Recording disclosure", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes,
            ShowNewTaskDialog = dialog => new NewTaskDialog(dialog).ShowDialog(),
            ShowIdleDialog = dialog => new IdleDialog(dialog).ShowDialog(),
            // Deferred, so a lost session found inside a call does not open a modal window there.
            ShowLogin = () => Dispatcher.InvokeAsync(ReturnToLogin)
        };
        _mainWindow = new MainWindow { DataContext = _mainViewModel, Preferences = preferences };
        _tray = new SystemTrayService(_mainViewModel, _mainWindow, RequestShutdown);

        if (!_apiClient.HasValidSession && !SignIn())
        {
            RequestShutdown();
            return;
        }

        _mainWindow.Show();
        _ = _mainViewModel.OnSignedInAsync();

        if (await _mainViewModel.CheckForUpdateAsync() is { } update)
        {
            _tray.ShowBalloon("Update available", $"Torterel {update.LatestVersion} is available: {update.DownloadUrl}");
        }
    }

    private bool SignIn()
    {
        _signingIn = true;
        bool signedIn = new LoginWindow(new LoginViewModel(_apiClient)).ShowDialog() == true;
        _signingIn = false;
        return signedIn;
    }

    private void ReturnToLogin()
    {
        // One lost session can fail several calls in a row; one login window answers them all.
        if (_signingIn)
        {
            return;
        }

        _mainWindow.Hide();
        if (!SignIn())
        {
            RequestShutdown();
            return;
        }

        _mainWindow.Show();
        _ = _mainViewModel.OnSignedInAsync();
    }

    private async void RequestShutdown()
    {
        // The tray has already asked tracking to stop; its last interval is sent before the end.
        await _mainViewModel.StopTracking();
        _mainWindow.ExitRequested = true;
        _mainWindow.Close();
        _tray.Dispose();
        _activityMonitor.Stop();
        _apiClient.Dispose();
        Shutdown();
    }
}
