using Scribe.Common.Windows.Services;
using Scribe.Common.Windows.Utilities;
using static Scribe.Common.Windows.Utilities.SessionEndUtilities;

namespace Scribe.Common.Windows.Tests;

public class SystemTests
{
    private const uint QueryEndSession = 0x11;
    private const uint EndSession = 0x16;
    private const uint NonClientDestroy = 0x82;
    private static readonly nint CloseApplication = 1;

    [Fact]
    public void SignOutEndsTheAppButAnInstallerMustBeAllowedToClose()
    {
        // Without the close-application flag the app agrees to end. With it, the answer depends on
        // whether an update may close the app.
        Assert.Equal(SessionEndAction.AgreeToEnd, GetSessionEndAction(QueryEndSession, 0, 0));
        Assert.Equal(SessionEndAction.AskIfUpdateMayClose, GetSessionEndAction(QueryEndSession, 0, CloseApplication));
        // wParam 1 means the session is ending. wParam 0 on end-session keeps the app open.
        Assert.Equal(SessionEndAction.Quit, GetSessionEndAction(EndSession, 1, 0));
        Assert.Equal(SessionEndAction.QuitIfUpdateMayClose, GetSessionEndAction(EndSession, 1, CloseApplication));
        Assert.Equal(SessionEndAction.StayOpen, GetSessionEndAction(EndSession, 0, CloseApplication));
        // The window-procedure hook is removed on non-client destroy.
        Assert.Equal(SessionEndAction.Unsubclass, GetSessionEndAction(NonClientDestroy, 0, 0));
        // Any other message passes through untouched.
        Assert.Equal(SessionEndAction.PassThrough, GetSessionEndAction(0x10, 0, 0));

        // An installer may close the app for our own update, or when no guide is being recorded.
        Assert.True(WindowsSystemService.CanQuitForUpdate(true, false));
        Assert.True(WindowsSystemService.CanQuitForUpdate(false, true));
        // A null recording state allows quitting; only (false, false) refuses.
        Assert.True(WindowsSystemService.CanQuitForUpdate(false, null));
        Assert.False(WindowsSystemService.CanQuitForUpdate(false, false));
    }

    [Fact]
    public void ApplicationListLeavesOutTheShellToolWindowsAndThisApp()
    {
        Assert.True(WindowsSystemService.IsApplicationWindow(4, "Chrome_WidgetWin_1", 0x100));
        Assert.False(WindowsSystemService.IsApplicationWindow(4, "Shell_TrayWnd", 0));
        // 0x80, the tool-window style, excludes a window.
        Assert.False(WindowsSystemService.IsApplicationWindow(4, "Chrome_WidgetWin_1", 0x80));
        // This app's own process is never listed.
        Assert.False(WindowsSystemService.IsApplicationWindow((uint)Environment.ProcessId, "Chrome_WidgetWin_1", 0));
        Assert.Equal(Scribe.Common.Models.TaskbarPosition.Left, WindowsSystemService.ToTaskbarPosition(0));
        // Edge 0 maps to left and 3 to bottom.
        Assert.Equal(Scribe.Common.Models.TaskbarPosition.Bottom, WindowsSystemService.ToTaskbarPosition(3));
        Assert.True(WindowUtilities.IsShellSurfaceClass("WorkerW"));
    }
}
