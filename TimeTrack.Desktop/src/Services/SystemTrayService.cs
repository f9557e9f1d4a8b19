/*
 * Shows a notification-area icon for the WPF app through Windows Forms NotifyIcon. Double-clicking
 * restores the main window, and the context menu opens it, toggles a floating mini widget bound to
 * the same MainViewModel, toggles tracking, or exits. Exit stops tracking, hides the icon and then
 * calls the shutdown delegate supplied by the caller. Dispose hides and releases the icon and its
 * menu; after that, ShowBalloon does nothing.
 */
using System.Drawing;
using TimeTrack.Desktop.ViewModels;
using TimeTrack.Desktop.Views;
using Forms = System.Windows.Forms;

namespace TimeTrack.Desktop.Services;

public class SystemTrayService : IDisposable
{
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly MainViewModel _mainViewModel;
    private readonly MainWindow _mainWindow;
    private readonly Action _requestShutdown;
    private MiniWidgetWindow? _miniWidget;
    private bool _disposed;

    /// <summary>
    /// The application's own executable icon, falling back to the generic
    /// system application icon when it cannot be extracted.
    /// </summary>
    private static Icon AppIcon
    {
        get
        {
            // ProcessPath can be null, and extraction can return null, so both cases fall back to
            // the generic application icon.
            var path = Environment.ProcessPath;
            var extracted = path is not null ? Icon.ExtractAssociatedIcon(path) : null;
            return extracted ?? SystemIcons.Application;
        }
    }

    public SystemTrayService(MainViewModel mainViewModel, MainWindow mainWindow, Action requestShutdown)
    {
        _mainViewModel = mainViewModel;
        _mainWindow = mainWindow;
        _requestShutdown = requestShutdown;

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = AppIcon,
            Visible = true,
            Text = "Torterel - Time Track"
        };

        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

        var contextMenu = new Forms.ContextMenuStrip();
        contextMenu.Items.Add("Open main window", null, (_, _) => ShowMainWindow());
        contextMenu.Items.Add("Toggle mini widget", null, (_, _) => ToggleMiniWidget());
        contextMenu.Items.Add(new Forms.ToolStripSeparator());
        contextMenu.Items.Add("Start / stop tracking", null, (_, _) => _mainViewModel.ToggleTrackingCommand.Execute(null));
        contextMenu.Items.Add(new Forms.ToolStripSeparator());
        contextMenu.Items.Add("Exit Torterel", null, (_, _) => ExitApplication());

        _notifyIcon.ContextMenuStrip = contextMenu;
    }

    /// <summary>
    /// Display a transient tray balloon notification.
    /// </summary>
    public void ShowBalloon(string title, string text)
    {
        if (_disposed)
        {
            return;
        }

        _notifyIcon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.Info);
    }

    public void ShowMainWindow()
    {
        _mainWindow.Show();
        // Show alone leaves a minimized window minimized; setting Normal restores it before
        // Activate brings it to the front.
        _mainWindow.WindowState = System.Windows.WindowState.Normal;
        _mainWindow.Activate();
    }

    public void ToggleMiniWidget()
    {
        // IsLoaded turns false once the user closes the widget, and a closed WPF window cannot be
        // shown again, so a new one is created.
        if (_miniWidget is null || !_miniWidget.IsLoaded)
        {
            _miniWidget = new MiniWidgetWindow
            {
                DataContext = _mainViewModel
            };
            _miniWidget.Show();
        }
        else
        {
            _miniWidget.Close();
            _miniWidget = null;
        }
    }

    private void ExitApplication()
    {
        // Tracking is stopped before shutdown so an active session is ended instead of being left
        // running.
        _mainViewModel.StopTracking();
        // Hiding the icon first keeps a stale icon from lingering in the tray after the process
        // exits.
        _notifyIcon.Visible = false;
        _requestShutdown();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before releasing anything, so a repeated Dispose returns early.
        _disposed = true;
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        GC.SuppressFinalize(this);
    }
}
