using Microsoft.AspNetCore.Builder;
using TimeTrack.Core.Dtos;
using TimeTrack.Core.Interfaces;
using Xunit;

namespace TimeTrack.Tests;

public class TrackingTests
{
    [Fact]
    public async Task TasksLoadKeepTheSelectionAndAFailedLoadKeepsTheList()
    {
        await using Harness h = await Harness.StartAsync();

        await h.ViewModel.LoadTasksAsync();
        h.ViewModel.SelectedTask = h.ViewModel.Tasks.Single(t => t.Name == "Build");
        await h.ViewModel.LoadTasksAsync();

        Assert.Equal(["Website", "Internal"], h.ViewModel.Projects.Select(p => p.Name));
        Assert.Equal(["Design", "Build", "Meetings"], h.ViewModel.Tasks.Select(t => t.Name));
        Assert.Equal(h.Task("Build"), h.ViewModel.SelectedTask);

        await h.StopServerAsync();
        await h.ViewModel.LoadTasksAsync();

        Assert.Equal(3, h.ViewModel.Tasks.Count);
        Assert.Equal("Could not load the task list.", h.ViewModel.StatusMessage);
    }

    [Fact]
    public async Task NewTaskRefusesAnEmptyNameStaysOpenWhenRefusedThenJoinsItsProject()
    {
        await using Harness h = await Harness.StartAsync();
        await h.ViewModel.LoadTasksAsync();
        bool completed = false;
        h.ViewModel.ShowNewTaskDialog = dialog =>
        {
            dialog.Completed += (_, _) => completed = true;
            dialog.TaskName = " ";
            dialog.CreateCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Assert.Equal("Please choose a project and enter a task name.", dialog.ErrorMessage);
            Assert.Equal(3, h.State.ProjectList.Sum(p => p.Tasks.Count));

            dialog.TaskName = "Review";
            dialog.SelectedProject = new ProjectDto(Guid.NewGuid(), "Gone", []);
            dialog.CreateCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            Assert.Equal("The task could not be created. Please try again.", dialog.ErrorMessage);
            Assert.False(completed);

            dialog.SelectedProject = dialog.Projects.Single(p => p.Name == "Internal");
            dialog.CreateCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        };

        h.ViewModel.NewTaskCommand.Execute(null);

        Assert.True(completed);
        Assert.Equal(h.Task("Review"), h.ViewModel.SelectedTask);
        Assert.Contains(h.Task("Review"), h.ViewModel.Projects.Single(p => p.Name == "Internal").Tasks);
        Assert.Contains(h.Task("Review"), h.ViewModel.Tasks);
    }

    [Fact]
    public async Task StartThenStopSendsTheIntervalWithCountsPeriodsAndScreenshot()
    {
        await using Harness h = await Harness.StartAsync();
        ActiveWindowInfo first = h.Monitor.Window;
        h.Monitor.KeyboardCount = 99;
        await h.StartTrackingAsync("Design");
        Assert.Equal(Environment.MachineName, h.State.TrackingSessions.Values.Single());
        h.Time.Advance(TimeSpan.FromSeconds(90));
        h.Monitor.SwitchTo(new ActiveWindowInfo("firefox", "Docs", "/usr/bin/firefox"));
        h.Time.Advance(TimeSpan.FromSeconds(30));
        h.Monitor.KeyboardCount = 40;
        h.Monitor.MouseCount = 12;

        // The tray's exit stops tracking, then App waits on the same stop before it ends.
        _ = h.ViewModel.StopTracking();
        await h.ViewModel.StopTracking();

        TimeIntervalSyncDto interval = Assert.Single(h.Intervals());
        Assert.Equal(h.Task("Design").Id, interval.TaskId);
        Assert.Equal(TimeSpan.FromMinutes(2), interval.EndedAtUtc - interval.StartedAtUtc);
        Assert.Equal((40, 12), (interval.KeyboardCount, interval.MouseCount));
        Assert.Equal(
            [(first.ProcessName, first.WindowTitle, "", 90), ("firefox", "Docs", "", 30)],
            interval.ActivityPeriods.Select(p => (p.ProcessName, p.WindowTitle, p.Category, p.DurationSeconds)));
        Assert.Contains(h.Task("Design").Id, h.State.StartedTasks.Keys);
        Assert.Equal(h.Screen.Bytes, Assert.Single(h.State.Uploads).Value);
        Assert.Empty(h.State.TrackingSessions);
    }

    [Fact]
    public async Task IntervalsCloseEveryTenMinutes()
    {
        await using Harness h = await Harness.StartAsync();
        await h.StartTrackingAsync("Design");

        h.Time.Advance(TimeSpan.FromMinutes(10));
        for (int i = 0; i < 100 && h.State.Intervals.IsEmpty; i++)
        {
            await Task.Delay(50);
        }

        h.Time.Advance(TimeSpan.FromMinutes(3));
        await h.ViewModel.StopTracking();

        Assert.Equal(
            [TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(3)],
            h.Intervals().Select(i => i.EndedAtUtc - i.StartedAtUtc));
    }

    [Fact]
    public async Task TheDisclosureIsAskedOnceAndADeclineDoesNotStart()
    {
        await using Harness h = await Harness.StartAsync();
        int asked = 0;
        bool accept = false;
        h.ViewModel.ConfirmRecordingDisclosure = () => { asked++; return accept; };
        h.ViewModel.SelectedTask = h.Task("Design");

        await h.ViewModel.ToggleTrackingCommand.ExecuteAsync(null);
        Assert.False(h.ViewModel.IsTracking);
        Assert.Empty(h.State.TrackingSessions);

        accept = true;
        await h.ViewModel.ToggleTrackingCommand.ExecuteAsync(null);
        await h.ViewModel.ToggleTrackingCommand.ExecuteAsync(null);
        await h.ViewModel.ToggleTrackingCommand.ExecuteAsync(null);

        Assert.True(h.ViewModel.IsTracking);
        Assert.Equal(2, asked);
        Assert.True(new Desktop.Services.UserPreferencesService().Current.AcknowledgedRecordingDisclosure);
    }

    [Fact]
    public async Task NoTaskOrAClaimHeldElsewhereBlocksTheStart()
    {
        await using Harness h = await Harness.StartAsync();

        await h.ViewModel.ToggleTrackingCommand.ExecuteAsync(null);
        Assert.Equal("Please select a task first.", h.ViewModel.StatusMessage);
        Assert.Empty(h.State.TrackingSessions);

        h.State.TrackingSessions[h.Client.Session!.UserId] = "LAPTOP-7";
        h.ViewModel.SelectedTask = h.Task("Design");
        await h.ViewModel.ToggleTrackingCommand.ExecuteAsync(null);

        Assert.False(h.ViewModel.IsTracking);
        Assert.Equal("Tracking is already running on LAPTOP-7.", h.ViewModel.StatusMessage);
        Assert.Empty(h.State.StartedTasks);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(429)]
    public async Task AnIntervalWaitsWhileTheServerIsAwayOrBusyAndGoesFirstWhenItIsBack(int? busyStatus)
    {
        await using Harness h = await Harness.StartAsync();
        await h.StartTrackingAsync("Design");
        h.Time.Advance(TimeSpan.FromMinutes(1));
        await h.StopServerAsync();
        // With a status, a server on the same port answers every call with it.
        WebApplication? busy = null;
        if (busyStatus is int status)
        {
            busy = WebApplication.Create(["--urls", h.Settings.ApiBaseUrl.TrimEnd('/')]);
            busy.Run(context => { context.Response.StatusCode = status; return Task.CompletedTask; });
            await busy.StartAsync();
        }

        await h.ViewModel.StopTracking();
        if (busy is not null)
        {
            await busy.DisposeAsync();
        }

        await h.RestartServerAsync();
        Assert.Empty(h.State.Intervals);
        await h.StartTrackingAsync("Build");
        h.Time.Advance(TimeSpan.FromMinutes(1));
        await h.ViewModel.StopTracking();

        Assert.Equal([h.Task("Design").Id, h.Task("Build").Id], h.Intervals().Select(i => i.TaskId));
        Assert.Equal(2, h.State.Uploads.Count);
    }

    [Fact]
    public async Task ARejectedIntervalIsDroppedAndDoesNotHoldUpTheQueue()
    {
        await using Harness h = await Harness.StartAsync();
        h.ViewModel.SelectedTask = new TaskDto(Guid.NewGuid(), Guid.NewGuid(), "Deleted meanwhile");
        await h.ViewModel.ToggleTrackingCommand.ExecuteAsync(null);
        h.Time.Advance(TimeSpan.FromMinutes(1));
        await h.ViewModel.StopTracking();

        await h.StartTrackingAsync("Design");
        h.Time.Advance(TimeSpan.FromMinutes(1));
        await h.ViewModel.StopTracking();

        Assert.Equal(h.Task("Design").Id, Assert.Single(h.Intervals()).TaskId);
    }
}
