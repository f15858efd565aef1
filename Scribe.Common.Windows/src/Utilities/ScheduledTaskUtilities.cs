/*
 * Builds Task Scheduler XML for a keep-alive task that starts the executable every five minutes,
 * and runs schtasks.exe. A daily calendar trigger repeats for the configured active-window
 * duration, starting at the daily boundary. An optional one-time trigger runs from a given start
 * until the quiet window begins, so the task can run before the next daily start. The quiet window
 * is a time-of-day range taken from Configuration. GetNextKeepAliveActiveWindowStart returns the
 * next occurrence of the quiet window's end, which is when the daily trigger should start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace Scribe.Common.Windows.Utilities;

internal static class ScheduledTaskUtilities
{
    /// <summary>
    /// Used as the repetition interval for both triggers. It is also the threshold below which the
    /// temporary trigger gets no repetition.
    /// </summary>
    private const int KeepAliveIntervalMinutes = 5;

    internal static string BuildKeepAliveDefinition(
        string executablePath,
        string user,
        DateTime dailyTriggerStartBoundary,
        DateTime? temporaryTriggerStartBoundary = null,
        string? arguments = null)
    {
        // Values placed in the XML are escaped so that characters such as & and < do not break the
        // document.
        string escapedExecutablePath = SecurityElement.Escape(executablePath);
        string temporaryTrigger = BuildTemporaryTriggerUntilQuietWindow( temporaryTriggerStartBoundary);
        string escapedUser = SecurityElement.Escape(user);
        // The launcher marks its launches itself; the app started directly needs the argument.
        string argumentsElement = arguments == null ? string.Empty : $"\n      <Arguments>{SecurityElement.Escape(arguments)}</Arguments>";

        // Dates are written in the "s" format, with no offset. IgnoreNew makes a launch skip while
        // a run is still active, and PT0S sets no execution time limit.
        return $$"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Author>Scribe</Author>
                <Description>Relaunches Scribe on an interval so a crash does not leave background capture dead until the next sign-in.</Description>
              </RegistrationInfo>
              <Triggers>
                <CalendarTrigger>
                  <StartBoundary>{{dailyTriggerStartBoundary:s}}</StartBoundary>
                  <Enabled>true</Enabled>
                  <Repetition>
                    <Interval>PT{{KeepAliveIntervalMinutes}}M</Interval>
                    <Duration>{{FormatTaskSchedulerDuration(Configuration.KeepAliveActiveWindowDuration)}}</Duration>
                    <StopAtDurationEnd>false</StopAtDurationEnd>
                  </Repetition>
                  <ScheduleByDay>
                    <DaysInterval>1</DaysInterval>
                  </ScheduleByDay>
                </CalendarTrigger>{{temporaryTrigger}}
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{{escapedUser}}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>LeastPrivilege</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>false</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
                <IdleSettings>
                  <StopOnIdleEnd>false</StopOnIdleEnd>
                  <RestartOnIdle>false</RestartOnIdle>
                </IdleSettings>
                <AllowStartOnDemand>true</AllowStartOnDemand>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
                <RunOnlyIfIdle>false</RunOnlyIfIdle>
                <WakeToRun>false</WakeToRun>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>7</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{{escapedExecutablePath}}</Command>{{argumentsElement}}
                </Exec>
              </Actions>
            </Task>
            """;
    }

    internal static DateTime GetNextKeepAliveActiveWindowStart(DateTime atOrAfter) =>
        GetNextDailyOccurrence(Configuration.KeepAliveQuietWindowEnd, atOrAfter);

    /// <summary>
    /// Starts schtasks.exe from the system folder with the given arguments. It returns the exit
    /// code together with standard error when that has content, otherwise standard output, trimmed.
    /// </summary>
    internal static (int ExitCode, string Output) Run(string arguments)
    {
        using Process? process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "schtasks.exe"),
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        string standardOutput = process!.StandardOutput.ReadToEnd();
        string standardError = process.StandardError.ReadToEnd();
        process.WaitForExit();

        // Standard error is preferred whenever it contains anything other than whitespace.
        string output = string.IsNullOrWhiteSpace(standardError)
            ? standardOutput
            : standardError;
        return (process.ExitCode, output?.Trim() ?? string.Empty);
    }

    private static string BuildTemporaryTriggerUntilQuietWindow(DateTime? startBoundary)
    {
        if (!startBoundary.HasValue)
        {
            return string.Empty;
        }

        TimeSpan? durationUntilQuietWindow = GetDurationUntilQuietWindow(startBoundary.Value);
        // When the start falls inside the quiet window, no temporary trigger is added at all.
        if (!durationUntilQuietWindow.HasValue)
        {
            return string.Empty;
        }

        // Repetition is added only when the span is longer than one interval. For five minutes or
        // less, the single start is enough.
        string repetition = durationUntilQuietWindow.Value > TimeSpan.FromMinutes(KeepAliveIntervalMinutes)
            ? $"""

                      <Repetition>
                        <Interval>PT{KeepAliveIntervalMinutes}M</Interval>
                        <Duration>{FormatTaskSchedulerDuration(durationUntilQuietWindow.Value)}</Duration>
                        <StopAtDurationEnd>false</StopAtDurationEnd>
                      </Repetition>
                """
            : string.Empty;

        return $$"""

                <TimeTrigger>
                  <StartBoundary>{{startBoundary.Value:s}}</StartBoundary>
                  <Enabled>true</Enabled>{{repetition}}
                </TimeTrigger>
            """;
    }

    /// <summary>
    /// TotalHours keeps spans longer than a day intact, so 1 day 2 hours 30 minutes gives
    /// "PT26H30M". Seconds are dropped.
    /// </summary>
    private static string FormatTaskSchedulerDuration(TimeSpan duration) =>
        $"PT{(int)duration.TotalHours}H{duration.Minutes}M";

    private static TimeSpan? GetDurationUntilQuietWindow(DateTime startBoundary)
    {
        // Example: if the quiet window started at 23:00 and the boundary were 20:15, the result
        // would be 2 hours 45 minutes.
        return IsWithinQuietWindow(startBoundary)
            ? null
            : GetNextDailyOccurrence(Configuration.KeepAliveQuietWindowStart, startBoundary) - startBoundary;
    }

    private static DateTime GetNextDailyOccurrence(TimeSpan timeOfDay, DateTime atOrAfter)
    {
        // Example: for 06:00 and an atOrAfter of 07:30, today's 06:00 has already passed, so the
        // result is 06:00 the next day. An atOrAfter of exactly 06:00 is returned unchanged.
        DateTime candidate = atOrAfter.Date.Add(timeOfDay);
        return candidate >= atOrAfter ? candidate : candidate.AddDays(1);
    }

    /// <summary>
    /// The start is inclusive and the end exclusive. If the start is later than the end, no time of
    /// day counts as quiet.
    /// </summary>
    private static bool IsWithinQuietWindow(DateTime time) =>
        time.TimeOfDay is { } timeOfDay &&
        timeOfDay >= Configuration.KeepAliveQuietWindowStart &&
        timeOfDay < Configuration.KeepAliveQuietWindowEnd;
}
