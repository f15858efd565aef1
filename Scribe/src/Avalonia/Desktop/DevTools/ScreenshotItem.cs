/*
 * Holds a bitmap with its kind, description, bundle and creation time, and frees the bitmap when
 * the item is disposed.
 */
using Avalonia.Media.Imaging;

namespace Scribe.Avalonia.Desktop.DevTools;

public class ScreenshotItem : IDisposable
{
    public string Kind { get; }
    public string Description { get; }
    public string Bundle { get; }
    public Bitmap Image { get; }
    public string Time { get; }
    
    /// <summary>
    /// Time is the local clock at construction in 24-hour form, such as 14:05:09.
    /// </summary>
    public ScreenshotItem(Bitmap image, string kind, string description, string bundle) { Image = image; Kind = kind; Description = description; Bundle = bundle; Time = DateTime.Now.ToString("HH:mm:ss"); }
    public void Dispose() => Image?.Dispose();
}
