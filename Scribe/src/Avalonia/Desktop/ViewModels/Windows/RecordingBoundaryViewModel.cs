/*
 * Drives a border window that outlines the source being captured, showing a recording or paused
 * colour, caption and icon. A 20 ms DispatcherTimer moves and resizes it each tick to follow the
 * source's bounds. Capture state changes arrive as ManualScribeCaptureStateChangedEvent, are moved
 * to the UI thread, and go through Revalidate, which closes the window on Errored or Idle. The
 * timer starts only once Show succeeds. Close detaches the tick handler, stops the timer and
 * disposes, which drops the event subscription.
 */
using System;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.Views.Windows;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.Windows;

public class RecordingBoundaryViewModel : WindowViewModel<RecordingBoundaryWindow>, IIgnoredWindow, IDisposable
{
    private IBrush backgroundBrush;

    public IBrush BackgroundBrush
    {
        get => backgroundBrush;
        set => this.RaiseAndSetIfChanged(ref backgroundBrush, value);
    }

    private string caption;

    public string Caption
    {
        get => caption;
        set => this.RaiseAndSetIfChanged(ref caption, value);
    }

    private StreamGeometry icon;

    public StreamGeometry Icon
    {
        get => icon;
        set => this.RaiseAndSetIfChanged(ref icon, value);
    }

    public CaptureSource CaptureSource { get; }
    public IBrush PausedBackgroundBrush { get; }

    public StreamGeometry PausedIcon { get; } = StreamGeometryExtensions.GetIcon("PauseIcon");

    public IBrush RecordingBackgroundBrush { get; }

    public StreamGeometry RecordingIcon { get; } = StreamGeometryExtensions.GetIcon("CircleDotIcon");
    /// <summary>
    /// The timer is created in the constructor but enabled only in Show, and it turns itself off
    /// once the window is no longer open.
    /// </summary>
    internal DispatcherTimer Timer;

    public RecordingBoundaryViewModel(CaptureSource captureSource)
    {
        // Looks the brush up in the application resources. It falls back to the given brush when
        // there is no current application or the key is missing, and returns null when the
        // resource exists but is not an IBrush.
        IBrush GetBrush(string resourceName, IBrush defaultBrush)
        {
            if (global::Avalonia.Application.Current?.TryGetResource(resourceName, null, out object resource) is true)
            {
                return resource as IBrush;
            }

            return defaultBrush;
        }

        CaptureSource = captureSource;
        RecordingBackgroundBrush = GetBrush("RecordingBoundaryBorderBrush", new SolidColorBrush(Colors.CornflowerBlue));
        PausedBackgroundBrush = GetBrush("RecordingBoundaryPausedBorderBrush", new SolidColorBrush(Color.FromRgb(249, 115, 22)));
        // Called with no argument, this only reads the service state. It can set the recording or
        // paused look but never closes the window, because closing requires an explicit Errored or
        // Idle state.
        Revalidate();
        Timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        // This subscription is matched by the Unsubscribe in Dispose.
        EventAggregator.Instance.Subscribe<ManualScribeCaptureStateChangedEvent>(OnManualScribeCaptureStateChangedEvent);
        Timer.Tick += OnTimerTick;
    }

    public override void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<ManualScribeCaptureStateChangedEvent>(OnManualScribeCaptureStateChangedEvent);
        base.Dispose();
    }

    public override void Close()
    {
        // The window is closed first. The tick handler is then detached and the timer stopped, so
        // no further ticks touch it before Dispose releases the event subscription.
        base.Close();
        Timer.Tick -= OnTimerTick;
        Timer.IsEnabled = false;
        Dispose();
    }

    public void Revalidate(ScribeCaptureState? state = null)
    {
        // Either the service's current state or the passed state can trigger the recording look,
        // and recording is checked first. If the service still reports Recording while the event
        // says Paused, the recording look wins.
        if (ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Recording || state == ScribeCaptureState.Recording)
        {
            BackgroundBrush = RecordingBackgroundBrush;
            Caption = TranslationService.Instance.GetTranslatedValue("Capturing") + " " + CaptureSource.GetName();
            Icon = RecordingIcon;
        }
        else if (ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Paused || state == ScribeCaptureState.Paused)
        {
            BackgroundBrush = PausedBackgroundBrush;
            Caption = TranslationService.Instance.GetTranslatedValue("Paused");
            Icon = PausedIcon;
        }
        else if (state is ScribeCaptureState.Errored or ScribeCaptureState.Idle)
        {
            Close();
        }
    }

    public override bool Show()
    {
        var isShown = base.Show();

        // The timer only runs when the window actually opened, so a failed Show leaves nothing
        // polling.
        if (isShown)
        {
            Timer.IsEnabled = true;
        }

        return isShown;
    }

    private void OnManualScribeCaptureStateChangedEvent(ManualScribeCaptureStateChangedEvent args)
    {
        // The event may be raised off the UI thread. Revalidate sets bound properties and can
        // Close the window, so it is dispatched to the UI thread.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            Revalidate(args.New);
        });
    }

    /// <summary>
    /// On tick event, resize and/or position the RecordingBoundary window.
    /// </summary>
    private void OnTimerTick(object sender, EventArgs e)
    {
        try
        {
            // With no source, an empty rectangle is used, and its zero size takes the hidden
            // branch below.
            Rectangle rectangle = CaptureSource?.GetBounds() ?? new Rectangle();

            if (IsOpen)
            {
                ApplicationCaptureSource applicationCaptureSource = CaptureSource as ApplicationCaptureSource;

                if (rectangle.Width != 0 && rectangle.Height != 0)
                {
                    // The target screen is the one whose bounds contain the rectangle's centre.
                    // For X=100, Y=50, W=800, H=600 that is point (500, 350).
                    Screen screen = Screen.Screens.FirstOrDefault(i => i.Bounds.Contains(new Point(rectangle.X + (rectangle.Width / 2), rectangle.Y + (rectangle.Height / 2))));
                    // The window is shown only when the centre lies on a screen and the
                    // application, if there is one, is not minimized.
                    Window.IsVisible = screen != null && rectangle.Width != 0 && rectangle.Height != 0 && !(applicationCaptureSource?.IsMinimized() ?? false);

                    if (screen != null)
                    {
                        // Position is set in pixels, while Width and Height are divided by the
                        // screen's scaling. At scaling 2, a 1600-pixel-wide source gives a Width
                        // of 800.
                        float screenScaling = screen.Scaling;

                        if (applicationCaptureSource != null)
                        {
                            if (applicationCaptureSource.IsMaximized())
                            {
                                // A maximized application is outlined using the whole screen's
                                // bounds rather than its own window rectangle.
                                Window.Position = new global::Avalonia.PixelPoint(screen.Bounds.X, screen.Bounds.Y);
                                Window.Height = screen.Bounds.Height / screenScaling;
                                Window.Width = screen.Bounds.Width / screenScaling;
                            }
                            else
                            {
                                Window.Position = new global::Avalonia.PixelPoint(rectangle.X, rectangle.Y);
                                Window.Height = rectangle.Height / screenScaling;
                                Window.Width = rectangle.Width / screenScaling;
                            }
                        }
                        else
                        {
                            // For a screen source, the border is anchored at that screen's origin
                            // and sized from the source's rectangle.
                            Window.Position = new global::Avalonia.PixelPoint(screen.Bounds.X, screen.Bounds.Y);
                            Window.Height = rectangle.Height / screenScaling;
                            Window.Width = rectangle.Width / screenScaling;
                        }
                    }
                    else
                    {
                        Window.IsVisible = false;
                    }
                }
                else
                {
                    Window.IsVisible = false;
                }
            }
            else
            {
                // Once the window is closed, the timer disables itself instead of polling further.
                Timer.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            // Any error while reading bounds or moving the window hides the border, and the error
            // is logged only at debug level.
            Window.IsVisible = false;
            LoggingService.Instance.Debug(ex: ex);
        }

        // Visibility is published on every tick, including the tick that disables the timer, and a
        // missing Window is reported as not visible.
        EventAggregator.Instance.Publish(new RecordingBoundaryWindowEvent(Window?.IsVisible ?? false));
    }
}
