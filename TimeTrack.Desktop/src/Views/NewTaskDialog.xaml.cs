using System.Windows;
using TimeTrack.Desktop.ViewModels;

namespace TimeTrack.Desktop.Views;

public partial class NewTaskDialog : Window
{
    public NewTaskDialog(NewTaskDialogViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;
        vm.Completed += (_, _) =>
        {
            // Reports success only when a task was created; any other completion counts as a
            // cancel.
            DialogResult = vm.CreatedTask != null;
            Close();
        };
    }
}
