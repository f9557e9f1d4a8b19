using System.Net;
using System.Windows;
using TimeTrack.Desktop.ViewModels;

namespace TimeTrack.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel vm)
    {
        InitializeComponent();

        DataContext = vm;
        // The password stays in the PasswordBox until the view model asks for it.
        vm.PasswordProvider = () => new NetworkCredential(vm.Email, PasswordBox.SecurePassword);
        vm.LoginSuccessful += (_, _) => DialogResult = true;
    }
}
