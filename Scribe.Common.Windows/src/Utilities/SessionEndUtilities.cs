/*
 * Subclasses Avalonia's message window on the calling thread so that session-end messages are
 * answered here instead of by Avalonia. GetSessionEndAction turns each message and its flags into
 * an action, and OnMessageWindowMessage carries it out using two callbacks stored by
 * InterceptSessionEnd. One callback asks whether an installer may close the app; the other quits,
 * with a flag saying whether the quit is for an update. Ordinary session-end queries are agreed
 * to, installer close requests depend on the first callback, and the subclass removes itself on
 * WM_NCDESTROY.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Scribe.Common.Services;

namespace Scribe.Common.Windows.Utilities;

internal static class SessionEndUtilities
{
    // Avalonia's message window has a class name starting with this prefix.
    private const string AvaloniaMessageWindowClassPrefix = "AvaloniaMessageWindow";
    /// <summary>
    /// This lParam bit is set when the system asks this application to close while the session
    /// continues, as installers do, rather than ending the whole session.
    /// </summary>
    private const long ENDSESSION_CLOSEAPP = 0x00000001;
    private const uint WM_ENDSESSION = 0x0016;
    private const uint WM_NCDESTROY = 0x0082;
    private const uint WM_QUERYENDSESSION = 0x0011;

    /// <summary>
    /// The same id must be passed to SetWindowSubclass and RemoveWindowSubclass.
    /// </summary>
    private static readonly UIntPtr SubclassId = new UIntPtr(1u);

    private static Func<bool>? canQuitForUpdate;
    private static Action<bool>? quit;
    /// <summary>
    /// Keeping the delegate in a static field stops it from being garbage-collected while native
    /// code can still call it. RemoveWindowSubclass also needs this same delegate.
    /// </summary>
    private static SubclassProc? subclassProc;

    /// <summary>
    /// Takes over session end handling from Avalonia's message window
    /// on the current thread.
    /// </summary>
    internal static void InterceptSessionEnd(Func<bool> canQuitForUpdate, Action<bool> quit)
    {
        SessionEndUtilities.canQuitForUpdate = canQuitForUpdate;
        SessionEndUtilities.quit = quit;

        try
        {
            // Only windows of the current thread are searched, so this has to be called on the
            // thread that created Avalonia's message window.
            IntPtr avaloniaWindow = FindThreadWindow(GetCurrentThreadId(), AvaloniaMessageWindowClassPrefix);
            if (avaloniaWindow == IntPtr.Zero)
            {
                LoggingService.Instance.Error("Could not find Avalonia's message window; session end is left to Avalonia.");
                return;
            }

            subclassProc = OnMessageWindowMessage;

            if (!SetWindowSubclass(avaloniaWindow, subclassProc, SubclassId, UIntPtr.Zero))
            {
                LoggingService.Instance.Error("Could not subclass Avalonia's message window; session end is left to Avalonia.");
            }
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Error("Could not take over session end from Avalonia.", exception: exception);
        }
    }

    private delegate bool EnumThreadWindowsProc(IntPtr hwnd, IntPtr lParam);

    private delegate IntPtr SubclassProc(
        IntPtr hwnd,
        uint message,
        IntPtr wParam,
        IntPtr lParam,
        UIntPtr id,
        UIntPtr referenceData);

    internal enum SessionEndAction
    {
        AgreeToEnd,
        AskIfUpdateMayClose,
        PassThrough,
        Quit,
        QuitIfUpdateMayClose,
        StayOpen,
        Unsubclass
    }

    internal static SessionEndAction GetSessionEndAction(uint message, IntPtr wParam, IntPtr lParam)
    {
        // Example: an lParam of 0x1 sets closingApplications to true.
        bool closingApplications = (lParam.ToInt64() & ENDSESSION_CLOSEAPP) != 0;

        return message switch
        {
            WM_QUERYENDSESSION => closingApplications
                ? SessionEndAction.AskIfUpdateMayClose
                : SessionEndAction.AgreeToEnd,
            WM_ENDSESSION when wParam != IntPtr.Zero => closingApplications
                ? SessionEndAction.QuitIfUpdateMayClose
                : SessionEndAction.Quit,
            WM_ENDSESSION => SessionEndAction.StayOpen,
            WM_NCDESTROY => SessionEndAction.Unsubclass,
            _ => SessionEndAction.PassThrough
        };
    }

    private static IntPtr FindThreadWindow(uint threadId, string classNamePrefix)
    {
        IntPtr found = IntPtr.Zero;
        StringBuilder className = new StringBuilder(256);

        // The callback returns false to stop at the first match. found stays zero if no window
        // matches.
        EnumThreadWindows(threadId, (hwnd, _) =>
        {
            className.Clear();
            // If the call fails, the builder stays empty and cannot match the prefix.
            GetClassName(hwnd, className, className.Capacity);
            if (!className.ToString().StartsWith(classNamePrefix, StringComparison.Ordinal))
            {
                return true;
            }

            found = hwnd;
            return false;
        }, IntPtr.Zero);

        return found;
    }

    private static IntPtr OnMessageWindowMessage(
        IntPtr hwnd,
        uint message,
        IntPtr wParam,
        IntPtr lParam,
        UIntPtr id,
        UIntPtr referenceData)
    {
        switch (GetSessionEndAction(message, wParam, lParam))
        {
            case SessionEndAction.AgreeToEnd:
                LoggingService.Instance.Debug($"Session end queried (flags 0x{lParam.ToInt64():X}); agreeing and waiting for it to end.");
                // A nonzero reply agrees to the end. Returning here means Avalonia's handler never
                // sees the query.
                return new IntPtr(1);

            case SessionEndAction.AskIfUpdateMayClose:
                bool mayClose = canQuitForUpdate?.Invoke() ?? false;
                LoggingService.Instance.Debug($"Installer asked to close Scribe (flags 0x{lParam.ToInt64():X}); {(mayClose ? "agreeing" : "refusing")}.");
                // Zero refuses the close and the app keeps running. A missing callback also counts
                // as refusal.
                return new IntPtr(mayClose ? 1 : 0);

            case SessionEndAction.Quit:
                LoggingService.Instance.Debug($"Session ending (flags 0x{lParam.ToInt64():X}); quitting.");
                quit?.Invoke(false);
                // The app quits without DefSubclassProc, so Avalonia does not receive this
                // message.
                return IntPtr.Zero;

            case SessionEndAction.QuitIfUpdateMayClose:
                if (canQuitForUpdate?.Invoke() ?? false)
                {
                    LoggingService.Instance.Debug($"Installer is closing Scribe (flags 0x{lParam.ToInt64():X}); quitting for the update.");
                    quit?.Invoke(true);
                }

                // If the update may not close the app, the message is answered without quitting.
                return IntPtr.Zero;

            case SessionEndAction.StayOpen:
                LoggingService.Instance.Debug("Session end was cancelled; staying open.");
                return IntPtr.Zero;

            case SessionEndAction.Unsubclass:
                // The subclass is removed before the window goes away. The message then falls
                // through, so the next handler still receives WM_NCDESTROY.
                RemoveWindowSubclass(hwnd, subclassProc!, SubclassId);
                break;
        }

        // Every message not answered above goes to the next handler in the subclass chain.
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, EnumThreadWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(IntPtr hwnd, SubclassProc callback, UIntPtr id);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr hwnd, SubclassProc callback, UIntPtr id, UIntPtr referenceData);
}
