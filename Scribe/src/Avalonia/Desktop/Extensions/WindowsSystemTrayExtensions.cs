/*
 * Renders the Windows tray icons with SkiaSharp into 64-pixel PNGs and wraps them as Avalonia
 * WindowIcons. The idle icon recolors a bundled white logomark with a theme-dependent slate color,
 * and falls back to an embedded logo if that asset can't be loaded. The paused and recording icons
 * draw SVG path data read from application resources in a brand color. Colors and path data are
 * looked up in Application.Current resources for the current theme variant, so each icon reflects
 * the theme at the moment it is created.
 */
using System;
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

using SkiaSharp;

namespace Scribe.Avalonia.Desktop.Extensions;

internal static class WindowsSystemTrayExtensions
{
    /// <summary>
    /// View boxes give the coordinate extent of each path's data, so DrawPath can scale that data
    /// to fit the bitmap.
    /// </summary>
    private static readonly SKRect FaSquareViewBox = new(0f, 0f, 512f, 512f);
    private static readonly SKRect FaPauseViewBox = new(0f, 0f, 320f, 512f);
    private const int RenderSize = 64;

    internal static WindowIcon CreateIdleIcon()
    {
        byte[]? imageBytes = CreateIdleIconBytes();

        if (imageBytes is null)
        {
            return WindowIconExtensions.LoadFromEmbeddedResource("Logo.png");
        }

        using var stream = new MemoryStream(imageBytes);

        return new WindowIcon(new Bitmap(stream));
    }

    internal static byte[]? CreateIdleIconBytes(int size = RenderSize)
    {
        using var source = LoadAvaloniaPng("avares://Scribe/Resources/Scribe Logomark_White.png");

        if (source is null)
        {
            return null;
        }

        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);

        // The canvas starts fully transparent, so pixels outside the logo stay see-through in the
        // tray.
        canvas.Clear(SKColors.Transparent);

        var themeVariant = Application.Current?.ActualThemeVariant;
        var color = GetColor(themeVariant == ThemeVariant.Dark ? "Slate50Color" : "Slate950Color", themeVariant);

        // The SrcIn blend replaces every pixel's color with the theme color while keeping the
        // source alpha, turning the white logomark into a solid silhouette in that color.
        using var paint = new SKPaint
        {
            ColorFilter = SKColorFilter.CreateBlendMode(color, SKBlendMode.SrcIn),
            IsAntialias = true,
            FilterQuality = SKFilterQuality.High,
        };

        // At size 64, padding is 4 and drawSize is 56; a 200×100 source scales by min(0.28,
        // 0.56)=0.28 to 56×28 and is drawn at offset (4, 18), which centers it.
        var padding = size / 16.0f;
        var drawSize = size - (padding * 2.0f);
        var scale = Math.Min(drawSize / source.Width, drawSize / source.Height);
        var drawWidth = source.Width * scale;
        var drawHeight = source.Height * scale;
        var offsetX = (size - drawWidth) / 2.0f;
        var offsetY = (size - drawHeight) / 2.0f;

        canvas.DrawBitmap(
            source,
            new SKRect(offsetX, offsetY, offsetX + drawWidth, offsetY + drawHeight),
            paint);

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);

        return data.ToArray();
    }

    internal static WindowIcon CreatePausedIcon() => CreateIcon(
        GetStringResource("WinTrayPauseIconPathData"),
        FaPauseViewBox,
        padding: 4.0f,
        alpha: 1f,
        evenOdd: false);

    /// <summary>
    /// This differs from CreateRecordingIcon only in its 0.3 alpha.
    /// </summary>
    internal static WindowIcon CreateRecordingFlashIcon() => CreateIcon(
        GetStringResource("WinTrayRecordingIconPathData"),
        FaSquareViewBox,
        padding: 4.0f,
        alpha: 0.3f,
        evenOdd: true);

    internal static WindowIcon CreateRecordingIcon() => CreateIcon(
        GetStringResource("WinTrayRecordingIconPathData"),
        FaSquareViewBox,
        padding: 4.0f,
        alpha: 1f,
        evenOdd: true);

    private static WindowIcon CreateIcon(string pathData, SKRect viewBox, float padding, float alpha, bool evenOdd)
    {
        using var bitmap = new SKBitmap(RenderSize, RenderSize, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);

        canvas.Clear(SKColors.Transparent);
        DrawPath(canvas, pathData, viewBox, padding, alpha, evenOdd);

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());

        return new WindowIcon(new Bitmap(stream));
    }

    private static void DrawPath(SKCanvas canvas, string pathData, SKRect viewBox, float padding, float alpha, bool evenOdd)
    {
        // The scale fits the larger view-box side into RenderSize minus padding on both sides. For
        // the 320×512 pause box with padding 4, scale = min(56/320, 56/512) = 0.109375, so the
        // width becomes 35 and offsetX = (64 - 35)/2 = 14.5.
        var scale = MathF.Min(
            (RenderSize - (padding * 2f)) / viewBox.Width,
            (RenderSize - (padding * 2f)) / viewBox.Height);

        var offsetX = (-viewBox.Left * scale) + ((RenderSize - (viewBox.Width * scale)) / 2f);
        var offsetY = (-viewBox.Top * scale) + ((RenderSize - (viewBox.Height * scale)) / 2f);

        using var paint = CreatePaint(Application.Current?.ActualThemeVariant, alpha);

        // Save and Restore bracket the matrix change so the transform doesn't carry over to later
        // drawing on this canvas.
        canvas.Save();
        canvas.SetMatrix(SKMatrix.CreateScaleTranslation(scale, scale, offsetX, offsetY));

        using var path = SKPath.ParseSvgPathData(pathData);

        if (evenOdd)
        {
            // With an even-odd fill, enclosed subpaths render as holes instead of being filled
            // solid.
            path.FillType = SKPathFillType.EvenOdd;
        }

        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    private static string GetStringResource(string key)
    {
        if (Application.Current?.TryGetResource(key, null, out var resource) == true && resource is string stringValue)
        {
            return stringValue;
        }

        // A missing or non-string resource yields an empty string instead of an exception.
        return string.Empty;
    }

    private static SKPaint CreatePaint(ThemeVariant? themeVariant, float alpha)
    {
        // Alpha in the range 0 to 1 maps to a byte by truncation; 0.3 gives 76.5, which becomes
        // 76.
        var color = GetColor(themeVariant == ThemeVariant.Dark ? "Brand400Color" : "Brand600Color", themeVariant)
            .WithAlpha((byte)(255f * alpha));

        return new SKPaint
        {
            Color = color,
            IsAntialias = true,
        };
    }

    private static SKBitmap? LoadAvaloniaPng(string uri)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(uri));

            return SKBitmap.Decode(stream);
        }
        catch
        {
            return null;
        }
    }

    private static SKColor GetColor(string resourceKey, ThemeVariant? themeVariant)
    {
        if (Application.Current?.TryGetResource(resourceKey, themeVariant, out var resource) == true
            && resource is Color color)
        {
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        // A missing or non-Color resource gives fully transparent, so that icon draws invisibly
        // instead of failing.
        return SKColors.Transparent;
    }
}
