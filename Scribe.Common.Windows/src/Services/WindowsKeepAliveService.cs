using System.Globalization;
using System.Text;
using Scribe.Common.Events;
using Scribe.Common.Services;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// Keeps the app running with a Task Scheduler task that starts it every five minutes outside the
/// nightly quiet window. The task follows ApplicationState.IsKeepAliveEnabled from the moment the
/// user interface starts. While an update installs, a hold makes keep-alive launches give up, so
/// the installer isn't raced by a relaunch.
/// </summary>
public class WindowsKeepAliveService : IKeepAliveService
{
    internal const string UpdateHoldFilename = "Keep Alive Update Hold";

    /// <summary>
    /// An installer that hasn't finished by then has failed, and keep-alive resumes.
    /// </summary>
    internal static readonly TimeSpan UpdateHoldDuration = TimeSpan.FromMinutes(30);

    private bool? isRegistered;

    public WindowsKeepAliveService()
    {
        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(e =>
        {
            if (e.Property == nameof(IApplicationState.IsKeepAliveEnabled))
            {
                Task.Run(Apply);
            }
        });
        ApplicationManager.UIStarted.ContinueWith(_ => Apply(), TaskScheduler.Default);
    }

    public bool IsRegistered => isRegistered ??= Run($"/Query /TN \"{TaskName}\"") == 0;

    public bool ShouldAbandonLaunch => IsKeepAliveLaunch(ApplicationManager.Arguments) && IsHeld(ReadHold(), DateTime.UtcNow);

    /// <summary>
    /// One task per user, since each user's app runs in their own session.
    /// </summary>
    internal static string TaskName => $"Scribe Keep Alive ({Environment.UserName})";

    private static string HoldPath => Path.Combine(SystemService.Instance.LocalApplicationDataPath, UpdateHoldFilename);

    public void ClearUpdateHold()
    {
        try
        {
            SystemService.Instance.DeleteFile(HoldPath);
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not clear the keep-alive update hold.", exception);
        }
    }

    public void HoldForUpdate()
    {
        try
        {
            SystemService.Instance.SaveFile(HoldPath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not hold keep-alive for the update.", exception);
        }
    }

    public bool IsKeepAliveLaunch(string[] arguments) => arguments?.Contains(IKeepAliveService.LaunchArgument) == true;

    public void Register()
    {
        var (executablePath, arguments) = GetLaunchCommand(AppContext.BaseDirectory, SystemService.Instance.ApplicationExecutablePath);
        var now = DateTime.Now;
        var definition = ScheduledTaskUtilities.BuildKeepAliveDefinition(
            executablePath,
            $"{Environment.UserDomainName}\\{Environment.UserName}",
            ScheduledTaskUtilities.GetNextKeepAliveActiveWindowStart(now),
            now,
            arguments);
        var path = Path.Combine(Path.GetTempPath(), $"scribe-keep-alive-{Guid.NewGuid():N}.xml");

        try
        {
            // The definition declares UTF-16, which schtasks expects the file to be in.
            File.WriteAllText(path, definition, Encoding.Unicode);
            isRegistered = Run($"/Create /TN \"{TaskName}\" /XML \"{path}\" /F") == 0 || IsRegistered;
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not register keep-alive.", exception);
        }
        finally
        {
            File.Delete(path);
        }
    }

    public void Remove()
    {
        if (Run($"/Delete /TN \"{TaskName}\" /F") == 0)
        {
            isRegistered = false;
        }
    }

    /// <summary>
    /// The keep-alive launcher when it is installed beside the app, else the app itself with the
    /// keep-alive argument.
    /// </summary>
    internal static (string ExecutablePath, string? Arguments) GetLaunchCommand(string applicationFolder, string applicationPath)
    {
        var launcher = Path.Combine(applicationFolder, WindowsApplicationFileNames.KeepAliveLauncher);

        return File.Exists(launcher) ? (launcher, null) : (applicationPath, IKeepAliveService.LaunchArgument);
    }

    internal static bool IsHeld(DateTime? heldAt, DateTime now) => heldAt is { } time && now - time < UpdateHoldDuration;

    private static DateTime? ReadHold()
    {
        try
        {
            return DateTime.TryParse(SystemService.Instance.ReadFile(HoldPath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs schtasks, returning its exit code; -1 when it can't be run.
    /// </summary>
    private static int Run(string arguments)
    {
        try
        {
            var (exitCode, output) = ScheduledTaskUtilities.Run(arguments);
            if (exitCode != 0)
            {
                LoggingService.Instance.Debug($"schtasks {arguments} exited with {exitCode}: {output}");
            }

            return exitCode;
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not run schtasks.", exception);

            return -1;
        }
    }

    private void Apply()
    {
        try
        {
            if (ApplicationState.IsKeepAliveEnabled)
            {
                Register();
            }
            else if (IsRegistered)
            {
                Remove();
            }
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not apply the keep-alive setting.", exception);
        }
    }
}
