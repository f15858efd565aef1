using System.Runtime.InteropServices;
using Avalonia.Threading;
using Scribe.Common.Models.Capture;
using Scribe.Common.Services;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// The global input hook of Windows: low-level mouse and keyboard hooks (WH_MOUSE_LL,
/// WH_KEYBOARD_LL), installed on a thread of their own with its message loop when the
/// desktop_input_hook_dedicated_thread flag is on, else on the UI thread, whose loop Avalonia runs.
/// Windows calls the hooks on that thread, and the events are raised there; Windows drops a hook
/// that answers too slowly, so the handlers must return at once.
/// </summary>
public class WindowsInputHookService : IInputHookService
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x100;
    private const int WM_LBUTTONDOWN = 0x201;
    private const int WM_MBUTTONDOWN = 0x207;
    private const int WM_MOUSEMOVE = 0x200;
    private const int WM_MOUSEWHEEL = 0x20A;
    private const int WM_QUIT = 0x12;
    private const int WM_RBUTTONDOWN = 0x204;
    private const int WM_SYSKEYDOWN = 0x104;

    private readonly HookProc keyboardProc;
    private readonly HookProc mouseProc;
    private readonly object syncObject = new();
    private nint keyboardHook;
    private nint mouseHook;
    private uint hookThreadID;
    private int starts;

    public WindowsInputHookService()
    {
        // Kept in fields: Windows calls them for as long as the hooks are installed.
        keyboardProc = OnKeyboard;
        mouseProc = OnMouse;
    }

    private delegate nint HookProc(int code, nint message, nint data);

    public event Action<KeyboardEvent>? KeyPressed;

    public event Action<MouseEvent>? MouseMoved;

    public event Action<MouseEvent>? MousePressed;

    public event Action<MouseEvent, int>? MouseScrolled;

    public void Dispose()
    {
        lock (syncObject)
        {
            starts = 1;
        }

        Stop();
    }

    public void Start()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Global input hooks need Windows.");
        }

        lock (syncObject)
        {
            if (starts++ > 0)
            {
                return;
            }
        }

        if (ApplicationState.IsInputHookDedicatedThreadEnabled)
        {
            // Waits for the thread's id, which Stop needs to end its loop.
            using var ready = new ManualResetEventSlim();
            new Thread(() => RunHookThread(ready)) { IsBackground = true, Name = "Input hook" }.Start();
            ready.Wait();
        }
        else
        {
            Dispatcher.UIThread.Post(Install);
        }
    }

    public void Stop()
    {
        uint thread;

        lock (syncObject)
        {
            if (starts == 0 || --starts > 0)
            {
                return;
            }

            thread = hookThreadID;
            hookThreadID = 0;
        }

        if (thread != 0)
        {
            PostThreadMessage(thread, WM_QUIT, 0, 0);
        }
        else
        {
            Dispatcher.UIThread.Post(Uninstall);
        }
    }

    /// <summary>
    /// The key's name: letters and digits as themselves, the keys that type nothing by name.
    /// </summary>
    internal static string GetKeyName(uint key) => key switch
    {
        >= 0x30 and <= 0x5A => ((char)key).ToString(),
        >= 0x70 and <= 0x87 => $"F{key - 0x6F}",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x1B => "Escape",
        0x20 => "Space",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x2D => "Insert",
        0x2E => "Delete",
        _ => $"0x{key:X2}"
    };

    /// <summary>
    /// Shift, Ctrl, Alt and the Windows keys only change the keys pressed with them.
    /// </summary>
    internal static bool IsModifierKey(uint key) => key is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG message, nint window, uint first, uint last);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, nint processID);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, int message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int type, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint key, uint scanCode, byte[] keyState, char[] text, int size, uint flags, nint layout);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    private static bool IsDown(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    /// <summary>
    /// What the key types in the foreground window's keyboard layout with the modifiers held now;
    /// null for keys that type nothing, such as Enter or arrows.
    /// </summary>
    private static string? GetText(KBDLLHOOKSTRUCT key)
    {
        var state = new byte[256];
        state[0x10] = (byte)(IsDown(0x10) ? 0x80 : 0);
        state[0x11] = (byte)(IsDown(0x11) ? 0x80 : 0);
        state[0x12] = (byte)(IsDown(0x12) ? 0x80 : 0);
        state[0x14] = (byte)(GetKeyState(0x14) & 1);
        var text = new char[8];
        // Flag 4 leaves the keyboard state alone, so a dead key still works in the application.
        var count = ToUnicodeEx(key.vkCode, key.scanCode, state, text, text.Length, 4, GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), 0)));

        return count > 0 && text[0] >= ' ' ? new string(text, 0, count) : null;
    }

    private void Install()
    {
        var module = GetModuleHandle(null);
        mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
        keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, keyboardProc, module, 0);

        if (mouseHook == 0 || keyboardHook == 0)
        {
            LoggingService.Instance.Warning($"The input hooks were not installed (error {Marshal.GetLastWin32Error()}).");
        }
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        if (code >= 0 && message is WM_KEYDOWN or WM_SYSKEYDOWN)
        {
            var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(data);

            if (!IsModifierKey(key.vkCode))
            {
                Raise(() => KeyPressed?.Invoke(new KeyboardEvent
                {
                    Key = GetKeyName(key.vkCode),
                    Modifiers = KeyboardEventModifiers.WindowsModifiers(IsDown(0x12), IsDown(0x11), IsDown(0x10), IsDown(0x5B) || IsDown(0x5C)),
                    Text = GetText(key),
                    Timestamp = SystemService.Instance.CurrentTimestamp
                }));
            }
        }

        return CallNextHookEx(keyboardHook, code, message, data);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            var mouse = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(data);
            var timestamp = SystemService.Instance.CurrentTimestamp;
            var button = message == WM_RBUTTONDOWN ? MouseButton.Right : message == WM_MBUTTONDOWN ? MouseButton.Middle : MouseButton.Left;
            var e = new MouseEvent(mouse.x, mouse.y, button, timestamp);

            switch ((int)message)
            {
                case WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN:
                    Raise(() => MousePressed?.Invoke(e));
                    break;
                case WM_MOUSEWHEEL:
                    // The high word is the signed distance, 120 a notch.
                    Raise(() => MouseScrolled?.Invoke(e, (short)(mouse.mouseData >> 16) / 120));
                    break;
                case WM_MOUSEMOVE:
                    Raise(() => MouseMoved?.Invoke(e));
                    break;
            }
        }

        return CallNextHookEx(mouseHook, code, message, data);
    }

    /// <summary>
    /// A handler's failure must not leave the hook without an answer.
    /// </summary>
    private static void Raise(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("An input handler failed.", exception);
        }
    }

    private void RunHookThread(ManualResetEventSlim ready)
    {
        lock (syncObject)
        {
            hookThreadID = GetCurrentThreadId();
        }

        ready.Set();
        Install();

        while (GetMessage(out _, 0, 0, 0) > 0)
        {
        }

        Uninstall();
    }

    private void Uninstall()
    {
        if (mouseHook != 0)
        {
            UnhookWindowsHookEx(mouseHook);
        }

        if (keyboardHook != 0)
        {
            UnhookWindowsHookEx(keyboardHook);
        }

        mouseHook = 0;
        keyboardHook = 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint extraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint window;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int x;
        public int y;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint extraInfo;
    }
}
