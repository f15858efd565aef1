/*
 * Builds a window icon from an image embedded in the executing assembly. It picks the first
 * resource whose name ends in a dot plus the filename, and returns null when nothing matches or
 * the image cannot be read.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System;
using System.Linq;
using System.Reflection;

namespace Scribe.Avalonia.Desktop.Extensions;

public static class WindowIconExtensions
{
    public static WindowIcon? LoadFromEmbeddedResource(string filename)
    {
        try
        {
            var name = Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(i => i.EndsWith($".{filename}"));
            if (name == null)
            {
                return null;
            }
            // The bitmap is built before the stream is disposed at the end of the method.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
            return new WindowIcon(new Bitmap(stream));
        }
        catch (Exception _)
        {
            return null;
        }
    }
}
