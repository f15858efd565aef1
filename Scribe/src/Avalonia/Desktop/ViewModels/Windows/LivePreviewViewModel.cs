using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.Views.Windows;
using Scribe.Common.Models.Capture;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.Windows;

/// <summary>
/// The Scribe as it is being recorded, in a small window beside the mini controls: every step
/// (expanded) or only the latest one with its screenshot (collapsed). Typing shows merged as it
/// will be posted.
/// </summary>
public class LivePreviewViewModel : WindowViewModel<LivePreviewWindow>, IUncapturableWindow
{
    internal const int CollapsedHeight = 300;
    internal const int ExpandedHeight = 520;

    private readonly Dictionary<byte[], Bitmap?> bitmaps = new(ReferenceEqualityComparer.Instance);
    private readonly MiniCaptureControlsViewModel parent;
    private readonly Common.Models.WebAPI.Scribe.Scribe scribe;
    private bool isExpanded;
    private Step? latestStep;

    public LivePreviewViewModel(MiniCaptureControlsViewModel parent, Common.Models.WebAPI.Scribe.Scribe scribe, Bitmap icon, bool isExpanded)
    {
        this.parent = parent;
        this.scribe = scribe;
        this.isExpanded = isExpanded;
        Icon = icon;
        HideCommand = ReactiveCommand.Create(parent.HideLivePreview);
        ToggleExpandedCommand = ReactiveCommand.Create(() => IsExpanded = !IsExpanded);

        if (scribe != null)
        {
            scribe.PropertyChanged += OnScribePropertyChanged;
        }

        Refresh();
    }

    public bool HasOpenMenus => false;

    public ICommand HideCommand { get; }

    public Bitmap Icon { get; }

    public bool IsCollapsed
    {
        get => !IsExpanded;
        set => IsExpanded = !value;
    }

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (isExpanded == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref isExpanded, value);
            this.RaisePropertyChanged(nameof(IsCollapsed));

            // The window grows or shrinks upwards, keeping its bottom edge in place.
            if (Window != null)
            {
                var height = value ? ExpandedHeight : CollapsedHeight;
                var growth = (int)((height - Window.Height) * Window.RenderScaling);
                Window.Height = height;
                Window.Position = new global::Avalonia.PixelPoint(Window.Position.X, Window.Position.Y - growth);
            }
        }
    }

    public Step? LatestStep
    {
        get => latestStep;
        private set => this.RaiseAndSetIfChanged(ref latestStep, value);
    }

    public ObservableCollection<Step> Steps { get; } = [];

    public string StepCountText => string.Format(TranslationService.Instance.GetTranslatedValue(Steps.Count == 1 ? "{0} step" : "{0} steps"), Steps.Count);

    public ICommand ToggleExpandedCommand { get; }

    public override void Dispose()
    {
        if (scribe != null)
        {
            scribe.PropertyChanged -= OnScribePropertyChanged;
        }

        foreach (var bitmap in bitmaps.Values)
        {
            bitmap?.Dispose();
        }

        bitmaps.Clear();
        base.Dispose();
    }

    public override global::Avalonia.Controls.Window GenerateWindow()
    {
        var window = base.GenerateWindow();
        window.Height = IsExpanded ? ExpandedHeight : CollapsedHeight;

        return window;
    }

    public override void Hide()
    {
        base.Hide();
        this.RaisePropertyChanged(nameof(IsVisible));
    }

    public override bool Show()
    {
        var isShown = base.Show();
        this.RaisePropertyChanged(nameof(IsVisible));

        return isShown;
    }

    /// <summary>
    /// The words of a step as the guide will read.
    /// </summary>
    internal static string Describe(ScribeAction action)
    {
        string Translate(string text) => TranslationService.Instance.GetTranslatedValue(text);
        var place = action.WindowName ?? action.ApplicationName;

        return action switch
        {
            MouseAction mouse => $"{Translate(mouse.ClickCount > 1 ? "Double-click" : mouse.Button == MouseButton.Right ? "Right-click" : "Click")} \"{mouse.TargetText ?? place}\"",
            KeyboardSequenceAction { IsPassword: true } => Translate("Type the password"),
            KeyboardSequenceAction typing => $"{Translate("Type")} \"{string.Concat(typing.KeyboardEvents.Select(i => i.Text ?? $"[{i.AsText}]"))}\"",
            KeyboardCombinationAction keys => $"{Translate("Press")} {string.Join(", ", keys.KeyboardEvents.Select(i => i.AsText))}",
            ScrollAction => $"{Translate("Scroll in")} \"{place}\"",
            _ => Translate("Instruction")
        };
    }

    private void OnScribePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Common.Models.WebAPI.Scribe.Scribe.Actions))
        {
            Dispatcher.UIThread.Post(Refresh);
        }
    }

    private void Refresh()
    {
        var actions = scribe == null ? [] : Common.Models.WebAPI.Scribe.Scribe.GetActionsForPosting(scribe.Actions, false);

        Steps.Clear();

        foreach (var (action, index) in actions.Select((action, index) => (action, index)))
        {
            Steps.Add(new Step(index + 1, Describe(action), GetBitmap(action.RawScreenshot)));
        }

        LatestStep = Steps.LastOrDefault();
        this.RaisePropertyChanged(nameof(StepCountText));
    }

    private Bitmap? GetBitmap(byte[]? screenshot)
    {
        if (screenshot is not { Length: > 0 })
        {
            return null;
        }

        if (!bitmaps.TryGetValue(screenshot, out var bitmap))
        {
            bitmap = screenshot.ConvertFromBytes();
            bitmaps[screenshot] = bitmap;
        }

        return bitmap;
    }

    public record Step(int Number, string Text, Bitmap? Screenshot);
}
