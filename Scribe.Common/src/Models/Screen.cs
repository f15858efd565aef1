using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Scribe.Common.Models;

/// <summary>
/// A monitor, in physical pixels.
/// </summary>
public class Screen
{
    public Rectangle Bounds { get; init; }

    public string Name { get; init; }

    /// <summary>
    /// Physical pixels per logical pixel, 1 at 100 % scaling.
    /// </summary>
    public float Scaling { get; init; } = 1;

    public Rectangle WorkingArea { get; init; }

    /// <summary>
    /// The monitors as the windowing system reports them through any open window; empty before
    /// the first window exists.
    /// </summary>
    public static Screen[] Screens
    {
        get
        {
            var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault();
            var screens = window?.Screens?.All;

            return screens == null
                ? []
                : screens.Select((screen, index) => new Screen
                {
                    Bounds = ToRectangle(screen.Bounds),
                    Name = screen.DisplayName ?? $"Screen {index + 1}",
                    Scaling = (float)screen.Scaling,
                    WorkingArea = ToRectangle(screen.WorkingArea)
                }).ToArray();
        }
    }

    private static Rectangle ToRectangle(PixelRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);
}
