using System.Drawing.Imaging;
using Scribe.Common.Models;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// A top-level window of a running application, read live through its handle.
/// </summary>
public class WindowsApplication(nint handle, string name) : IApplicationAbstraction
{
    private byte[]? icon;

    public Rectangle Bounds => WindowUtilities.GetWindowBounds(Handle);

    public nint Handle { get; } = handle;

    /// <summary>
    /// The icon of the window's executable as PNG, or null when it can't be read.
    /// </summary>
    public byte[] Icon => icon ??= ReadIcon();

    public bool IsMaximized => WindowUtilities.IsZoomed(Handle);

    public bool IsMinimized => WindowUtilities.IsIconic(Handle);

    public string Name { get; } = name;

    public void Dispose()
    {
    }

    public bool IsInBounds(Point point) => Bounds.Contains(point);

    private byte[]? ReadIcon()
    {
        try
        {
            using var process = WindowUtilities.GetProcess(Handle);
            using var associated = process?.MainModule?.FileName is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null;
            if (associated == null)
            {
                return null;
            }

            using var bitmap = associated.ToBitmap();
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);

            return stream.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
