using TimeTrack.Desktop.Services;
using Xunit;

namespace TimeTrack.Tests;

public class SettingsTests
{
    [Fact]
    public async Task PreferencesSurviveARestartAndAnUnreadableFileGivesTheDefaults()
    {
        await using Harness h = await Harness.StartAsync(signedIn: false);

        h.Preferences.Update(h.Preferences.Current with { Theme = AppTheme.Light, MinimizeToTray = false });
        Assert.Equal(new UserPreferences(AppTheme.Light, MinimizeToTray: false), new UserPreferencesService().Current);

        File.WriteAllText(Path.Combine(h.DataFolder, "TimeTrack", "preferences.json"), "{ not json");
        Assert.Equal(new UserPreferences(), new UserPreferencesService().Current);
    }

    [Theory]
    [InlineData("1.1.0", "http://localhost/TimeTrack-1.1.0.msi", true)]
    [InlineData("1.0.0.0", "http://localhost/TimeTrack-1.0.0.msi", false)]
    [InlineData(null, "http://localhost/TimeTrack.msi", false)]
    [InlineData("1.1.0", null, false)]
    [InlineData("next", "http://localhost/TimeTrack.msi", false)]
    public async Task TheUpdateCheckOffersOnlyANewerCompleteVersion(string? version, string? url, bool offered)
    {
        await using Harness h = await Harness.StartAsync();
        h.State.LatestVersion = version;
        h.State.DownloadUrl = url;

        LatestVersionInfo? update = await h.ViewModel.CheckForUpdateAsync();

        Assert.Equal(offered ? new LatestVersionInfo(version, url) : null, update);
    }
}
