using System;
using System.Threading.Tasks;
using Scribe.Common.Models;

namespace Scribe.Common.Services;

/// <summary>
/// An interface representing a control capture service.
/// </summary>
public interface IControlCaptureService : IDisposable
{
    /// <summary>
    /// Labels longer than this are cut to this many characters plus an ellipsis.
    /// </summary>
    const int MaximumLabelLength = 144;

    /// <summary>
    /// Gets the control context that currently has focus.
    /// </summary>
    ControlContext FocusedControlContext { get; }

    /// <summary>
    /// Begins a click.
    /// </summary>
    void BeginClick(long clickTimestamp);

    /// <summary>
    /// Default runs the synchronous capture and wraps its result; implementations may override with
    /// real async work.
    /// </summary>
    Task<ControlContext> CaptureControlContextAsync(CaptureSource captureSource, Point point, bool captureLabel) => Task.FromResult(CaptureControlContext(captureSource, point, captureLabel));

    /// <summary>
    /// Captures the control context at a point.
    /// </summary>
    ControlContext CaptureControlContext(CaptureSource captureSource, Point point, bool captureLabel);

    Task<string> ResolveWindowNameForCaptureAsync(CaptureSource captureSource, Point point) => Task.FromResult(ResolveWindowNameForCapture(captureSource, point));

    /// <summary>
    /// Resolves the window name for a capture at a point.
    /// </summary>
    string ResolveWindowNameForCapture(CaptureSource captureSource, Point point);

    /// <summary>
    /// Null passes through unchanged. Example: a 200-character label becomes its first 144
    /// characters followed by "...", 147 in all.
    /// </summary>
    static string GetTruncatedLabel(string label)
    {
        if (label?.Length > MaximumLabelLength)
        {
            return label.Substring(0, MaximumLabelLength) + "...";
        }

        return label;
    }

    /// <summary>
    /// Invalidates the cached focused control context.
    /// </summary>
    void InvalidateFocusedControlContext();

    /// <summary>
    /// Returns whether the given bundle identifier belongs to a known web browser.
    /// </summary>
    bool IsBrowser(string applicationBundle);

    /// <summary>
    /// Starts tracking control focus.
    /// </summary>
    Task StartFocusTracking(CaptureSource captureSource, Func<string, bool> isApplicationCaptured = null);

    /// <summary>
    /// Stops tracking control focus.
    /// </summary>
    void StopFocusTracking();
}
