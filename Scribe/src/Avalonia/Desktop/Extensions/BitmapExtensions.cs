/*
 * Turns raw bytes, or an image embedded in the executing assembly, into an Avalonia bitmap, and
 * gives null rather than throwing when the input is missing or cannot be read.
 */
using Avalonia.Media.Imaging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Scribe.Avalonia.Desktop.Extensions;

public static class BitmapExtensions
{
    public static Bitmap? ConvertFromBytes(this byte[] buffer)
    {
        if (buffer == null)
        {
            return null;
        }
        try
        {
            using var stream = new MemoryStream(buffer);
            return new Bitmap(stream);
        }
        catch (Exception _)
        {
            // Undecodable data gives no bitmap, as its callers expect.
            return null;
        }
    }

    public static Bitmap? LoadFromEmbeddedResource(this string filename)
    {
        try
        {
            // The first manifest name ending in a dot plus the filename wins, so "logo.png"
            // matches "Some.Assets.logo.png"; a bare filename with no dot before it does not
            // match.
            var name = Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(i => i.EndsWith($".{filename}"));
            if (name == null)
            {
                return null;
            }
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
            return new Bitmap(stream);
        }
        catch (Exception _)
        {
            return null;
        }
    }
}
