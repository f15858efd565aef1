using System.Xml.Linq;
using Scribe.Common.Services;
using Scribe.Common.Windows.Services;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Tests;

public class LaunchTests : TestBase
{
    /// <summary>
    /// Task Scheduler XML is namespaced, so every element lookup needs this namespace.
    /// </summary>
    private static readonly XNamespace Task = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    [Fact]
    public void KeepAliveTaskRelaunchesEveryFiveMinutesOutsideTheQuietWindow()
    {
        // The space and & in the path check that the command survives into the XML unchanged,
        // since XDocument.Parse fails on a bare &.
        var (command, arguments) = WindowsKeepAliveService.GetLaunchCommand(DataPath, @"C:\Apps\Scribe & Co\Scribe.exe");
        var now = new DateTime(2026, 5, 4, 14, 30, 0);

        var definition = XDocument.Parse(ScheduledTaskUtilities.BuildKeepAliveDefinition(
            command, @"DOMAIN\user", ScheduledTaskUtilities.GetNextKeepAliveActiveWindowStart(now), now, arguments));

        var exec = definition.Descendants(Task + "Exec").Single();
        Assert.Equal(@"C:\Apps\Scribe & Co\Scribe.exe", exec.Element(Task + "Command")!.Value);
        Assert.Equal(IKeepAliveService.LaunchArgument, exec.Element(Task + "Arguments")!.Value);
        var daily = definition.Descendants(Task + "CalendarTrigger").Single();
        // The daily trigger starts at the next 05:00 and stays active 20 hours, until 01:00,
        // repeating every 5 minutes. That leaves 01:00–05:00 quiet.
        Assert.Equal("2026-05-05T05:00:00", daily.Element(Task + "StartBoundary")!.Value);
        Assert.Equal("PT20H0M", daily.Descendants(Task + "Duration").Single().Value);
        Assert.Equal("PT5M", daily.Descendants(Task + "Interval").Single().Value);
        // From now until the quiet window starts at 01:00.
        var today = definition.Descendants(Task + "TimeTrigger").Single();
        Assert.Equal("2026-05-04T14:30:00", today.Element(Task + "StartBoundary")!.Value);
        // 14:30 to 01:00 is 10 h 30 m.
        Assert.Equal("PT10H30M", today.Descendants(Task + "Duration").Single().Value);
    }

    [Fact]
    public void KeepAliveLaunchesGoThroughTheLauncherWhenItIsInstalled()
    {
        Directory.CreateDirectory(DataPath);
        // The launcher file's presence alone switches the command; its contents are not read here.
        File.WriteAllText(Path.Combine(DataPath, WindowsApplicationFileNames.KeepAliveLauncher), string.Empty);

        var (command, arguments) = WindowsKeepAliveService.GetLaunchCommand(DataPath, "Scribe.exe");
        // 02:00 falls inside the 01:00–05:00 quiet window.
        var quiet = ScheduledTaskUtilities.BuildKeepAliveDefinition(command, "user", new DateTime(2026, 5, 5, 5, 0, 0), new DateTime(2026, 5, 4, 2, 0, 0));

        Assert.Equal(Path.Combine(DataPath, WindowsApplicationFileNames.KeepAliveLauncher), command);
        // The launcher takes no arguments, so no Arguments element is written.
        Assert.Null(arguments);
        Assert.DoesNotContain("<Arguments>", quiet);
        // Started inside the quiet window, only the daily trigger is left to resume.
        Assert.DoesNotContain("<TimeTrigger>", quiet);
    }

    [Fact]
    public void KeepAliveLaunchesAreRefusedWhileAnUpdateHolds()
    {
        var keepAlive = new WindowsKeepAliveService();
        var startup = new WindowsStartupService();
        ApplicationManager.KeepAliveService = keepAlive;
        string[] launch = [IKeepAliveService.LaunchArgument];
        SetArguments(launch);

        Assert.False(startup.ShouldRefuseLaunch(launch));
        keepAlive.HoldForUpdate();
        Assert.True(keepAlive.ShouldAbandonLaunch);
        Assert.True(startup.ShouldRefuseLaunch(launch));
        // The hold refuses only keep-alive launches; a launch without that argument goes ahead.
        SetArguments();
        Assert.False(startup.ShouldRefuseLaunch([]));
        SetArguments(launch);
        keepAlive.ClearUpdateHold();
        Assert.False(startup.ShouldRefuseLaunch(launch));

        // An installer that never finished lets keep-alive resume after the hold's duration.
        var heldAt = new DateTime(2026, 5, 4, 12, 0, 0, DateTimeKind.Utc);
        // The hold ends exactly at UpdateHoldDuration: one second before, it still holds.
        Assert.True(WindowsKeepAliveService.IsHeld(heldAt, heldAt + WindowsKeepAliveService.UpdateHoldDuration - TimeSpan.FromSeconds(1)));
        Assert.False(WindowsKeepAliveService.IsHeld(heldAt, heldAt + WindowsKeepAliveService.UpdateHoldDuration));
    }

    [Fact]
    public void LoginLaunchesAreRefusedWhileLaunchAtLoginIsOff()
    {
        var startup = new WindowsStartupService();
        string[] login = [IStartupService.LoginLaunchArgument];

        Assert.True(startup.IsEnabled);
        Assert.False(startup.ShouldRefuseLaunch(login));

        startup.IsEnabled = false;

        // A fresh instance reads false, so the setting outlives the instance.
        Assert.False(new WindowsStartupService().IsEnabled);
        Assert.True(startup.ShouldRefuseLaunch(login));
        Assert.False(startup.ShouldRefuseLaunch([]));
        // The path is quoted so spaces survive, and the login argument follows it.
        Assert.Equal("\"C:\\Scribe\\Scribe.exe\" --launched-at-login", WindowsStartupService.GetCommand(@"C:\Scribe\Scribe.exe"));
    }
}
