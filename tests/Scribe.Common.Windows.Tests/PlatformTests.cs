using Scribe.Common.Models;
using Scribe.Common.Windows.Services;

namespace Scribe.Common.Windows.Tests;

/// <summary>
/// Off Windows the services are created as the desktop start creates them, and each Windows call
/// fails softly: nothing is thrown and nothing is pretended.
/// </summary>
public class PlatformTests : TestBase
{
    [Fact]
    public void WindowsCallsFailSoftlyOffWindows()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var system = new WindowsSystemService();
        var audio = new WindowsAudioCaptureService();
        var keepAlive = new WindowsKeepAliveService();
        var screen = new WindowsScreenCaptureService();
        var control = new WindowsControlCaptureService();
        var point = new Point(10, 10);

        Assert.False(new WindowsDevToolsService().ApplyNetworkBlock(true));
        Assert.Empty(system.GetApplications());
        Assert.Equal(TaskbarPosition.Unknown, system.GetTaskbarPosition());
        Assert.Null(system.MachineId);
        system.SetClipboardText("text");
        audio.Start(Guid.NewGuid());
        Assert.False(audio.IsCapturing);
        keepAlive.Register();
        Assert.False(keepAlive.IsRegistered);
        var (screenshot, bounds) = screen.GetImmediateScreenshot(point, new ScreenCaptureSource(new Screen { Bounds = new Rectangle(0, 0, 64, 48) }), 0, false);
        Assert.Empty(screenshot);
        Assert.Equal(new Rectangle(0, 0, 64, 48), bounds);
        Assert.Null(control.CaptureControlContext(new ScreenCaptureSource(null), point, true).ApplicationBundle);
    }
}
