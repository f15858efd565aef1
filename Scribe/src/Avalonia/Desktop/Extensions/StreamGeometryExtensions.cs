/*
 * Fetches an icon geometry from the application's resources by key, returning null when there is
 * no application, no such key, a value of another type, or an exception.
 */
using Avalonia;
using Avalonia.Media;
using System;

namespace Scribe.Avalonia.Desktop.Extensions;

public static class StreamGeometryExtensions
{
    public static StreamGeometry? GetIcon(string key)
    {
        object? result = null;
        try
        {
            if (Application.Current?.TryGetResource(key, null, out result) ?? false)
            {
                return result as StreamGeometry;
            }
        }
        catch (Exception _)
        {
        }
        return null;
    }
}
