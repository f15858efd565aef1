using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Rectangle = Scribe.Common.Models.Rectangle;

namespace Scribe.Common.Windows.Utilities
{
    /// <summary>
    /// Fills in the part of the primary screenshot that another app's window was covering, using that
    /// window's own picture.
    /// </summary>
    internal static class CoveredWindowUtilities
    {
        /// <summary>
        /// These are the Win32 values for the attributes, flags and modes passed to the calls
        /// below.
        /// </summary>
        private const int DWMWA_CLOAKED = 14;
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private const int MDT_EFFECTIVE_DPI = 0;
        private const uint MONITOR_DEFAULTTONEAREST = 2u;
        private const int PW_RENDERFULLCONTENT = 2;
        /// <summary>
        /// The display affinity a window has when it asks to be left out of screen captures.
        /// </summary>
        private const uint WDA_EXCLUDEFROMCAPTURE = 17u;

        /// <summary>
        /// How an attempt to fill in a covered window ended.
        /// </summary>
        internal enum CoveredWindowOutcome
        {
            /// <summary>The covered area was filled in from the window's own picture.</summary>
            Patched,
            /// <summary>Drawing the window failed.</summary>
            DrawFailed,
            /// <summary>The window changed size while it was being captured.</summary>
            Resized,
            /// <summary>This window's app didn't respond when it was last tried, so it isn't being tried again until it does.</summary>
            StillWaiting,
            /// <summary>The app was too busy to respond in time.</summary>
            TimedOut
        }

        /// <summary>
        /// A visible top-level window of another program that overlaps the covered window.
        /// </summary>
        internal readonly record struct CoveringWindow(uint ProcessID, string ClassName, Rectangle Bounds);

        /// <summary>
        /// An in-flight capture of a window, which keeps running after a caller gives up waiting on it. The age
        /// is timed from the start of this draw.
        /// </summary>
        private readonly record struct PendingCapture(Task<(Bitmap? Bitmap, CoveredWindowOutcome? Outcome)> Draw, Stopwatch Age);

        // Per-monitor DPI awareness, so that PrintWindow draws windows at their real pixels.
        private static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);

        // Captures can be started from more than one thread at once, and a window's pending capture must
        // only be started once so a busy window doesn't get a second copy drawn.
        private static readonly object CaptureSyncObject = new();

        // Guarded by CaptureSyncObject.
        private static readonly Dictionary<nint, PendingCapture> PendingCaptures = new();

        // Guarded by CaptureSyncObject.
        private static readonly HashSet<nint> StillWaitingWindows = new();

        // Classes of window that can be seen through, keyed to the process that owns them. Such windows
        // don't count as covering.
        private static readonly Dictionary<string, string> SeeThroughOverlays = new()
        {
            ["ShellHandwritingCanvas {18E91349-E229-4995-8049-7437243BBCC3}"] = "TabTip"
        };

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(nint parent, WindowCallback callback, nint lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WindowCallback callback, nint lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindowEx(nint parent, nint childAfter, string? className, string? windowName);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint hwnd, System.Text.StringBuilder className, int maxCount);
        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hwnd);
        [DllImport("user32.dll")]
        private static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hwnd, out RECT rectangle);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processID);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint hwnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hwnd);
        [DllImport("user32.dll")]
        private static extern nint MonitorFromWindow(nint hwnd, uint flags);
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(nint hwnd, nint hdc, int flags);
        [DllImport("user32.dll")]
        private static extern nint SetThreadDpiAwarenessContext(nint context);

        /// <summary>
        /// Blacks out the part of an image that another window was covering.
        /// </summary>
        /// <param name="area">The part of the image that was covered, in its own pixels.</param>
        internal static void BlackOut(Bitmap screenshot, Rectangle area)
        {
            using var graphics = Graphics.FromImage(screenshot);
            // The area is in the screenshot's own pixels, not screen coordinates.
            graphics.FillRectangle(Brushes.Black, area.X, area.Y, area.Width, area.Height);
        }

        /// <summary>
        /// Draws the window, and the popups above it, for replacing the covered part of the image.
        ///
        /// The attempt never holds the calling thread for longer than the timeout, so a few busy windows
        /// cannot hold up the captures of others.
        /// </summary>
        /// <param name="window">The window to draw.</param>
        /// <param name="area">The part of the image that was covered.</param>
        /// <param name="popups">Windows of the same program, in stacking order from front to back, that draw above the window. Drawn on top of its own picture and counted as part of it.</param>
        internal static (Bitmap? Bitmap, CoveredWindowOutcome? Outcome) CaptureWindow(nint window, Rectangle area, IReadOnlyList<nint> popups, TimeSpan timeout)
        {
            // Started before StartCapture, so any time spent waiting on an earlier capture of the
            // same window counts against this caller's timeout.
            var attemptStarted = Stopwatch.StartNew();
            // Null means an earlier draw of this window is still stuck. No new draw was started,
            // so there is nothing to wait on.
            if (StartCapture(window, area, popups, timeout, attemptStarted) is not { } capture)
            {
                return (null, CoveredWindowOutcome.StillWaiting);
            }

            try
            {
                // Wait throws AggregateException when the draw faulted. A false return means the
                // timeout ran out first.
                if (capture.Wait(GetTimeLeft(timeout, attemptStarted.Elapsed)))
                {
                    // The result carries either a bitmap with no outcome, or an outcome with no
                    // bitmap.
                    return capture.Result;
                }
            }
            catch (AggregateException exception)
            {
                LoggingService.Instance.Warning("Could not capture the covered window.", exception: exception.InnerException);
                return (null, CoveredWindowOutcome.DrawFailed);
            }

            // The app is still drawing. Nothing here waits for that draw to finish, so a pileup of slow
            // apps cannot hold up the captures of others. The eventual copy is disposed once it comes
            // through.
            LoggingService.Instance.Warning($"The covered window's app didn't draw within {timeout.TotalMilliseconds} ms.");
            // The continuation owns a bitmap that arrives too late. Disposing it here keeps it
            // from leaking.
            capture.ContinueWith(late =>
            {
                if (late.IsCompletedSuccessfully)
                {
                    late.Result.Bitmap?.Dispose();
                }
                else
                {
                    // Reading the exception marks the faulted task as observed, so the fault isn't
                    // raised again as an unobserved task exception.
                    _ = late.Exception;
                }
            });
            // The pending capture stays in PendingCaptures, so later callers wait on it instead of
            // starting a second draw.
            return (null, CoveredWindowOutcome.TimedOut);
        }

        /// <summary>
        /// Every window that overlaps the given window and is in front of it, from front to back. Everything
        /// is counted as being in front until the given window is found.
        ///
        /// Also returns the windows that are in front of the window but on its program, so that they can
        /// be copied in with it.
        /// </summary>
        internal static (List<CoveringWindow> Covering, List<nint> Popups) FindWindowsInFront(nint window)
        {
            var area = GetVisibleBounds(window);
            var appProcessIDs = GetAppProcessIDs(window);
            var covering = new List<CoveringWindow>();
            var popups = new List<nint>();
            var enumerated = new HashSet<nint>();
            var isBehindWindow = false;

            // EnumWindows can skip windows, so the top-level windows in front of the window are walked
            // again afterwards and any it missed are checked too.
            EnumWindows(OnWindow, nint.Zero);
            // FindWindowEx with a null parent walks top-level windows from the top of the stacking
            // order. It stops at the window itself, so only windows in front are checked.
            for (var candidate = FindWindowEx(nint.Zero, nint.Zero, null, null); candidate != nint.Zero && candidate != window; candidate = FindWindowEx(nint.Zero, candidate, null, null))
            {
                if (!enumerated.Contains(candidate))
                {
                    Candidate(candidate);
                }
            }

            return (covering, popups);

            bool OnWindow(nint candidate, nint lParam)
            {
                // Every window EnumWindows reported is recorded, even those behind, so the second
                // walk only checks windows it missed.
                enumerated.Add(candidate);
                if (candidate == window)
                {
                    // EnumWindows also goes front to back, so everything reported after the window
                    // is behind it and ignored.
                    isBehindWindow = true;
                }
                else if (!isBehindWindow)
                {
                    Candidate(candidate);
                }

                // Returning true keeps the enumeration going through every window.
                return true;
            }

            void Candidate(nint candidate)
            {
                // Hidden, minimised and cloaked windows aren't drawn on screen, so they can't
                // cover anything.
                if (!IsWindowVisible(candidate) || IsIconic(candidate) || IsCloaked(candidate))
                {
                    return;
                }

                var bounds = GetVisibleBounds(candidate);
                // Only windows that actually overlap the covered window's visible area count.
                if (bounds.IsEmpty || area.ClipTo(bounds).IsEmpty)
                {
                    return;
                }

                _ = GetWindowThreadProcessId(candidate, out var processID);
                // Windows of the same app are drawn in with the window as popups rather than
                // treated as covering it.
                if (appProcessIDs.Contains(processID) && !WindowUtilities.IsExcludedFromFileExplorer(candidate))
                {
                    popups.Add(candidate);
                    return;
                }

                // Scribe's own windows never count as covering.
                if (processID == Environment.ProcessId)
                {
                    return;
                }

                // Windows excluded from capture don't appear in the screenshot, so nothing they
                // hide is missing from it.
                if (GetWindowDisplayAffinity(candidate, out var affinity) && affinity == WDA_EXCLUDEFROMCAPTURE)
                {
                    return;
                }

                var className = GetClassName(candidate);

                // The class check comes first, so the process lookup only runs for classes in
                // SeeThroughOverlays.
                if (SeeThroughOverlays.ContainsKey(className) && IsSeeThroughOverlay(className, GetProcessName(processID)))
                {
                    return;
                }

                covering.Add(new(processID, className, bounds));
            }
        }

        /// <summary>
        /// The window's own program plus the programs of its child windows.
        ///
        /// "ApplicationFrameWindow" only hosts a store app whose content is drawn by the child windows'
        /// programs, so the host itself is left out.
        /// </summary>
        internal static HashSet<uint> GetAppProcessIDs(uint windowProcessID, string windowClassName, IEnumerable<uint> childProcessIDs)
        {
            var ids = new HashSet<uint>(childProcessIDs) { windowProcessID };
            // Example: a frame owned by process 10 with children in 10 and 20 yields {20}. A child
            // in the frame's own process is dropped along with it.
            return windowClassName == "ApplicationFrameWindow" ? [.. ids.Where(processID => processID != windowProcessID)] : ids;
        }

        internal static string GetProcessName(uint processID)
        {
            try
            {
                using var process = Process.GetProcessById((int)processID);
                return process.ProcessName;
            }
            catch(Exception)
            {
                // Empty when the process has exited or can't be opened. An empty name never
                // matches a see-through overlay's owner.
                return string.Empty;
            }
        }

        /// <summary>
        /// How much of a budget is left, never less than zero.
        /// </summary>
        internal static TimeSpan GetTimeLeft(TimeSpan timeout, TimeSpan elapsed) => timeout > elapsed ? timeout - elapsed : TimeSpan.Zero;

        /// <summary>
        /// The part of the window, in screen coordinates, that is actually drawn. A window's rectangle
        /// also takes in its invisible borders.
        /// </summary>
        internal static Rectangle GetVisibleBounds(nint window)
        {
            // DwmGetWindowAttribute can be refused for a window that has no frame attribute. For those,
            // the rectangle itself is the answer.
            if (DwmGetWindowAttribute(window, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT rectangle, Marshal.SizeOf<RECT>()) != 0)
            {
                // A nonzero result is a failed HRESULT, and the rectangle isn't filled in.
                return GetOuterBounds(window);
            }

            // RECT's right and bottom edges are exclusive, so subtracting gives the width and
            // height directly.
            return new Rectangle(rectangle.Left, rectangle.Top, rectangle.Right - rectangle.Left, rectangle.Bottom - rectangle.Top);
        }

        /// <summary>
        /// The visible part of a window, in the window's own coordinates.
        /// </summary>
        internal static Rectangle GetVisibleFrameInWindow(nint window)
        {
            var outer = GetOuterBounds(window);
            // Example: a window at (100, 100) whose visible frame starts at (107, 100) gives a
            // frame starting at (7, 0).
            return GetVisibleBounds(window).Translate(-outer.X, -outer.Y);
        }

        /// <summary>
        /// Whether the class name stands for a window that the covered window can be seen through.
        /// </summary>
        internal static bool IsSeeThroughOverlay(string className, string processName)
        {
            return SeeThroughOverlays.TryGetValue(className, out var owner)
                && string.Equals(processName, owner, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies area of the window's picture over the covered part of the screenshot, clipped to both
        /// images.
        /// </summary>
        internal static void Patch(Bitmap screenshot, Bitmap windowImage, Rectangle area)
        {
            // Clipping to the smaller of the two images keeps both LockBits calls within bounds.
            var clipped = area.ClipTo(new Rectangle(0, 0, Math.Min(screenshot.Width, windowImage.Width), Math.Min(screenshot.Height, windowImage.Height)));
            if (clipped.IsEmpty)
            {
                return;
            }

            CopyPixels(windowImage, screenshot, clipped);
        }

        /// <summary>
        /// Records a telemetry event for each covering window, with the outcome of the capture.
        /// </summary>
        internal static void ReportCoveredWindows(IEnumerable<CoveringWindow> windows, CoveredWindowOutcome outcome, TimeSpan elapsed)
        {
            // Windows of the same program and class are reported once.
            foreach (var window in windows.DistinctBy(window => (window.ProcessID, window.ClassName)))
            {
                // The second argument identifies the sample, combining outcome, process and class.
                TelemetryService.PublishSampled("covered_window_captured", $"{outcome}|{window.ProcessID}|{window.ClassName}", () => new()
                {
                    ["outcome"] = ToTelemetryName(outcome),
                    ["process"] = GetProcessName(window.ProcessID),
                    ["class"] = window.ClassName,
                    ["elapsed_ms"] = elapsed.TotalMilliseconds
                });
            }
        }

        /// <summary>
        /// Copies a rectangle of pixels between two images, read and written as 32-bit ARGB.
        /// </summary>
        private static unsafe void CopyPixels(Bitmap source, Bitmap destination, Rectangle area)
        {
            var rect = new System.Drawing.Rectangle(area.X, area.Y, area.Width, area.Height);
            var sourceData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var destinationData = destination.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var row = 0; row < area.Height; row++)
                {
                    // Each row is addressed by its own image's stride, since the two images' row
                    // lengths can differ. Each row copies Width × 4 bytes, 4 bytes per 32-bit
                    // pixel.
                    Buffer.MemoryCopy((byte*)sourceData.Scan0 + (row * sourceData.Stride), (byte*)destinationData.Scan0 + (row * destinationData.Stride), destinationData.Stride, area.Width * 4);
                }
            }
            finally
            {
                // Unlocked in the reverse of the order they were locked.
                destination.UnlockBits(destinationData);
                source.UnlockBits(sourceData);
            }
        }

        /// <summary>
        /// The window's own picture, at the window's current size. Null when PrintWindow can't draw the
        /// window.
        /// </summary>
        private static Bitmap? DrawWindow(nint window)
        {
            var bounds = GetOuterBounds(window);
            if (bounds.IsEmpty)
            {
                return null;
            }

            // The window may be drawn at a different scale than it occupies on the screen, given by the
            // ratio between the window's DPI and its monitor's.
            var ratio = GetDrawnScale(window);

            // The picture is never made smaller than the window's own size.
            var pictureScale = Math.Max(ratio, 1);
            // Rounded up so the picture never loses a partial pixel. Example: 801 px at 1.25 gives
            // 1001.25, so 1002.
            var bitmap = new Bitmap((int)Math.Ceiling(bounds.Width * pictureScale), (int)Math.Ceiling(bounds.Height * pictureScale), PixelFormat.Format32bppRgb);
            bool drawn;
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var pHDC = graphics.GetHdc();
                try
                {
                    // PW_RENDERFULLCONTENT asks for the window's composed content as well as the
                    // classic GDI drawing.
                    drawn = PrintWindow(window, pHDC, PW_RENDERFULLCONTENT);
                }
                finally
                {
                    graphics.ReleaseHdc(pHDC);
                }
            }

            if (!drawn)
            {
                bitmap.Dispose();
                return null;
            }

            // When the window's DPI matches its monitor's, the picture is already in screen pixels.
            return ratio == 1 ? bitmap : ScaleToScreen(bitmap, bounds, ratio);
        }

        /// <summary>
        /// Draws the window with the given windows above it into an image the window's current size.
        /// </summary>
        private static (Bitmap? Bitmap, CoveredWindowOutcome? Outcome) DrawWindowWithPopups(nint window, Rectangle area, IReadOnlyList<nint> popups)
        {
            var bitmap = DrawWindow(window);
            if (bitmap is null)
            {
                LoggingService.Instance.Warning("PrintWindow couldn't draw the covered window.");
                return (null, CoveredWindowOutcome.DrawFailed);
            }

            // The picture has to match the covered area exactly; a window that changed size in between
            // isn't used.
            if (bitmap.Width != area.Width || bitmap.Height != area.Height)
            {
                LoggingService.Instance.Warning("The covered window resized while it was being captured.");
                bitmap.Dispose();
                return (null, CoveredWindowOutcome.Resized);
            }

            // Popups are drawn back to front, so ones that overlap keep their stacking order with each
            // other. The image is in the window's own coordinates already.
            var bounds = GetOuterBounds(window);
            try
            {
                using var graphics = Graphics.FromImage(bitmap);
                // The popups arrive front to back. Reversing them draws the frontmost last, so it
                // ends up on top.
                foreach (var popup in Enumerable.Reverse(popups))
                {
                    var popupBounds = GetOuterBounds(popup);
                    if (popupBounds.IsEmpty)
                    {
                        continue;
                    }

                    // A popup that can't be drawn is skipped.
                    using var image = DrawWindow(popup);
                    if (image is null)
                    {
                        continue;
                    }

                    // Example: a popup at screen (320, 240) over a window at (300, 200) lands at
                    // (20, 40) in the picture.
                    graphics.DrawImageUnscaled(image, popupBounds.X - bounds.X, popupBounds.Y - bounds.Y);
                }
            }
            catch
            {
                // Drawing can fail after the bitmap was created, in which case there's no handle for the
                // caller to dispose.
                bitmap.Dispose();
                // The exception still reaches CaptureWindow, which reports it as DrawFailed.
                throw;
            }

            return (bitmap, null);
        }

        /// <summary>
        /// DrawWindowWithPopups, but with the thread's DPI awareness switched to per-monitor so that PrintWindow
        /// draws each window at its real pixels. Restored before returning, since thread pools reuse the
        /// same threads and this shouldn't leak into unrelated code.
        /// </summary>
        private static (Bitmap? Bitmap, CoveredWindowOutcome? Outcome) DrawWindowWithPopupsPerScreen(nint window, Rectangle area, IReadOnlyList<nint> popups)
        {
            // The previous context is returned so it can be put back afterwards.
            var originalContext = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
            try
            {
                return DrawWindowWithPopups(window, area, popups);
            }
            finally
            {
                SetThreadDpiAwarenessContext(originalContext);
            }
        }

        private static HashSet<uint> GetAppProcessIDs(nint window)
        {
            _ = GetWindowThreadProcessId(window, out var processID);
            var childProcessIDs = new List<uint>();
            _ = EnumChildWindows(window, (child, _) =>
            {
                // A child whose process can't be read still adds its ID as output, so the result
                // isn't checked.
                GetWindowThreadProcessId(child, out var childProcessID);
                childProcessIDs.Add(childProcessID);
                return true;
            }, nint.Zero);
            return GetAppProcessIDs(processID, GetClassName(window), childProcessIDs);
        }

        private static string GetClassName(nint window)
        {
            // Class names longer than the buffer are truncated.
            var builder = new System.Text.StringBuilder(256);
            _ = GetClassName(window, builder, builder.Capacity);
            return builder.ToString();
        }

        /// <summary>
        /// The ratio between the window's DPI and the effective DPI of its monitor. 1 when either can't be
        /// read.
        /// </summary>
        private static float GetDrawnScale(nint window)
        {
            uint windowDPI = GetDpiForWindow(window);
            if (windowDPI == 0)
            {
                return 1;
            }

            // MONITOR_DEFAULTTONEAREST always yields a monitor, even for a window that is off
            // screen.
            if (GetDpiForMonitor(MonitorFromWindow(window, MONITOR_DEFAULTTONEAREST), MDT_EFFECTIVE_DPI, out uint monitorDPI, out _) != 0)
            {
                return 1;
            }

            // Example: a window at 144 DPI on a 96 DPI monitor gives 1.5.
            return (float)windowDPI / monitorDPI;
        }

        private static Rectangle GetOuterBounds(nint window) => GetWindowRect(window, out var outer) ? new(outer.Left, outer.Top, outer.Right - outer.Left, outer.Bottom - outer.Top) : Rectangle.Empty;

        /// <summary>
        /// Whether the draw has stopped, waiting for at most the given time. A fault in the draw counts as
        /// stopped, since there's nothing more here to wait for.
        /// </summary>
        private static bool HasFinished(Task draw, TimeSpan wait)
        {
            try
            {
                return draw.Wait(wait);
            }
            catch(AggregateException)
            {
                // The fault itself is reported to whichever caller waits on that draw's result.
                return true;
            }
        }

        /// <summary>
        /// Whether DWM has cloaked the window, so it isn't shown even though it counts as visible.
        /// </summary>
        private static bool IsCloaked(nint window) => DwmGetWindowAttribute(window, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

        /// <summary>
        /// The bitmap scaled from the given ratio to the window's bounds, disposing it.
        /// </summary>
        private static Bitmap ScaleToScreen(Bitmap image, Rectangle bounds, float ratio)
        {
            using (image)
            {
                var scaled = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
                try
                {
                    using var graphics = Graphics.FromImage(scaled);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    // Half offset lines up pixel centres, so the scaled picture isn't shifted by
                    // half a pixel.
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    graphics.DrawImage(image,
                        new RectangleF(0, 0, bounds.Width, bounds.Height),
                        new RectangleF(0, 0, bounds.Width * ratio, bounds.Height * ratio),
                        GraphicsUnit.Pixel);
                }
                catch
                {
                    // Drawing can throw after the result has already been created, in which case nothing
                    // would dispose it.
                    scaled.Dispose();
                    throw;
                }

                return scaled;
            }
        }

        /// <summary>
        /// Starts a new capture of the window unless one is still running, in which case that one is
        /// waited on for no longer than the time left in the caller's timeout. Null when that window's
        /// app hasn't responded, in which case nothing is started.
        /// </summary>
        private static Task<(Bitmap? Bitmap, CoveredWindowOutcome? Outcome)>? StartCapture(nint window, Rectangle area, IReadOnlyList<nint> popups, TimeSpan timeout, Stopwatch stopwatch)
        {
            while (true)
            {
                PendingCapture pending;
                lock(CaptureSyncObject)
                {
                    // A finished capture counts as no capture, so a window whose last draw
                    // completed, faulted or timed out and then finished gets a new one.
                    if (!PendingCaptures.TryGetValue(window, out pending) || pending.Draw.IsCompleted)
                    {
                        // The draw runs on the thread pool, so the caller can stop waiting on it
                        // while the window's app keeps drawing.
                        var draw = Task.Run(() => DrawWindowWithPopupsPerScreen(window, area, popups));
                        // The age restarts with each new draw, so a later caller measures its
                        // remaining budget from this start and not from an older draw.
                        PendingCaptures[window] = new(draw, Stopwatch.StartNew());
                        // A window with a fresh capture is no longer waiting, so a later stall is
                        // logged again.
                        StillWaitingWindows.Remove(window);

                        // Finished captures are dropped, since no caller is waiting on them anymore.
                        foreach(var finishedWindow in PendingCaptures.Where(entry => entry.Value.Draw.IsCompleted).Select(entry => entry.Key).ToList())
                        {
                            _ = PendingCaptures.Remove(finishedWindow);
                            _ = StillWaitingWindows.Remove(finishedWindow);
                        }

                        return draw;
                    }
                }

                // The wait is bounded by both the time left for the running capture and the time left in
                // the caller's timeout. If the running capture finishes in time, a new one is started on
                // the next pass.
                var pendingLeft = GetTimeLeft(timeout, pending.Age.Elapsed);
                var wait = GetTimeLeft(timeout, stopwatch.Elapsed);
                var budgetLeft = pendingLeft < wait ? pendingLeft : wait;
                // With no budget left, nothing is waited on at all, and the window is marked as
                // still waiting.
                if (budgetLeft == TimeSpan.Zero || !HasFinished(pending.Draw, budgetLeft))
                {
                    // Leaving the loop means the running capture is still busy. Another pass only
                    // happens once it has finished, so the loop never starts two draws of one
                    // window.
                    break;
                }
            }

            // The window's app is still not responding, so it's skipped rather than asked again. Only
            // logged the first time, since this repeats for every capture while the app is busy.
            lock(CaptureSyncObject)
            {
                // Add returns false when the window is already in the set, so the warning is
                // written once per stall.
                if (StillWaitingWindows.Add(window))
                {
                    LoggingService.Instance.Warning("A capture of this window is still waiting on its app; skipping captures of it until it responds.");
                }
            }
            return null;
        }

        /// <summary>
        /// The telemetry name of an outcome.
        /// </summary>
        private static string ToTelemetryName(CoveredWindowOutcome outcome) =>
            outcome switch
            {
                CoveredWindowOutcome.DrawFailed => "draw_failed",
                CoveredWindowOutcome.Patched => "patched",
                CoveredWindowOutcome.Resized => "resized",
                CoveredWindowOutcome.StillWaiting => "still_waiting",
                CoveredWindowOutcome.TimedOut => "timed_out",
                _ => outcome.ToString()
            };

        /// <summary>
        /// Sequential layout matches the four-int Win32 RECT, so DwmGetWindowAttribute and
        /// GetWindowRect can write into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Returning false from this callback stops the enumeration.
        /// </summary>
        private delegate bool WindowCallback(nint hwnd, nint lParam);
    }
}
