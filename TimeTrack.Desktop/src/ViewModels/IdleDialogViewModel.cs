using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TimeTrack.Desktop.ViewModels;

public enum IdleAction
{
    Keep,
    Discard,
    SplitToNewTask
}

public partial class IdleDialogViewModel : ObservableObject
{
    [ObservableProperty] private string _idleDurationText = "00:05:00";
    [ObservableProperty] private string _activeTaskName = "Current Task";
    [ObservableProperty] private bool _canKeepIdleTime = true;

    /// <summary>
    /// Discard is the default, so a dialog closed without any command reports the idle time as
    /// discarded.
    /// </summary>
    public IdleAction SelectedAction { get; private set; } = IdleAction.Discard;

    public event EventHandler? ActionCompleted;

    /// <summary>
    /// Each command records its choice before raising ActionCompleted, so handlers read the final
    /// SelectedAction.
    /// </summary>
    [RelayCommand]
    private void KeepIdleTime()
    {
        SelectedAction = IdleAction.Keep;
        ActionCompleted?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void DiscardIdleTime()
    {
        SelectedAction = IdleAction.Discard;
        ActionCompleted?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SplitIdleTime()
    {
        SelectedAction = IdleAction.SplitToNewTask;
        ActionCompleted?.Invoke(this, EventArgs.Empty);
    }
}
