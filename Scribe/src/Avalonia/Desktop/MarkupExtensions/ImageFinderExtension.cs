/*
 * Lets markup name an embedded image by its file name and supplies the decoded bitmap, or null
 * when the image cannot be found or read.
 */
using Avalonia.Markup.Xaml;
using Scribe.Avalonia.Desktop.Extensions;
using System;

namespace Scribe.Avalonia.Desktop.MarkupExtensions;

public class ImageFinderExtension(string source) : MarkupExtension
{
    public string Source { get; } = source;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return BitmapExtensions.LoadFromEmbeddedResource(Source);
    }
}
