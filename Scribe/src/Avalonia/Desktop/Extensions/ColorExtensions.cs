using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Scribe.Avalonia.Desktop;

/// <summary>
/// Brushes for the application resources.
/// </summary>
public static class ColorExtensions
{
    private static readonly List<(SolidColorBrush Brush, string Key)> Unresolved = [];

    /// <summary>
    /// A brush of the named colour resource. Until the resource is there (the application's
    /// resources name it in the same dictionary) the brush has the given colour, and takes the
    /// named one once the application's resources change.
    /// </summary>
    public static T ToBrushUsingNamedResource<T>(this uint fallback, string key) where T : class, IBrush
    {
        var brush = new SolidColorBrush(Color.FromUInt32(fallback));

        if (TryGetColor(key, out var color))
        {
            brush.Color = color;
        }
        else
        {
            Follow(brush, key);
        }

        return (T)(IBrush)brush;
    }

    public static T ToBrushUsingNamedResource<T>(this Color fallback, string key) where T : class, IBrush =>
        fallback.ToUInt32().ToBrushUsingNamedResource<T>(key);

    public static ISolidColorBrush ToSolidColorBrush(this Color color) => new SolidColorBrush(color);

    public static ISolidColorBrush ToTranslucentBrush(this ISolidColorBrush brush, double opacity)
    {
        var translucent = new SolidColorBrush(brush.Color, brush.Opacity * opacity);

        if (Unresolved.FirstOrDefault(i => i.Brush == brush).Key is { } key)
        {
            Follow(translucent, key);
        }

        return translucent;
    }

    private static void Follow(SolidColorBrush brush, string key)
    {
        if (Application.Current is not { } application)
        {
            return;
        }

        if (Unresolved.Count == 0)
        {
            application.ResourcesChanged += OnResourcesChanged;
        }

        Unresolved.Add((brush, key));
    }

    private static void OnResourcesChanged(object? sender, ResourcesChangedEventArgs e)
    {
        foreach (var (brush, key) in Unresolved.ToList())
        {
            if (TryGetColor(key, out var color))
            {
                brush.Color = color;
                Unresolved.Remove((brush, key));
            }
        }

        if (Unresolved.Count == 0 && sender is Application application)
        {
            application.ResourcesChanged -= OnResourcesChanged;
        }
    }

    private static bool TryGetColor(string key, out Color color)
    {
        color = default;

        if (Application.Current?.TryGetResource(key, null, out var value) == true && value is Color named)
        {
            color = named;
            return true;
        }

        return false;
    }
}
