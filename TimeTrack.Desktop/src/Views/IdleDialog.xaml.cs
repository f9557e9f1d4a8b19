using System.Windows;
using TimeTrack.Desktop.ViewModels;

namespace TimeTrack.Desktop.Views;

public partial class IdleDialog : Window
{
    public IdleDialog(IdleDialogViewModel vm)
    {
        InitializeComponent();

        // Closed unanswered, the view model's SelectedAction stays at its Discard default.
        DataContext = vm;
        vm.ActionCompleted += (_, _) => Close();
    }
}
