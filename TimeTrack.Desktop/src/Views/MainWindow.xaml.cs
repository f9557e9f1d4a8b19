using System.ComponentModel;
using System.Windows;
using TimeTrack.Desktop.ViewModels;

namespace TimeTrack.Desktop.Views;

public partial class MainWindow : Window
{
    private const double TaskPanelWidth = 360;
    private const double CollapsedWidth = 420;
    private double _widthBeforeTaskPanel;

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += OnStateChanged;
        // Re-subscribes when the DataContext is swapped, so an old view model no longer drives
        // this window's width.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainViewModel oldVm) oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            if (e.NewValue is MainViewModel newVm) newVm.PropertyChanged += OnViewModelPropertyChanged;
        };
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsTaskPanelOpen) && sender is MainViewModel vm)
            OnTaskPanelToggled(vm.IsTaskPanelOpen);
    }

    public bool ExitRequested { get; set; }
    public Services.UserPreferencesService? Preferences { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing only hides the window unless ExitRequested was set first; otherwise the window
        // stays alive for restoring from the tray.
        if (!ExitRequested)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // With no Preferences assigned, minimizing still hides to the tray.
        if (WindowState == WindowState.Minimized && (Preferences?.Current.MinimizeToTray ?? true))
            Hide();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        if (Preferences == null) return;
        var dialog = new SettingsWindow(Preferences) { Owner = this };
        dialog.ShowDialog();
    }

    private void OnTaskDropDownOpened(object? sender, EventArgs e)
    {
        (DataContext as MainViewModel)?.LoadTasksAsync();
    }

    private void OnTaskPanelToggled(bool open)
    {
        if (open)
        {
            // Saves the width before widening, e.g. 420 + 360 = 780, then back to 420 on close.
            _widthBeforeTaskPanel = Width;
            Width = _widthBeforeTaskPanel + TaskPanelWidth;
        }
        else
        {
            // Falls back to CollapsedWidth if the panel closes before it was ever opened.
            Width = _widthBeforeTaskPanel > 0 ? _widthBeforeTaskPanel : CollapsedWidth;
        }
    }
}
