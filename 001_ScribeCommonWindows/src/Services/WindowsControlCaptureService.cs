using System.Diagnostics;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Scribe.Common.Windows.Extensions;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// What was clicked or focused: the application, its window and, for Office, the document.
/// </summary>
public class WindowsControlCaptureService : IControlCaptureService
{
    private static readonly HashSet<string> BrowserBundles = [WindowsBrowserBundles.Chrome, WindowsBrowserBundles.Edge, WindowsBrowserBundles.Firefox];

    private ControlContext? focusedControlContext;

    public ControlContext FocusedControlContext => focusedControlContext ??= CaptureWindowContext(WindowUtilities.GetForegroundWindow());

    public void BeginClick(long clickTimestamp) => InvalidateFocusedControlContext();

    public ControlContext CaptureControlContext(CaptureSource captureSource, Point point, bool captureLabel) =>
        CaptureWindowContext(WindowUtilities.GetTopLevelWindowAt(point));

    public void Dispose() => StopFocusTracking();

    public void InvalidateFocusedControlContext() => focusedControlContext = null;

    public bool IsBrowser(string applicationBundle) => applicationBundle != null && BrowserBundles.Contains(applicationBundle);

    public string ResolveWindowNameForCapture(CaptureSource captureSource, Point point)
    {
        try
        {
            var title = WindowUtilities.GetWindowTitle(WindowUtilities.GetTopLevelWindowAt(point));

            return string.IsNullOrEmpty(title) ? captureSource?.GetName() : title;
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not read the window name.", exception);

            return captureSource?.GetName();
        }
    }

    public Task StartFocusTracking(CaptureSource captureSource, Func<string, bool> isApplicationCaptured = null) => Task.CompletedTask;

    public void StopFocusTracking()
    {
    }

    private static ControlContext CaptureWindowContext(nint window)
    {
        try
        {
            using var process = WindowUtilities.GetProcess(window);
            var (name, bundle) = process?.GetApplicationNameAndBundle() ?? (null, null);

            return new ControlContext
            {
                ApplicationBundle = bundle,
                ApplicationName = string.IsNullOrEmpty(name) ? process?.ProcessName : name,
                WindowName = WindowUtilities.GetWindowTitle(window)
            };
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not capture the control context.", exception);

            return new ControlContext();
        }
    }
}
