using System;
using System.Runtime.InteropServices;
using Scribe.Common.Services;

namespace Scribe.Common.Windows.Utilities;

internal static class OperatingSystemUtilities
{
    /// <summary>
    /// Returns -1 when the version cannot be read, so callers must handle a negative result.
    /// </summary>
    internal static int GetBuildNumber()
    {
        try
        {
            // Windows 11's version 21H2 and higher all report
            // the version of Windows 10 instead. The build
            // number allows us to tell it apart.

            // Use RtlGetVersion rather than GetVersionExW, which
            // lies about the Windows version unless the
            // executable is manifested.

            OSVERSIONINFOEX versionInfo = new OSVERSIONINFOEX();
            // The size field must be set before the call so the function knows which structure
            // layout it was given.
            versionInfo.dwOSVersionInfoSize = Marshal.SizeOf(versionInfo);

            RtlGetVersion(ref versionInfo);

            return versionInfo.dwBuildNumber;
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Error("Could not get build number.", exception: exception);
        }

        return -1;
    }

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

    // https://docs.microsoft.com/en-us/windows/win32/api/winnt/ns-winnt-osversioninfoexa
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OSVERSIONINFOEX
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        /// <summary>
        /// Fixed at 128 characters to match the native structure; changing it shifts every field
        /// after it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public ushort wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }
}
