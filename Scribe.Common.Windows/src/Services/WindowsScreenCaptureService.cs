using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Scribe.Common.Windows.Utilities;
using Vortice;
using Vortice.DXGI;

using Point = Scribe.Common.Models.Point;
using Rectangle = Scribe.Common.Models.Rectangle;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// Screenshots of a capture source as PNG: the screen, the application window, or for all screens
/// the monitor under the point. DXGI desktop duplication takes them when its flag is on (GDI
/// otherwise, and whenever DXGI fails). In an application's screenshot, other programs' windows in
/// front of it are replaced by the window's own picture, or blacked out when it can't be drawn.
/// Downscaled screenshots are JPEG.
/// </summary>
public class WindowsScreenCaptureService : IScreenCaptureService, IDisposable
{
    private const uint QDC_ONLY_ACTIVE_PATHS = 2;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL = 11;

    /// <summary>
    /// One device per adapter; a device is used by one capture at a time.
    /// </summary>
    private readonly Dictionary<Luid, DxgiCaptureDevice> devices = [];

    public void Dispose()
    {
        lock (devices)
        {
            foreach (var device in devices.Values)
            {
                device.Dispose();
            }

            devices.Clear();
        }
    }

    public (byte[] Screenshot, Rectangle Bounds) GetImmediateScreenshot(Point point, CaptureSource captureSource, long timestamp, bool isDownscaled)
    {
        var bounds = Rectangle.Empty;

        try
        {
            bounds = GetCaptureBounds(captureSource, point);
            if (bounds.IsEmpty)
            {
                return ([], bounds);
            }

            var size = isDownscaled
                ? GetDownscaledSize(bounds.Dimension, new Dimension(ApplicationState.ClientControl.DownscaledWidth, ApplicationState.ClientControl.DownscaledHeight))
                : bounds.Dimension;
            var window = captureSource is ApplicationCaptureSource { ApplicationAbstraction: WindowsApplication application } && ApplicationState.ClientControl.IsCoveredWindowCaptureEnabled
                ? application.Handle
                : nint.Zero;
            (List<CoveredWindowUtilities.CoveringWindow> Covering, List<nint> Popups)? covering = window == nint.Zero ? null : CoveredWindowUtilities.FindWindowsInFront(window);

            // A window that gets repaired is captured at full size and scaled afterwards.
            var bitmap = Capture(bounds, covering is { Covering.Count: > 0 } ? bounds.Dimension : size);
            if (covering is { Covering.Count: > 0 } found)
            {
                Repair(bitmap, window, bounds, found.Covering, found.Popups);
                bitmap = bitmap.Size.Width == size.Width && bitmap.Size.Height == size.Height ? bitmap : Scale(bitmap, size);
            }

            using (bitmap)
            {
                return (Encode(bitmap, isDownscaled), bounds);
            }
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning($"Could not take the screenshot of {captureSource?.GetName()} at {timestamp}.", exception);

            return ([], bounds);
        }
    }

    /// <summary>
    /// The size that fits within the maximum with the aspect ratio kept; never larger than the
    /// original. Example: 3840x2160 within 1920x1080 gives 1920x1080, and 1000x3000 gives 360x1080.
    /// </summary>
    internal static Dimension GetDownscaledSize(Dimension size, Dimension maximum)
    {
        if (maximum.Width <= 0 || maximum.Height <= 0 || (size.Width <= maximum.Width && size.Height <= maximum.Height))
        {
            return size;
        }

        var scale = Math.Min((double)maximum.Width / size.Width, (double)maximum.Height / size.Height);

        return new Dimension(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
    }

    /// <summary>
    /// The HDR desktop's value of SDR white is the white level over 1000 (1000 is 80 nits), so
    /// scaling by the inverse brings SDR content back to 0..1. Example: 2500 (200 nits) gives 0.4.
    /// </summary>
    internal static float GetSdrWhiteScale(uint sdrWhiteLevel) => sdrWhiteLevel == 0 ? 1 : 1000f / sdrWhiteLevel;

    private static Rectangle GetCaptureBounds(CaptureSource captureSource, Point point) =>
        captureSource is ScreenCaptureSource { IsAllScreens: true } ? WindowUtilities.GetMonitorBounds(point) : captureSource.GetBounds();

    private static Bitmap CaptureWithGdi(Rectangle bounds, Dimension size)
    {
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);

        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, new Size(bounds.Width, bounds.Height), CopyPixelOperation.SourceCopy);
        }

        return size == bounds.Dimension ? bitmap : Scale(bitmap, size);
    }

    /// <summary>
    /// PNG; a downscaled screenshot, which workflow mapping uploads, is a JPEG of the client-control
    /// quality.
    /// </summary>
    private static byte[] Encode(Bitmap bitmap, bool isDownscaled)
    {
        using var stream = new PooledWriteStream();

        if (isDownscaled)
        {
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)ApplicationState.ClientControl.ScreenshotQuality);
            bitmap.Save(stream, ImageCodecInfo.GetImageEncoders().First(i => i.FormatID == ImageFormat.Jpeg.Guid), parameters);
        }
        else
        {
            bitmap.Save(stream, ImageFormat.Png);
        }

        return stream.ToByteArray();
    }

    /// <summary>
    /// The SDR white level that Windows applies to the monitor with the GDI device name, through
    /// the display configuration; 0 when it can't be read.
    /// </summary>
    private static uint GetSdrWhiteLevel(string deviceName)
    {
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var pathCount, out var modeCount) != 0)
        {
            return 0;
        }

        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, nint.Zero) != 0)
        {
            return 0;
        }

        foreach (var path in paths.Take((int)pathCount))
        {
            var source = new DISPLAYCONFIG_SOURCE_DEVICE_NAME { header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(), path.sourceAdapterId, path.sourceId) };
            if (DisplayConfigGetDeviceInfo(ref source) != 0 || source.viewGdiDeviceName != deviceName)
            {
                continue;
            }

            var white = new DISPLAYCONFIG_SDR_WHITE_LEVEL { header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL, Marshal.SizeOf<DISPLAYCONFIG_SDR_WHITE_LEVEL>(), path.targetAdapterId, path.targetId) };

            return DisplayConfigGetDeviceInfo(ref white) == 0 ? white.SDRWhiteLevel : 0;
        }

        return 0;
    }

    private static DISPLAYCONFIG_DEVICE_INFO_HEADER Header(int type, int size, long adapterId, uint id) => new() { type = type, size = size, adapterId = adapterId, id = id };

    private static bool IsHdr(IDXGIOutput output)
    {
        try
        {
            using var output6 = output.QueryInterface<IDXGIOutput6>();

            return output6.Description1.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020;
        }
        catch (Exception)
        {
            // Outputs before IDXGIOutput6 are never HDR.
            return false;
        }
    }

    /// <summary>
    /// Replaces the part of the window's screenshot that other programs' windows cover with the
    /// window's own picture, or blacks it out when that can't be had in time; each covering window
    /// is reported once.
    /// </summary>
    private static void Repair(Bitmap screenshot, nint window, Rectangle bounds, List<CoveredWindowUtilities.CoveringWindow> covering, List<nint> popups)
    {
        var stopwatch = Stopwatch.StartNew();
        var area = new Rectangle(0, 0, screenshot.Width, screenshot.Height);
        var (image, outcome) = CoveredWindowUtilities.CaptureWindow(window, area, popups, TimeSpan.FromMilliseconds(ApplicationState.ClientControl.CoveredWindowCaptureTimeout));

        using (image)
        {
            if (image != null)
            {
                CoveredWindowUtilities.Patch(screenshot, image, area);
            }
            else
            {
                foreach (var cover in covering)
                {
                    CoveredWindowUtilities.BlackOut(screenshot, cover.Bounds.ClipTo(bounds).Translate(-bounds.X, -bounds.Y));
                }
            }
        }

        CoveredWindowUtilities.ReportCoveredWindows(covering, outcome ?? CoveredWindowUtilities.CoveredWindowOutcome.Patched, stopwatch.Elapsed);
    }

    /// <summary>
    /// The bitmap scaled to the size, disposing it.
    /// </summary>
    private static Bitmap Scale(Bitmap image, Dimension size)
    {
        using (image)
        {
            var scaled = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb);
            using var graphics = Graphics.FromImage(scaled);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(image, 0, 0, size.Width, size.Height);

            return scaled;
        }
    }

    private Bitmap Capture(Rectangle bounds, Dimension size)
    {
        if (ApplicationState.IsDxgiScreenCaptureEnabled)
        {
            try
            {
                if (CaptureWithDxgi(bounds, size) is { } bitmap)
                {
                    return bitmap;
                }

                LoggingService.Instance.Debug("No DXGI frame arrived in time; capturing through GDI.");
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Warning("DXGI capture failed; capturing through GDI.", exception);
            }
        }

        return CaptureWithGdi(bounds, size);
    }

    /// <summary>
    /// Duplicates the monitor that holds the middle of the bounds. Null when no frame arrived or no
    /// monitor holds it.
    /// </summary>
    private Bitmap? CaptureWithDxgi(Rectangle bounds, Dimension size)
    {
        var middle = bounds.GetCenter();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
        {
            using (adapter)
            {
                for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
                {
                    using (output)
                    {
                        var description = output.Description;
                        RawRect desktop = description.DesktopCoordinates;
                        var monitor = new Rectangle(desktop.Left, desktop.Top, desktop.Right - desktop.Left, desktop.Bottom - desktop.Top);
                        if (!monitor.Contains(middle))
                        {
                            continue;
                        }

                        var isHdr = IsHdr(output);
                        var sdrWhiteScale = isHdr ? GetSdrWhiteScale(GetSdrWhiteLevel(description.DeviceName)) : 1;

                        lock (devices)
                        {
                            var luid = adapter.Description1.Luid;
                            if (!devices.TryGetValue(luid, out var device) || device.IsLost)
                            {
                                device?.Dispose();
                                device = devices[luid] = new DxgiCaptureDevice(adapter);
                            }

                            return device.Capture(output, monitor, bounds, size, isHdr, sdrWhiteScale);
                        }
                    }
                }
            }
        }

        return null;
    }

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SDR_WHITE_LEVEL request);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] DISPLAYCONFIG_PATH_INFO[] paths, ref uint modeCount, [Out] DISPLAYCONFIG_MODE_INFO[] modes, nint topologyID);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public int type;
        public int size;
        public long adapterId;
        public uint id;
    }

    /// <summary>
    /// The source and target halves of a path, with the fields this reads named and the rest
    /// kept for the 72-byte layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public long sourceAdapterId;
        public uint sourceId;
        private readonly uint sourceModeInfoIdx;
        private readonly uint sourceStatusFlags;
        public long targetAdapterId;
        public uint targetId;
        private readonly uint targetModeInfoIdx;
        private readonly uint outputTechnology;
        private readonly uint rotation;
        private readonly uint scaling;
        private readonly uint refreshRateNumerator;
        private readonly uint refreshRateDenominator;
        private readonly uint scanLineOrdering;
        private readonly int targetAvailable;
        private readonly uint targetStatusFlags;
        private readonly uint flags;
    }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        private readonly uint infoType;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct DISPLAYCONFIG_SDR_WHITE_LEVEL
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint SDRWhiteLevel;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }
}
