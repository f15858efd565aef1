using Avalonia;
using Avalonia.Controls;

namespace Scribe.Common.Extensions;

public static class WindowExtensions
{
    /// <summary>
    /// Puts the window in the bottom-right corner of the working area of the screen that shows
    /// relativeTo (the primary screen when it shows on none), lifted by yOffset device-independent
    /// units.
    /// </summary>
    public static void PlaceWindowAtBottomRightOfScreen(this Window window, Window relativeTo, int yOffset)
    {
        var screen = relativeTo?.Screens.ScreenFromWindow(relativeTo) ?? window.Screens.Primary;

        if (screen == null)
        {
            return;
        }

        var scaling = screen.Scaling;
        var size = window.Bounds.Size is { Width: > 0, Height: > 0 } bounds ? bounds : new Size(window.Width, window.Height);
        var area = screen.WorkingArea;

        window.Position = new PixelPoint(
            area.Right - (int)(size.Width * scaling),
            area.Bottom - (int)((size.Height + yOffset) * scaling));
    }
}
