using Microsoft.Win32;
using Scribe.Common.Services;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// Launch at login. The user's choice is a flag kept in the app's folder, on by default; a login
/// launch (the current user's Run value, or one an installer registered) carries the login
/// argument, and such a launch is refused while the flag is off.
/// </summary>
public class WindowsStartupService : IStartupService
{
    internal const string FlagFilename = "Launch At Login";
    internal const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "Scribe";

    private static string FlagPath => Path.Combine(SystemService.Instance.LocalApplicationDataPath, FlagFilename);

    public bool IsEnabled
    {
        get => SystemService.Instance.ReadFile(FlagPath)?.Trim() != bool.FalseString;
        set
        {
            try
            {
                SystemService.Instance.SaveFile(FlagPath, value.ToString());
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
                if (value)
                {
                    key.SetValue(ValueName, GetCommand(SystemService.Instance.ApplicationExecutablePath));
                }
                else
                {
                    key.DeleteValue(ValueName, false);
                }
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Warning("Could not change the launch at login setting.", exception);
            }
        }
    }

    /// <summary>
    /// Windows keeps one Run value per name, so there is never a duplicate to remove.
    /// </summary>
    public void RemoveDuplicateLoginItem()
    {
    }

    /// <summary>
    /// Refuses a login launch while launch at login is off, and a keep-alive launch while an
    /// update installs.
    /// </summary>
    public bool ShouldRefuseLaunch(string[] arguments) =>
        ApplicationManager.KeepAliveService?.ShouldAbandonLaunch == true ||
        (arguments?.Contains(IStartupService.LoginLaunchArgument) == true && !IsEnabled);

    internal static string GetCommand(string executablePath) => $"\"{executablePath}\" {IStartupService.LoginLaunchArgument}";
}
