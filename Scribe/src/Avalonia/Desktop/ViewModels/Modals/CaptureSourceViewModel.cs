/*
 * Wraps a capture source for a selection list with a title, an optional icon and a preview bitmap,
 * and notifies the view through ReactiveUI when visibility or the preview changes. Dispose
 * releases both bitmaps the instance holds.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ReactiveUI;
using Scribe.Common;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class CaptureSourceViewModel : SelectionViewModel<CaptureSource>, IDisposable
{
    public Bitmap IconImage { get; }

    public StreamGeometry IconPath { get; }

    public bool IsIconImage => IconImage != null;
    public bool IsIconPath => IconPath != null;

    public bool IsVisible
    {
        get => isVisible;
        set => this.RaiseAndSetIfChanged(ref isVisible, value);
    }
    private bool isVisible = true;

    private Bitmap preview;
    public Bitmap Preview
    {
        get => preview;
        set => this.RaiseAndSetIfChanged(ref preview, value);
    }

    public string Title { get; }

    public CaptureSourceViewModel(CaptureSource source, string title, object icon = null, Bitmap preview = null, bool selected = false) : base(source, selected)
    {
        Title = title;
        // The icon is sorted by its runtime type. A null icon, or one that is neither a Bitmap nor
        // a StreamGeometry, leaves both icon properties null, so IsIconImage and IsIconPath are
        // both false.
        switch (icon)
        {
            case Bitmap bitmap:
                IconImage = bitmap;
                break;
            case StreamGeometry path:
                IconPath = path;
                break;
        }

        Preview = preview;
    }

    public void Dispose()
    {
        IconImage?.Dispose();
        Preview?.Dispose();
    }
}
