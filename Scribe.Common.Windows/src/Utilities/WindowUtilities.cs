using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Scribe.Common.Models;

namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// Top-level windows through user32: which one is in front, what it is called, where it is and
/// which process owns it.
/// </summary>
internal static class WindowUtilities
{
    private const uint GA_ROOT = 2;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// Classes of the shell's own surfaces. They run in explorer.exe beside File Explorer's
    /// windows, but are not part of them.
    /// </summary>
    private static readonly HashSet<string> ShellSurfaceClasses = ["Progman", "Shell_SecondaryTrayWnd", "Shell_TrayWnd", "WorkerW"];

    /// <summary>
    /// Returning false from this callback stops the enumeration.
    /// </summary>
    internal delegate bool WindowCallback(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowCallback callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rectangle);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processID);

    [DllImport("user32.dll")]
    internal static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    internal static extern bool IsZoomed(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT point, uint flags);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);

    internal static string GetClassName(nint hwnd)
    {
        var className = new StringBuilder(256);
        _ = GetClassName(hwnd, className, className.Capacity);

        return className.ToString();
    }

    /// <summary>
    /// The bounds of the monitor under the point, or the nearest one.
    /// </summary>
    internal static Rectangle GetMonitorBounds(Point point)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };

        return GetMonitorInfo(MonitorFromPoint(new POINT { X = point.X, Y = point.Y }, MONITOR_DEFAULTTONEAREST), ref info)
            ? new Rectangle(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right - info.rcMonitor.Left, info.rcMonitor.Bottom - info.rcMonitor.Top)
            : Rectangle.Empty;
    }

    internal static uint GetProcessID(nint hwnd)
    {
        _ = GetWindowThreadProcessId(hwnd, out var processID);

        return processID;
    }

    /// <summary>
    /// The process that owns the window, or null when it has exited or can't be opened.
    /// </summary>
    internal static Process? GetProcess(nint hwnd)
    {
        try
        {
            return Process.GetProcessById((int)GetProcessID(hwnd));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The top-level window at the point, or zero.
    /// </summary>
    internal static nint GetTopLevelWindowAt(Point point)
    {
        var window = WindowFromPoint(new POINT { X = point.X, Y = point.Y });

        return window == nint.Zero ? nint.Zero : GetAncestor(window, GA_ROOT);
    }

    internal static Rectangle GetWindowBounds(nint hwnd) =>
        GetWindowRect(hwnd, out var rect) ? new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top) : Rectangle.Empty;

    internal static string GetWindowTitle(nint hwnd)
    {
        var length = GetWindowTextLength(hwnd);
        if (length <= 0)
        {
            return string.Empty;
        }

        var title = new StringBuilder(length + 1);
        _ = GetWindowText(hwnd, title, title.Capacity);

        return title.ToString();
    }

    /// <summary>
    /// The visible, titled top-level windows, front to back.
    /// </summary>
    internal static List<nint> GetVisibleTitledWindows()
    {
        var windows = new List<nint>();
        EnumWindows((hwnd, _) =>
        {
            if (IsWindowVisible(hwnd) && GetWindowTextLength(hwnd) > 0 && !GetWindowBounds(hwnd).IsEmpty)
            {
                windows.Add(hwnd);
            }

            return true;
        }, nint.Zero);

        return windows;
    }

    /// <summary>
    /// Whether the window is one of the shell's own surfaces (taskbar, desktop), which belong to
    /// explorer.exe without being one of File Explorer's windows.
    /// </summary>
    internal static bool IsExcludedFromFileExplorer(nint hwnd) => IsShellSurfaceClass(GetClassName(hwnd));

    internal static bool IsShellSurfaceClass(string className) => ShellSurfaceClasses.Contains(className);

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
