using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Scribe.Common.Services;
using Scribe.Common.Utilities;

namespace Scribe.Avalonia.Desktop.Behaviors;

/// <summary>
/// Shows the picture at a web address in its Image. Each address is downloaded once per run; with
/// HideWhenMissing the image is hidden while it has no picture (no address yet, a download that
/// failed, or bytes that are no picture).
/// </summary>
public class WebImageBehavior : Behavior
{
    public static readonly StyledProperty<bool> HideWhenMissingProperty = AvaloniaProperty.Register<WebImageBehavior, bool>(nameof(HideWhenMissing));

    public static readonly StyledProperty<string?> UrlProperty = AvaloniaProperty.Register<WebImageBehavior, string?>(nameof(Url));

    private static readonly ConcurrentDictionary<string, Lazy<Task<Bitmap?>>> Downloads = new();
    private static readonly HttpClient Client = HttpClientUtilities.CreateClientWithProxy("WebImage");

    public bool HideWhenMissing
    {
        get => GetValue(HideWhenMissingProperty);
        set => SetValue(HideWhenMissingProperty, value);
    }

    public string? Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    protected override void OnAttached() => Load();

    protected override void OnDetaching()
    {
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == UrlProperty || change.Property == HideWhenMissingProperty)
        {
            Load();
        }
    }

    private static async Task<Bitmap?> DownloadAsync(string url)
    {
        try
        {
            return new Bitmap(new MemoryStream(await Client.GetByteArrayAsync(url)));
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Debug($"No picture at {url}.", exception);

            return null;
        }
    }

    private async void Load()
    {
        if (AssociatedObject is not Image image)
        {
            return;
        }

        var url = Url;
        image.Source = null;
        image.IsVisible = !HideWhenMissing;

        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        var bitmap = await Downloads.GetOrAdd(url, _ => new Lazy<Task<Bitmap?>>(() => DownloadAsync(url))).Value;

        // A newer address may have been set while this one downloaded.
        if (url == Url)
        {
            image.Source = bitmap;
            image.IsVisible = bitmap != null || !HideWhenMissing;
        }
    }
}
