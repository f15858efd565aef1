using System.Runtime.InteropServices;
using System.Text;

namespace Scribe.Common.Windows.Utilities;

internal class ClipboardUtilities
{
    public const uint GMEM_MOVEABLE = 0x0002;
    public const uint CF_UNICODETEXT = 13;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalFree(IntPtr hMem);

    /// <summary>
    /// Replaces the clipboard contents with the text as CF_UNICODETEXT; throws
    /// InvalidOperationException on any failed step, and the clipboard is always closed.
    /// </summary>
    internal static void SetClipboardText(string text)
    {
        if (!OpenClipboard(IntPtr.Zero))
        {
            throw new InvalidOperationException("Could not open clipboard");
        }

        try
        {
            // The clipboard must be open and emptied before SetClipboardData gives this process
            // ownership of the new data.
            if (!EmptyClipboard())
            {
                throw new InvalidOperationException("Could not empty clipboard");
            }

            // UTF-16 needs two bytes per char plus a two-byte terminator, e.g. "hi" needs 6 bytes.
            IntPtr globalMem = GlobalAlloc(GMEM_MOVEABLE, (nuint)((text.Length + 1) * 2));
            if (globalMem == IntPtr.Zero)
            {
                throw new InvalidOperationException("Could not allocate memory");
            }

            try
            {
                IntPtr lockedMem = GlobalLock(globalMem);
                if (lockedMem == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Could not lock memory");
                }

                try
                {
                    byte[] textBytes = Encoding.Unicode.GetBytes(text + '\0');
                    Marshal.Copy(textBytes, 0, lockedMem, textBytes.Length);
                }
                finally
                {
                    // The block must be unlocked before it is handed to the clipboard.
                    GlobalUnlock(globalMem);
                }

                if (SetClipboardData(CF_UNICODETEXT, globalMem) == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Could not set clipboard data");
                }

                // After a successful SetClipboardData the system owns the memory, so clearing the
                // handle stops the finally block from freeing it.
                globalMem = IntPtr.Zero; // Ownership transferred to clipboard
            }
            finally
            {
                if (globalMem != IntPtr.Zero)
                {
                    GlobalFree(globalMem);
                }
            }
        }
        finally
        {
            CloseClipboard();
        }
    }
}
