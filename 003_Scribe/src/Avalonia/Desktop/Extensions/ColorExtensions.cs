using Avalonia;
using Avalonia.Media;

namespace Scribe.Avalonia.Desktop;

/// <summary>
/// Brushes for the application resources.
/// </summary>
public static class ColorExtensions
{
    /// <summary>
    /// A brush of the named colour resource, or of the given colour when the resource is not found.
    /// </summary>
    public static T ToBrushUsingNamedResource<T>(this uint fallback, string key) where T : class, IBrush
    {
        var color = Application.Current?.TryGetResource(key, null, out var value) == true && value is Color named
            ? named
            : Color.FromUInt32(fallback);

        return (T)(IBrush)new SolidColorBrush(color);
    }

    public static T ToBrushUsingNamedResource<T>(this Color fallback, string key) where T : class, IBrush =>
        fallback.ToUInt32().ToBrushUsingNamedResource<T>(key);

    public static ISolidColorBrush ToSolidColorBrush(this Color color) => new SolidColorBrush(color);

    public static ISolidColorBrush ToTranslucentBrush(this ISolidColorBrush brush, double opacity) =>
        new SolidColorBrush(brush.Color, brush.Opacity * opacity);
}
