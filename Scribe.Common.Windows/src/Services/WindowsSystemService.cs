using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Win32;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// The Windows shell: the machine id, the application windows to capture, the taskbar, the
/// clipboard and tray notifications. Once the user interface runs it also answers the session's
/// end: a sign-out or shutdown closes the app, and an installer may close it only for our own
/// update or while no guide is being recorded.
/// </summary>
public class WindowsSystemService : IPlatformSystemService
{
    private const uint ABM_GETTASKBARPOS = 5;
    private const uint NIF_ICON = 0x2;
    private const uint NIF_INFO = 0x10;
    private const uint NIF_TIP = 0x4;
    private const uint NIIF_INFO = 0x1;
    private const uint NIM_ADD = 0;
    private const uint NIM_DELETE = 2;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int GWL_EXSTYLE = -20;
    private static readonly nint HWND_MESSAGE = new(-3);

    /// <summary>
    /// How long a notification's icon stays in the tray; removing it also removes its balloon.
    /// </summary>
    private static readonly TimeSpan NotificationDuration = TimeSpan.FromSeconds(10);

    private Guid? machineId;
    private bool isMachineIdRead;

    public WindowsSystemService()
    {
        if (OperatingSystem.IsWindows())
        {
            ApplicationManager.UIStarted.ContinueWith(_ => Dispatcher.UIThread.Post(OnUIStarted), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Windows' own id of this installation (MachineGuid), read once.
    /// </summary>
    public Guid? MachineId
    {
        get
        {
            if (!isMachineIdRead)
            {
                isMachineIdRead = true;

                try
                {
                    using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    machineId = Guid.TryParse(key?.GetValue("MachineGuid") as string, out var id) ? id : null;
                }
                catch (Exception exception)
                {
                    LoggingService.Instance.Warning("Could not read the machine id.", exception);
                }
            }

            return machineId;
        }
    }

    /// <summary>
    /// Whether an installer may close the app now: for our own update, or when no guide is being
    /// recorded.
    /// </summary>
    internal static bool CanQuitForUpdate(bool isOurOwnUpdateInstalling, bool? isCaptureIdle) => isOurOwnUpdateInstalling || isCaptureIdle != false;

    public List<IApplicationAbstraction> GetApplications()
    {
        try
        {
            return WindowUtilities.GetVisibleTitledWindows()
                .Where(window => IsApplicationWindow(WindowUtilities.GetProcessID(window), WindowUtilities.GetClassName(window), GetWindowLong(window, GWL_EXSTYLE)))
                .Select(window => (IApplicationAbstraction)new WindowsApplication(window, WindowUtilities.GetWindowTitle(window)))
                .ToList();
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not list the application windows.", exception);

            return [];
        }
    }

    public TaskbarPosition GetTaskbarPosition()
    {
        try
        {
            var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };

            return SHAppBarMessage(ABM_GETTASKBARPOS, ref data) == 0 ? TaskbarPosition.Unknown : ToTaskbarPosition(data.uEdge);
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not read the taskbar position.", exception);

            return TaskbarPosition.Unknown;
        }
    }

    public void SetClipboardText(string text)
    {
        // Another program may hold the clipboard open for a moment.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                ClipboardUtilities.SetClipboardText(text);

                return;
            }
            catch (Exception exception) when (attempt < 3 && exception is InvalidOperationException)
            {
                Thread.Sleep(50);
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Warning("Could not set the clipboard text.", exception);

                return;
            }
        }
    }

    /// <summary>
    /// Shows a balloon (a toast on Windows 10 and later) from an icon of the app's own, added to
    /// the tray for the notification's duration.
    /// </summary>
    public void ShowTrayNotification(string title, string text)
    {
        if (!OperatingSystem.IsWindows())
        {
            LoggingService.Instance.Information($"Tray notification (not shown on this system): {title}: {text}");

            return;
        }

        Dispatcher.UIThread.Post(async () =>
        {
            nint window = nint.Zero;
            System.Drawing.Icon? icon = null;
            var data = new NOTIFYICONDATA();

            try
            {
                window = CreateWindowEx(0, "STATIC", string.Empty, 0, 0, 0, 0, 0, HWND_MESSAGE, nint.Zero, nint.Zero, nint.Zero);
                icon = System.Drawing.Icon.ExtractAssociatedIcon(SystemService.Instance.ApplicationExecutablePath);
                data = new NOTIFYICONDATA
                {
                    cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                    hWnd = window,
                    uID = 1,
                    uFlags = NIF_ICON | NIF_TIP | NIF_INFO,
                    hIcon = icon?.Handle ?? nint.Zero,
                    szTip = title,
                    szInfo = text,
                    szInfoTitle = title,
                    dwInfoFlags = NIIF_INFO
                };

                if (!Shell_NotifyIcon(NIM_ADD, ref data))
                {
                    throw new InvalidOperationException("The tray icon could not be added.");
                }

                await Task.Delay(NotificationDuration);
                Shell_NotifyIcon(NIM_DELETE, ref data);
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Warning("Could not show the tray notification.", exception);
            }
            finally
            {
                icon?.Dispose();
                if (window != nint.Zero)
                {
                    DestroyWindow(window);
                }
            }
        });
    }

    /// <summary>
    /// Windows that a person would pick as an application: not this app's own, not the shell's
    /// surfaces and not tool windows.
    /// </summary>
    internal static bool IsApplicationWindow(uint processID, string className, int extendedStyle) =>
        processID != Environment.ProcessId && !WindowUtilities.IsShellSurfaceClass(className) && (extendedStyle & WS_EX_TOOLWINDOW) == 0;

    internal static TaskbarPosition ToTaskbarPosition(uint edge) => edge switch
    {
        0 => TaskbarPosition.Left,
        1 => TaskbarPosition.Top,
        2 => TaskbarPosition.Right,
        3 => TaskbarPosition.Bottom,
        _ => TaskbarPosition.Unknown
    };

    private static void OnUIStarted()
    {
        LoggingService.Instance.Information($"Windows build {OperatingSystemUtilities.GetBuildNumber()}.");
        SessionEndUtilities.InterceptSessionEnd(
            () => CanQuitForUpdate(ApplicationManager.ApplicationUpdateService?.IsOurOwnUpdateInstalling == true, ApplicationManager.ManualScribeCaptureService?.IsIdle),
            Quit);
    }

    private static void Quit(bool isForUpdate)
    {
        if (isForUpdate)
        {
            ApplicationManager.KeepAliveService?.HoldForUpdate();
        }

        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("shell32.dll")]
    private static extern nint SHAppBarMessage(uint message, ref APPBARDATA data);

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [StructLayout(LayoutKind.Sequential)]
    private struct APPBARDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public int left;
        public int top;
        public int right;
        public int bottom;
        public nint lParam;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }
}
