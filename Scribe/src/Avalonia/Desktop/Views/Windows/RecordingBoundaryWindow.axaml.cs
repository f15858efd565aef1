using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Windows;

/// <summary>
/// The border drawn around what is being recorded. Clicks pass through it to the windows below
/// (on Windows a transparent layered window; elsewhere the system decides).
/// </summary>
public partial class RecordingBoundaryWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_LAYERED = 0x80000;
    private const long WS_EX_TRANSPARENT = 0x20;
    private const long WS_EX_TOOLWINDOW = 0x80;
    private const long WS_EX_NOACTIVATE = 0x8000000;

    public RecordingBoundaryWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        if (OperatingSystem.IsWindows() && TryGetPlatformHandle()?.Handle is { } handle)
        {
            SetWindowLongPtr(handle, GWL_EXSTYLE, (nint)(GetWindowLongPtr(handle, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern long GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
}
