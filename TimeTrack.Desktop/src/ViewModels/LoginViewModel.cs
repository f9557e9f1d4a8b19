using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TimeTrack.Desktop.Services;

namespace TimeTrack.Desktop.ViewModels;

public partial class LoginViewModel(TimeTrackApiClient apiClient) : ObservableObject
{
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(LoginCommand))] private bool _isLoggingIn;

    /// <summary>
    /// Read only when signing in; with no provider set, sign-in stops at the validation message.
    /// </summary>
    public Func<NetworkCredential>? PasswordProvider { get; set; }

    public event EventHandler? LoginSuccessful;

    private bool CanLogin() => !IsLoggingIn;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        var password = PasswordProvider?.Invoke()?.Password;

        // Only the email is checked for whitespace; a whitespace-only password passes and is sent
        // untrimmed.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(password))
        {
            ErrorMessage = "Please enter both email and password.";
            return;
        }

        // Disables LoginCommand through CanLogin against double submits; the finally re-enables it
        // even if the call throws.
        IsLoggingIn = true;
        ErrorMessage = string.Empty;

        try
        {
            var result = await apiClient.LoginAsync(Email.Trim(), password);

            if (result.Success)
                LoginSuccessful?.Invoke(this, EventArgs.Empty);
            else
                ErrorMessage = result.Error ?? "Sign-in failed. Please try again.";
        }
        finally
        {
            IsLoggingIn = false;
        }
    }
}
