using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Scribe.Common.Windows.Utilities;

using Point = Scribe.Common.Models.Point;
using Rectangle = Scribe.Common.Models.Rectangle;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// Screenshots of a capture source as PNG: the screen or the application window, or for all
/// screens the monitor under the point.
/// </summary>
public class WindowsScreenCaptureService : IScreenCaptureService
{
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
            using var bitmap = CaptureScreen(bounds, size);

            return (Encode(bitmap), bounds);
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
    /// The source's bounds; all screens take the monitor under the point.
    /// </summary>
    internal virtual Rectangle GetCaptureBounds(CaptureSource captureSource, Point point) =>
        captureSource is ScreenCaptureSource { IsAllScreens: true } ? WindowUtilities.GetMonitorBounds(point) : captureSource.GetBounds();

    /// <summary>
    /// Copies the screen through GDI, scaled to the size.
    /// </summary>
    private static Bitmap CaptureScreen(Rectangle bounds, Dimension size)
    {
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);

        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, new Size(bounds.Width, bounds.Height), CopyPixelOperation.SourceCopy);
        }

        return size == bounds.Dimension ? bitmap : Scale(bitmap, size);
    }

    private static byte[] Encode(Bitmap bitmap)
    {
        using var stream = new PooledWriteStream();
        bitmap.Save(stream, ImageFormat.Png);

        return stream.ToByteArray();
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
}
