/*
 * Builds the capture-source picker modal: a list of screens and a filterable list of running
 * applications, each wrapped in a CaptureSourceViewModel whose SelectionCallback points back to
 * OnCaptureSourceSelected. The constructor loads both lists, and RefreshCommand rebuilds them the
 * same way. Whichever item is selected is what SelectedCaptureSource, SelectedCaptureSourceIcon
 * and IsSelectionValid report, and IsSelectionValid gates StartCaptureCommand. Preview screenshots
 * are filled in by a background task that takes each shot on the UI thread. Dispose releases the
 * application abstractions but keeps the chosen one when the modal closed with Success.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.Views.Modals;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class CaptureOptionsViewModel : ModalViewModel<CaptureOptionsView>
{
    /// <summary>
    /// The modal width.
    /// </summary>
    private const int WindowWidth = 1036;

    /// <summary>
    /// The modal height.
    /// </summary>
    private const int WindowHeight = 714;

    private string filterText;

    public string FilterText
    {
        get => filterText;
        set
        {
            // Returning early on an unchanged value avoids an extra change notification for
            // FilteredApplicationSources.
            if (filterText == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref filterText, value);
            // FilteredApplicationSources is computed and has no backing field, so the view only
            // re-queries it when this notification is raised.
            this.RaisePropertyChanged(nameof(FilteredApplicationSources));
        }
    }

    public ObservableCollection<CaptureSourceViewModel> ApplicationSources { get; } = new ObservableCollection<CaptureSourceViewModel>();

    public ObservableCollection<CaptureSourceViewModel> ScreenSources { get; } = new ObservableCollection<CaptureSourceViewModel>();

    /// <summary>
    /// A new list is built on every read. The match is a case-insensitive substring test on Title,
    /// and only leading whitespace is trimmed: "  note" matches "Notepad", but "note " does not.
    /// </summary>
    public System.Collections.Generic.List<CaptureSourceViewModel> FilteredApplicationSources { get
        {
            if (string.IsNullOrWhiteSpace(FilterText))
            {
                return ApplicationSources.ToList();
            }

            string filterText = FilterText.TrimStart().ToLower();
            return ApplicationSources.Where(i => i.Title.ToLower().Contains(filterText)).ToList();
        } }

    /// <summary>
    /// StartCaptureCommand observes this through WhenAnyValue. Because the property is computed,
    /// InitializeCollections and OnCaptureSourceSelected must raise its change notification by
    /// hand.
    /// </summary>
    public bool IsSelectionValid => SelectedCaptureSource != null;

    /// <summary>
    /// Gets the currently selected capture source.
    /// </summary>
    public CaptureSource SelectedCaptureSource => ApplicationSources.FirstOrDefault(i => i.IsSelected)?.Item ?? ScreenSources.FirstOrDefault(i => i.IsSelected)?.Item ?? null;

    /// <summary>
    /// Gets the currently selected capture source's icon.
    /// </summary>
    public Bitmap SelectedCaptureSourceIcon => ApplicationSources.FirstOrDefault(i => i.IsSelected)?.IconImage ?? ScreenSources.FirstOrDefault(i => i.IsSelected)?.IconImage ?? null;

    public ICommand RefreshCommand { get; }

    public ICommand StartCaptureCommand { get; }

    public override string Title => TranslationService.Instance.GetTranslatedValue("Select a window to capture");

    /// <summary>
    /// Initializes a new instance of the <see cref="CaptureOptionsViewModel" /> class.
    /// </summary>
    /// <param name="parent">The reference to the parent ViewModel.</param>
    public CaptureOptionsViewModel(ShellViewModel parent)
        : base(parent, null)
    {
        StartCaptureCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent("clicked_capture_start_button"));
            // Success is set before Close so that Show's result and the keep-alive check in
            // Dispose both see the capture as accepted.
            Success = true;
            Close();
        }, this.WhenAnyValue(i => i.IsSelectionValid));

        RefreshCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent("clicked_capture_refresh_button"));
            InitializeCollections();
        });

        // Loading here means the lists, including the default all-screens selection, exist before
        // the modal is shown.
        InitializeCollections();
    }

    /// <inheritdoc cref="IDisposable.Dispose" />
    public override void Dispose()
    {
        foreach (CaptureSourceViewModel captureSourceViewModel in ApplicationSources)
        {
            if (captureSourceViewModel.Item is ApplicationCaptureSource applicationCaptureSource)
            {
                // When the user started a capture, the selected application's abstraction stays
                // alive for the caller. Every other application abstraction, and all of them on
                // cancel, is disposed.
                if (!Success || applicationCaptureSource != SelectedCaptureSource)
                {
                    applicationCaptureSource.ApplicationAbstraction.Dispose();
                }
            }
        }

        base.Dispose();
    }

    /// <inheritdoc cref="Show(bool, bool)" />
    public override async Task<bool> Show(bool isNonBlocking = false, bool isCenteredOnScreen = false)
    {
        await ApplicationManager.DialogService?.ShowResizeableModal(this, WindowWidth, WindowHeight, isNonBlocking, isCenteredOnScreen);
        // In non-blocking mode the dialog call returns at once, so the result comes from
        // SuccessTask. Otherwise the modal has already closed and Success holds the outcome.
        return isNonBlocking ? await SuccessTask.Task : await Task.FromResult(Success);
    }

    /// <summary>
    /// Initializes the application and screen source collections.
    /// </summary>
    private void InitializeCollections()
    {
        Stopwatch stopwatch = Stopwatch.StartNew();

        // Rebuilding ScreenSources reselects the all-screens entry, so a refresh always resets the
        // selection to it.
        LoadScreenSources();
        LoadApplicationSources();

        // The rebuild changes which items are selected without going through
        // OnCaptureSourceSelected, so validity is re-announced here.
        this.RaisePropertyChanged(nameof(IsSelectionValid));
        stopwatch.Stop();
        EventAggregator.Instance.Publish(new TelemetryLogEvent("refreshed_capture_sources", null, stopwatch));
    }

    /// <summary>
    /// Loads the application sources.
    /// </summary>
    private void LoadApplicationSources()
    {
        // Any failure is logged, which can leave ApplicationSources partly filled or empty. The
        // screens loaded first are unaffected.
        try
        {
            // The old view models are disposed before the collection is cleared, because nothing
            // else holds them after Clear.
            foreach (CaptureSourceViewModel captureSourceViewModel in ApplicationSources)
            {
                captureSourceViewModel.Dispose();
            }

            ApplicationSources.Clear();
            // A missing platform service or a null result leaves the application list empty.
            System.Collections.Generic.List<IApplicationAbstraction> applications = ApplicationManager.PlatformSystemService?.GetApplications();

            if (applications != null)
            {
                foreach (IApplicationAbstraction application in applications)
                {
                    CaptureSourceViewModel captureSourceViewModel = new(new ApplicationCaptureSource(application), application.Name, application.Icon.ConvertFromBytes(), null)
                    {
                        SelectionCallback = OnCaptureSourceSelected
                    };
                    ApplicationSources.Add(captureSourceViewModel);
                }

                // Application previews are requested with timestamp 0, while screen previews use
                // the current timestamp.
                SetPreviewScreenshot(ApplicationSources, 0);
            }

            this.RaisePropertyChanged(nameof(FilteredApplicationSources));
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Error("Could not load.", ex: ex);
        }
    }

    /// <summary>
    /// Loads the screen sources.
    /// </summary>
    private void LoadScreenSources()
    {
        foreach (CaptureSourceViewModel captureSourceViewModel in ScreenSources)
        {
            captureSourceViewModel.Dispose();
        }

        ScreenSources.Clear();

        // This aggregated entry uses a null screen, is labelled "Entire Screen" for one monitor
        // and "All Screens" otherwise, shows an embedded image as its preview, and starts
        // selected.
        ScreenSources.Add(new CaptureSourceViewModel(new ScreenCaptureSource(null), TranslationService.Instance.GetTranslatedValue(Screen.Screens.Length == 1 ? "Entire Screen" : "All Screens"), StreamGeometryExtensions.GetIcon("DesktopIcon"), "All-Monitors.png".LoadFromEmbeddedResource(), false)
        {
            IsSelected = true,
            SelectionCallback = OnCaptureSourceSelected
        });
        // Individual screens are numbered from 1, giving "Screen 1", "Screen 2", and so on.
        int count = 1;

        // Per-monitor entries are added only with two or more screens. With one screen, the
        // aggregated entry is the only choice.
        if (Screen.Screens.Length > 1)
        {
            foreach (Screen screen in Screen.Screens)
            {
                CaptureSourceViewModel captureSourceViewModel = new(new ScreenCaptureSource(screen), $"{TranslationService.Instance.GetTranslatedValue("Screen")} {count}", StreamGeometryExtensions.GetIcon("DesktopIcon"), null)
                {
                    SelectionCallback = OnCaptureSourceSelected
                };
                ScreenSources.Add(captureSourceViewModel);
                count++;
            }

            // Entries titled "All Screens" are left out of the live screenshot pass.
            SetPreviewScreenshot(ScreenSources.Where(s => s.Title != "All Screens"), SystemService.Instance.CurrentTimestamp);
        }
    }

    /// <summary>
    /// Starts the work without awaiting it, so the caller returns at once. The sequence passed in
    /// is enumerated inside the task, one item at a time, with a 50 ms pause between items.
    /// </summary>
    private static void SetPreviewScreenshot(System.Collections.Generic.IEnumerable<CaptureSourceViewModel> captureSources, long timestamp)
    {
        // Take a screenshot for each of the captureSources to display as a preview.
        Task.Run(async () =>
        {
            foreach (CaptureSourceViewModel viewModel in captureSources)
            {
                byte[] screenshot = null;

                // The screenshot call is made on the UI thread via InvokeAsync, and the loop waits
                // for it before converting the bytes.
                await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The capture is anchored at the point of the source's bounds, and Item1 of
                    // the result holds the image bytes. A missing capture service leaves
                    // screenshot null.
                    screenshot = ApplicationManager.ScreenCaptureService?.GetImmediateScreenshot(viewModel.Item.GetBounds().GetPoint(), viewModel.Item, timestamp, false).Item1;
                });

                viewModel.Preview = screenshot.ConvertFromBytes();
                await Task.Delay(50); // Breather for the system.
            }
        });
    }

    /// <summary>
    /// Called when one of the capture sources is selected.
    /// </summary>
    /// <param name="source">The <see cref="CaptureSource" /> that has been selected.</param>
    /// <param name="isSelected">Whether the source is selected or deselected.</param>
    internal void OnCaptureSourceSelected(CaptureSource source, bool isSelected)
    {
        // Selecting an item clears every other item in both lists. Deselecting the only selected
        // item turns it back on: if Screen 1 is selected and clicked off, both lists are all
        // false, so Screen 1 is found and reselected. The selection can therefore never become
        // empty through a click.
        if (isSelected)
        {
            ApplicationSources.Where(i => i.Item != source).ToList().ForEach(i => i.IsSelected = false);
            ScreenSources.Where(i => i.Item != source).ToList().ForEach(i => i.IsSelected = false);
        }
        else if (ApplicationSources.All(i => !i.IsSelected) && ScreenSources.All(i => !i.IsSelected))
        {
            CaptureSourceViewModel captureSourceViewModel = ApplicationSources.FirstOrDefault(i => i.Item == source) ?? ScreenSources.FirstOrDefault(i => i.Item == source);

            if (captureSourceViewModel != null)
            {
                captureSourceViewModel.IsSelected = true;
            }
        }

        this.RaisePropertyChanged(nameof(IsSelectionValid));
    }
}
