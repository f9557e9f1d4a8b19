using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TimeTrack.Core.Dtos;
using TimeTrack.Desktop.Services;

namespace TimeTrack.Desktop.ViewModels;

public partial class NewTaskDialogViewModel(TimeTrackApiClient apiClient, IReadOnlyList<ProjectDto> projects) : ObservableObject
{
    [ObservableProperty] private ProjectDto? _selectedProject = projects.FirstOrDefault();
    [ObservableProperty] private string _taskName = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public IReadOnlyList<ProjectDto> Projects { get; } = projects;

    /// <summary>
    /// Set only when the server created the task; a cancelled dialog leaves it null.
    /// </summary>
    public TaskDto? CreatedTask { get; private set; }

    public event EventHandler? Completed;

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (SelectedProject is null || string.IsNullOrWhiteSpace(TaskName))
        {
            ErrorMessage = "Please choose a project and enter a task name.";
            return;
        }

        ErrorMessage = string.Empty;
        CreatedTask = await apiClient.CreateTaskAsync(SelectedProject.Id, TaskName.Trim());

        if (CreatedTask is null)
        {
            ErrorMessage = "The task could not be created. Please try again.";
            return;
        }

        Completed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => Completed?.Invoke(this, EventArgs.Empty);
}
