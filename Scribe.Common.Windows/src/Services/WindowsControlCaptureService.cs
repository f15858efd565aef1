using System.Runtime.InteropServices;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Scribe.Common.Windows.Extensions;
using Scribe.Common.Windows.Utilities;

using static Scribe.Common.Windows.Utilities.UIAutomation;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// What was clicked or focused, through UI Automation: the control (type, label, bounds, whether
/// it takes a password), its window and application, in a browser the address bar's URL and
/// whether the page or the browser's own controls were used, and for Office the document.
/// </summary>
public class WindowsControlCaptureService : IControlCaptureService
{
    private static readonly HashSet<string> BrowserBundles = [WindowsBrowserBundles.Chrome, WindowsBrowserBundles.Edge, WindowsBrowserBundles.Firefox];

    private readonly Lazy<IUIAutomation> automation = new(Create);
    private ControlContext? focusedControlContext;
    private FocusHandler? focusHandler;
    private long lastClickTimestamp;

    public ControlContext FocusedControlContext
    {
        get
        {
            if (focusedControlContext == null && Run(() => automation.Value.GetFocusedElement(out var element) == 0 ? element : null) is { } focused)
            {
                focusedControlContext = Capture(focused, true);
            }

            return focusedControlContext;
        }
    }

    /// <summary>
    /// A click moves the focus, so what was focused before it no longer counts.
    /// </summary>
    public void BeginClick(long clickTimestamp)
    {
        lastClickTimestamp = clickTimestamp;
        InvalidateFocusedControlContext();
    }

    public ControlContext CaptureControlContext(CaptureSource captureSource, Point point, bool captureLabel)
    {
        var window = Run(() => WindowUtilities.GetTopLevelWindowAt(point));
        var element = Run(() => automation.Value.ElementFromPoint(new POINT { X = point.X, Y = point.Y }, out var found) == 0 ? found : null);

        return element == null ? CaptureWindow(window) : Capture(element, captureLabel, window);
    }

    public void Dispose() => StopFocusTracking();

    public void InvalidateFocusedControlContext() => focusedControlContext = null;

    public bool IsBrowser(string applicationBundle) => applicationBundle != null && BrowserBundles.Contains(applicationBundle);

    public string ResolveWindowNameForCapture(CaptureSource captureSource, Point point)
    {
        var title = Run(() => WindowUtilities.GetWindowTitle(WindowUtilities.GetTopLevelWindowAt(point)));

        return string.IsNullOrEmpty(title) ? captureSource?.GetName() : title;
    }

    /// <summary>
    /// Follows UI Automation's focus events: a focus in a captured application, inside the source,
    /// becomes the focused control context; a focus elsewhere drops it, so it is read again.
    /// </summary>
    public Task StartFocusTracking(CaptureSource captureSource, Func<string, bool> isApplicationCaptured = null) => Task.Run(() =>
    {
        StopFocusTracking();
        var handler = new FocusHandler(this, captureSource, isApplicationCaptured);

        if (Run(() => automation.Value.AddFocusChangedEventHandler(nint.Zero, handler) == 0))
        {
            focusHandler = handler;
        }
    });

    public void StopFocusTracking()
    {
        if (focusHandler is { } handler)
        {
            focusHandler = null;
            Run(() => automation.Value.RemoveFocusChangedEventHandler(handler));
        }
    }

    /// <summary>
    /// Whether a focus inside the source, in an application that is captured, counts.
    /// </summary>
    internal static bool IsFocusCaptured(ControlContext context, CaptureSource captureSource, Func<string, bool>? isApplicationCaptured)
    {
        var bounds = context.ControlBounds;

        return (isApplicationCaptured == null || isApplicationCaptured(context.ApplicationBundle)) &&
            (captureSource == null || bounds == null || captureSource.IsInBounds(bounds.Value.GetCenter()));
    }

    private static ControlContext CaptureWindow(nint window) => Run(() =>
    {
        using var process = WindowUtilities.GetProcess(window);
        var (name, bundle) = process?.GetApplicationNameAndBundle() ?? (null, null);

        return new ControlContext { ApplicationBundle = bundle, ApplicationName = string.IsNullOrEmpty(name) ? process?.ProcessName : name, WindowName = WindowUtilities.GetWindowTitle(window) };
    }) ?? new ControlContext();

    /// <summary>
    /// Runs a Windows call, logging instead of throwing when it fails.
    /// </summary>
    private static T? Run<T>(Func<T> call)
    {
        try
        {
            return call();
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("A UI Automation call failed.", exception);

            return default;
        }
    }

    private ControlContext Capture(IUIAutomationElement element, bool captureLabel, nint window = 0) => Run(() =>
    {
        var processID = Convert.ToInt32(GetProperty(element, ProcessIdPropertyId) ?? 0);
        using var process = processID == 0 ? null : System.Diagnostics.Process.GetProcessById(processID);
        var (name, bundle) = process?.GetApplicationNameAndBundle() ?? (null, null);
        var isPassword = GetProperty(element, IsPasswordPropertyId) is true;
        var label = GetProperty(element, NamePropertyId) as string;
        if (string.IsNullOrEmpty(label) && !isPassword)
        {
            label = GetProperty(element, ValueValuePropertyId) as string;
        }

        window = window != 0 ? window : WindowUtilities.GetForegroundWindow();
        var isBrowser = IsBrowser(bundle);
        automation.Value.GetControlViewWalker(out var walker);

        return new ControlContext
        {
            ApplicationBundle = bundle,
            ApplicationName = string.IsNullOrEmpty(name) ? process?.ProcessName : name,
            AssetInformation = ApplicationState.ClientControl.IsAssetInformationEnabled && process != null ? OfficeAssetReader.Instance.Read(window, process.ProcessName) : null,
            BrowserArea = isBrowser ? (IsInDocument(walker, element) ? BrowserArea.Page : BrowserArea.Browser) : BrowserArea.Unknown,
            BrowserUrl = isBrowser ? ReadAddressBar(walker, window) : null,
            ControlBounds = ToRectangle(GetProperty(element, BoundingRectanglePropertyId)),
            ControlType = GetControlTypeName(Convert.ToInt32(GetProperty(element, ControlTypePropertyId) ?? 0)),
            IsPassword = isPassword,
            Label = captureLabel ? IControlCaptureService.GetTruncatedLabel(label) : null,
            WindowName = WindowUtilities.GetWindowTitle(window)
        };
    }) ?? new ControlContext();

    private static bool IsInDocument(IUIAutomationTreeWalker walker, IUIAutomationElement element)
    {
        for (var current = element; current != null; walker.GetParentElement(current, out current))
        {
            if (Convert.ToInt32(GetProperty(current, ControlTypePropertyId) ?? 0) == DocumentControlTypeId)
            {
                return true;
            }
        }

        return false;
    }

    private string? ReadAddressBar(IUIAutomationTreeWalker walker, nint window)
    {
        if (automation.Value.ElementFromHandle(window, out var root) != 0 || root == null)
        {
            return null;
        }

        var depth = ApplicationState.ClientControl.IsCappedAddressBarSearchEnabled ? ApplicationState.ClientControl.AddressBarSearchDepth : int.MaxValue;
        var addressBar = FindAddressBar(root, element => GetChildren(walker, element), element => Convert.ToInt32(GetProperty(element, ControlTypePropertyId) ?? 0), depth);

        return addressBar == null ? null : GetProperty(addressBar, ValueValuePropertyId) as string;
    }

    /// <summary>
    /// Receives UI Automation's focus events on its own threads.
    /// </summary>
    [ComVisible(true)]
    private sealed class FocusHandler(WindowsControlCaptureService service, CaptureSource captureSource, Func<string, bool>? isApplicationCaptured) : IUIAutomationFocusChangedEventHandler
    {
        public int HandleFocusChangedEvent(IUIAutomationElement sender)
        {
            var clickTimestamp = service.lastClickTimestamp;
            var context = service.Capture(sender, true);

            // A click that began while this was read moves the focus again.
            if (service.focusHandler == this && clickTimestamp == service.lastClickTimestamp)
            {
                service.focusedControlContext = IsFocusCaptured(context, captureSource, isApplicationCaptured) ? context : null;
            }

            return 0;
        }
    }
}
