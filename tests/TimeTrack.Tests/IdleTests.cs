using TimeTrack.Core.Dtos;
using TimeTrack.Desktop.ViewModels;
using Xunit;

namespace TimeTrack.Tests;

public class IdleTests
{
    private static readonly DateTime T0 = DateTime.UnixEpoch;

    /// <summary>
    /// Tracks "Design" for 4 minutes, the last 3 of them idle; the user comes back 2 minutes into
    /// the dialog, answers, and tracking stops a minute later. Returns the intervals sent, as
    /// (task, start minute, end minute).
    /// </summary>
    private static async Task<List<(string Task, double From, double To)>> TrackWithIdleAsync(Action<IdleDialogViewModel> answer)
    {
        await using Harness h = await Harness.StartAsync();
        h.ViewModel.ShowNewTaskDialog = dialog =>
        {
            dialog.TaskName = "Coffee";
            dialog.CreateCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        };
        IdleDialogViewModel? shown = null;
        h.ViewModel.ShowIdleDialog = dialog =>
        {
            shown = dialog;
            h.Time.Advance(TimeSpan.FromMinutes(2));
            answer(dialog);
        };
        await h.ViewModel.LoadTasksAsync();
        await h.StartTrackingAsync("Design");
        DateTime start = h.Time.GetUtcNow().UtcDateTime;
        h.Time.Advance(TimeSpan.FromMinutes(4));

        h.Monitor.RaiseIdle(TimeSpan.FromMinutes(3));
        h.Time.Advance(TimeSpan.FromMinutes(1));
        await h.ViewModel.StopTracking();

        Assert.Equal("00:03:00", shown!.IdleDurationText);
        Assert.Equal("Design", shown.ActiveTaskName);
        Assert.True(shown.CanKeepIdleTime);
        Dictionary<Guid, string> names = h.State.ProjectList.SelectMany(p => p.Tasks).ToDictionary(t => t.Id, t => t.Name);
        return h.Intervals().Select(i =>
            (names[i.TaskId], (i.StartedAtUtc - start).TotalMinutes, (i.EndedAtUtc - start).TotalMinutes)).ToList();
    }

    [Fact]
    public async Task KeepLeavesTheIdleSpanInTheTrackedTime()
    {
        var sent = await TrackWithIdleAsync(dialog => dialog.KeepIdleTimeCommand.Execute(null));

        Assert.Equal([("Design", 0.0, 7.0)], sent);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DiscardOrAnUnansweredDialogTakesTheIdleSpanOut(bool answered)
    {
        var sent = await TrackWithIdleAsync(dialog =>
        {
            if (answered) dialog.DiscardIdleTimeCommand.Execute(null);
        });

        Assert.Equal([("Design", 0.0, 1.0), ("Design", 6.0, 7.0)], sent);
    }

    [Fact]
    public async Task SplitSendsTheIdleSpanAsItsOwnIntervalForTheNewTask()
    {
        var sent = await TrackWithIdleAsync(dialog => dialog.SplitIdleTimeCommand.Execute(null));

        Assert.Equal([("Design", 0.0, 1.0), ("Coffee", 1.0, 6.0), ("Design", 6.0, 7.0)], sent);
    }
}
