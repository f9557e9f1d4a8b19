using System.Net;
using TimeTrack.Desktop.Services;
using TimeTrack.Desktop.ViewModels;
using Xunit;

namespace TimeTrack.Tests;

public class SignInTests
{
    private static LoginViewModel Login(Harness h, string email, string password) =>
        new(h.Client) { Email = email, PasswordProvider = () => new NetworkCredential(email, password) };

    [Fact]
    public async Task SignInShowsTheUserAndTheNextStartRestoresTheSession()
    {
        await using Harness h = await Harness.StartAsync(signedIn: false);
        LoginViewModel login = Login(h, Harness.Email, Harness.Password);
        bool succeeded = false;
        login.LoginSuccessful += (_, _) => succeeded = true;

        await login.LoginCommand.ExecuteAsync(null);
        await h.ViewModel.OnSignedInAsync();

        Assert.True(succeeded);
        Assert.Equal("Ada Lovelace", h.ViewModel.UserName);
        using TimeTrackApiClient restarted = h.NewClient();
        Assert.True(restarted.HasValidSession);
        Assert.Equal(h.Client.Session, restarted.Session);
    }

    [Theory]
    [InlineData(Harness.Email, "wrong", "Invalid email or password.", 1)]
    [InlineData(Harness.Email, "", "Please enter both email and password.", 0)]
    [InlineData("  ", Harness.Password, "Please enter both email and password.", 0)]
    public async Task AFailedSignInSaysWhy(string email, string password, string message, int failuresSeen)
    {
        await using Harness h = await Harness.StartAsync(signedIn: false);
        LoginViewModel login = Login(h, email, password);

        await login.LoginCommand.ExecuteAsync(null);

        Assert.Equal(message, login.ErrorMessage);
        Assert.False(h.Client.HasValidSession);
        Assert.Equal(failuresSeen, h.State.FailedLogins.Values.Sum(f => f.Count));
    }

    [Fact]
    public async Task FiveFailuresInARowThrottleEvenTheRightPassword()
    {
        await using Harness h = await Harness.StartAsync(signedIn: false);
        for (int i = 0; i < 5; i++)
        {
            await h.Client.LoginAsync(Harness.Email, "wrong");
        }

        LoginResult result = await h.Client.LoginAsync(Harness.Email, Harness.Password);

        Assert.Equal("Too many sign-in attempts. Please wait a few minutes and try again.", result.Error);
    }

    [Fact]
    public async Task ARejectedTokenSignsOutStopsTrackingAndAsksForTheLogin()
    {
        await using Harness h = await Harness.StartAsync();
        await h.StartTrackingAsync("Design");
        int loginsShown = 0;
        bool unauthorized = false;
        h.ViewModel.ShowLogin = () => loginsShown++;
        h.Client.Unauthorized += (_, _) => unauthorized = true;
        h.State.Tokens.Clear();

        await h.ViewModel.LoadTasksAsync();

        Assert.True(unauthorized);
        Assert.False(h.ViewModel.IsTracking);
        Assert.True(loginsShown > 0);
        Assert.False(h.Client.HasValidSession);
        Assert.Null(new SecureStorageService().GetSavedSession());
    }

    [Fact]
    public async Task SignOutStopsTrackingAndForgetsTheSession()
    {
        await using Harness h = await Harness.StartAsync();
        await h.StartTrackingAsync("Design");
        h.Time.Advance(TimeSpan.FromMinutes(1));
        bool loginShown = false;
        h.ViewModel.ShowLogin = () => loginShown = true;

        await h.ViewModel.SignOutCommand.ExecuteAsync(null);

        Assert.Single(h.Intervals());
        Assert.True(loginShown);
        Assert.False(h.Client.HasValidSession);
        Assert.False(h.NewClient().HasValidSession);
    }

    [Fact]
    public async Task AnExpiredOrUnreadableStoredSessionIsCleared()
    {
        await using Harness h = await Harness.StartAsync();
        var storage = new SecureStorageService();
        string file = Path.Combine(h.DataFolder, "TimeTrack", "session.dat");

        storage.SaveSession(h.Client.Session! with { ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) });
        Assert.False(h.NewClient().HasValidSession);
        Assert.False(File.Exists(file));

        File.WriteAllBytes(file, [1, 2, 3, 4]);
        Assert.False(h.NewClient().HasValidSession);
        Assert.False(File.Exists(file));
    }
}
