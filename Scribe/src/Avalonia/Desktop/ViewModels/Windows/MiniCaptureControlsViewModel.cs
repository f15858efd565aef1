/*
 * Builds and runs the small floating capture bar that is shown while a manual recording is in
 * progress. The constructor assembles the bar's buttons: stop, pause/resume, an optional
 * microphone toggle, delete, and a live-preview menu. Each button calls back into this view model,
 * which drives ApplicationManager's capture and audio services. Events from those services are
 * marshalled to the UI thread and used to re-sync the pause toggle, auto-open the live preview,
 * and raise the step-limit and reconnect dialogs. For application capture sources, a 20 ms timer
 * keeps trying to move the bar beside the captured app until one placement succeeds.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Avalonia.Desktop.Views.Windows;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Scribe.Avalonia.Desktop.ViewModels.Windows
{
    public class MiniCaptureControlsViewModel : WindowViewModel<MiniCaptureControlsWindow>, IUncapturableWindow
    {
        /// <summary>
        /// Supplies the bounds used to pick a screen and position. Whether it is an
        /// ApplicationCaptureSource decides whether the follow-the-app timer ever starts.
        /// </summary>
        private readonly CaptureSource CaptureSource;
        private readonly Bitmap IconImage;
        private readonly bool isTranscribingAudio;
        private readonly ShellViewModel Parent;
        private DiscardCaptureViewModel DiscardCaptureViewModel;
        /// <summary>
        /// Set only once AutoPlaceLivePreviewWindow has actually positioned the preview window.
        /// After that, showing the preview again keeps wherever the user or platform left it.
        /// </summary>
        private bool hasLivePreviewBeenAutoPlaced = false;
        private ToggleableMiniCaptureButtonViewModel pauseResumeButton;
        private RadioCheckMenuItemViewModel previewAllStepsMenuItem;
        private RadioCheckMenuItemViewModel previewOneStepMenuItem;
        private StepLimitReachedViewModel StepLimitReached;
        /// <summary>
        /// Ticks every 20 ms while enabled and re-runs AutoPlaceWindowBasedOnAppLocation. It is
        /// started by Show and stopped by the first placement that finds a screen, or by Dispose.
        /// </summary>
        private DispatcherTimer Timer;
        private LivePreviewViewModel LivePreview;
        private TranscriptionServiceReconnectViewModel TranscriptionServiceReconnect;
        /// <summary>
        /// Requires both a non-idle service and a scribe that ended with a cutoff. With no service,
        /// the first clause is true but the second is false, so the result is false.
        /// </summary>
        private bool IsScribeEndingWithCutOff => !(ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Idle) &&
            ApplicationManager.ManualScribeCaptureService?.Scribe?.EndedWithCutoff == true;
        public ICommand HideLivePreviewCommand { get; }
        /// <summary>
        /// Null user or organization yields false, because only an explicit true passes the
        /// comparison.
        /// </summary>
        public bool AreAIFeaturesEnabled => Settings.Instance.User?.ActiveOrganization?.IsOpenAIAllowed == true;
        public bool HasOpenMenus => IsLivePreviewMenuOpen;
        public bool IsCapturing => ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Recording;
        public bool IsLivePreviewMenuOpen { get; set; }
        public bool IsPaused => ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Paused;
        /// <summary>
        /// True for any state other than Stopping or Idle. If the service is null, both comparisons
        /// are false, so IsReady reports true.
        /// </summary>
        public bool IsReady => !(ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Stopping) &&
            !(ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Idle);
        public bool IsShowingLivePreview => LivePreview?.IsVisible == true;
        public bool IsTranscribingAudio => isTranscribingAudio;
        public System.Collections.ObjectModel.ObservableCollection<IMiniCaptureControlViewModel> MiniCaptureButtons { get; }
        public MiniCaptureControlsViewModel(RecordingControlsViewModel recordingControls, CaptureSource captureSource, Bitmap iconImage, bool isTranscribingAudio)
        {
            // Order of Add calls is the left-to-right order the bar renders its controls in.
            // GenerateWindow's height adjustment assumes the microphone button is the only
            // optional one.
            MiniCaptureButtons = new System.Collections.ObjectModel.ObservableCollection<IMiniCaptureControlViewModel>();
            CaptureSource = captureSource;
            IconImage = iconImage;
            Parent = recordingControls.Parent;

            this.isTranscribingAudio = isTranscribingAudio;
            MiniCaptureButtons.Add(new MiniCaptureButtonViewModel(() =>
            {
                EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent("clicked_floating_menu_stop_recording_button"));

                StopCapturing();
            },
            this.WhenAnyValue(i => i.IsCapturing, i => i.IsReady, i => i.IsPaused, (isCapturing, isReady, isPaused) => (isCapturing || isPaused) && isReady),
                                           iconDisplay: IconDisplay.CompleteIcon,
                                           isPrimary: true)
            {
                AutomationId = "floating-stop"
            });
            // The first callback pauses and the second resumes. Each returns whether the service
            // actually reached Paused or Recording, not merely that the call was made.
            pauseResumeButton = new ToggleableMiniCaptureButtonViewModel(() => PauseCapturing(),
                                                                           () => ResumeCapturing(),
                                                                           IconDisplay.PauseIcon,
                                                                           IconDisplay.ResumeIcon,
                                                                           isToggledOn: true,
                                                                           telemetryEventWhenOn: "clicked_floating_menu_pause_recording_button",
                                                                           telemetryEventWhenOff: "clicked_floating_menu_resume_recording_button")
            {
                AutomationId = "floating-pause-resume"
            };
            MiniCaptureButtons.Add(pauseResumeButton);
            // Audio is muted at construction whether or not transcription is on. A microphone
            // button, when added, is created with false as its initial toggle.
            Mute();

            if (isTranscribingAudio)
            {
                MiniCaptureButtons.Add(new MicrophoneMiniCaptureButtonViewModel(() => Mute(),
                                                                                 () => Unmute(),
                                                                                 false,
                                                                                 "clicked_floating_menu_mute_button",
                                                                                 "clicked_floating_menu_unmute_button")
                {
                    AutomationId = "floating-microphone"
                });
            }

            MiniCaptureButtons.Add(new MiniCaptureButtonViewModel(() =>
            {
                EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent("clicked_floating_menu_delete_recording_button"));

                DiscardCapture();
            },
            this.WhenAnyValue(i => i.IsReady),
                                           iconDisplay: IconDisplay.DeleteIcon,
                                           isPrimary: false)
            {
                AutomationId = "floating-delete"
            });
            MiniCaptureButtons.Add(new MiniCaptureSeparator());

            // The two radio items are mutually exclusive views of one LivePreview window. Each
            // callback also refreshes the other item's icon so only one looks checked.
            previewAllStepsMenuItem = new RadioCheckMenuItemViewModel(null,
                                                                       true,
                                                                       null,
                                                                       null)
            {
                AutomationId = "floating-preview-all-steps",
                IsCheckedCallback = isChecked => PreviewAllSteps(isChecked),
                Text = "Preview Scribe",
                TelemetryEvent = "clicked_floating_menu_show_all_steps_button"
            };

            previewOneStepMenuItem = new RadioCheckMenuItemViewModel(null,
                                                                      true,
                                                                      null,
                                                                      null)
            {
                AutomationId = "floating-preview-one-step",
                IsCheckedCallback = isChecked => PreviewOneStep(isChecked),
                Text = "Preview 1 step",
                TelemetryEvent = "clicked_floating_menu_show_1_step_button"
            };

            // Enabled only while the preview window is visible. That is why every path that
            // changes visibility raises IsShowingLivePreview.
            var hideLivePreview = ReactiveCommand.Create(() =>
            {
                EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent("clicked_floating_menu_hide_preview_button"));

                HideLivePreview();
            },
            this.WhenAnyValue(i => i.IsShowingLivePreview));

            // Without a ThrownExceptions subscriber, ReactiveUI routes command errors to its
            // global handler. Here they are only logged at debug level.
            hideLivePreview.ThrownExceptions.Subscribe(ex =>
            {
                LoggingService.Instance.Debug("An unknown application error has occurred in HideLivePreview.", ex: ex);
            });
            HideLivePreviewCommand = hideLivePreview;

            MiniCaptureButtons.Add(new MenuMiniCaptureButtonViewModel(IconDisplay.LivePreviewIcon,
                                                                       new List<MenuItemViewModel>() { previewAllStepsMenuItem, previewOneStepMenuItem,
                                                                           new MenuItemViewModel(true,
                                                                                                 null,
                                                                                                 null)
                                                                                {
                                                                                    AutomationId = "floating-hide-preview",
                                                                                    Command = hideLivePreview,
                                                                                    Text = "Hide preview"
                                                                                }
                                                                       })
            {
                AutomationId = "floating-live-preview"
            });

            // Each subscription here is matched by an Unsubscribe in Dispose. Otherwise the
            // singleton aggregator would keep this instance alive and keep invoking its handlers.
            EventAggregator.Instance.Subscribe<AudioMutedChangedEvent>(OnAudioMutedChangedEvent);
            EventAggregator.Instance.Subscribe<CanNoLongerRecordEvent>(OnCanNoLongerRecordEvent);
            EventAggregator.Instance.Subscribe<ManualScribeCaptureStateChangedEvent>(OnManualScribeCaptureStateChangedEvent);
            EventAggregator.Instance.Subscribe<TranscriptionServiceConnectionErroredChangedEvent>(OnTranscriptionServiceConnectionErroredChanged);

            Timer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(20)
            };

            Timer.Tick += OnTimerTick;
        }
        /// <summary>
        /// Guards the null-check-then-create of StepLimitReached and TranscriptionServiceReconnect,
        /// so that events from several threads create at most one of each dialog.
        /// </summary>
        private readonly object SyncObject = new object();
        public override void Dispose()
        {
            // Unsubscribing comes first so no event handler can run against the dialogs and
            // windows being torn down below.
            EventAggregator.Instance.Unsubscribe<AudioMutedChangedEvent>(OnAudioMutedChangedEvent);
            EventAggregator.Instance.Unsubscribe<CanNoLongerRecordEvent>(OnCanNoLongerRecordEvent);
            EventAggregator.Instance.Unsubscribe<ManualScribeCaptureStateChangedEvent>(OnManualScribeCaptureStateChangedEvent);
            EventAggregator.Instance.Unsubscribe<TranscriptionServiceConnectionErroredChangedEvent>(OnTranscriptionServiceConnectionErroredChanged);

            DisposeDiscardCaptureViewModel();
            DisposeStepLimitReached();
            DisposeTranscriptionServiceReconnect();

            if (LivePreview != null)
            {
                // Persists the preview mode for the next session's AutoLaunchLivePreview. Visible
                // and expanded saves AllSteps, visible and not expanded saves OneStep, and not
                // visible saves Hidden.
                Settings.Instance.LivePreviewState = IsShowingLivePreview ?
                    LivePreview.IsExpanded ? LivePreviewState.AllSteps : LivePreviewState.OneStep :
                    LivePreviewState.Hidden;
                // Detached before Close so the visibility change caused by closing does not call
                // back into this half-disposed view model.
                LivePreview.PropertyChanged -= OnLivePreviewPropertyChanged;
                LivePreview.Close();
                LivePreview.Dispose();
            }
            foreach (var control in MiniCaptureButtons)
            {
                control.Dispose();
            }
            // Stopping the timer here covers the case where no placement ever succeeded, so ticks
            // cannot reach a closed window.
            Timer.Tick -= OnTimerTick;
            Timer.IsEnabled = false;

            base.Dispose();
        }
        public override global::Avalonia.Controls.Window GenerateWindow()
        {
            var window = base.GenerateWindow();
            if (!isTranscribingAudio)
            {
                // Removes the space the microphone button would have taken, since that button is
                // added only when transcribing audio.
                window.Height -= 44;
            }
            // Runs after the base class has created the window, because placement reads
            // Window.Height and writes Window.Position.
            AutoPlaceWindowOnDefaultScreen();
            return window;
        }
        public override bool Show()
        {
            var isShown = base.Show();

            // Only application sources start the timer. Screen or other sources keep the
            // default-screen placement made in GenerateWindow.
            if (isShown && CaptureSource is ApplicationCaptureSource)
            {
                Timer.IsEnabled = true;
            }
            return isShown;
        }
        public async void DiscardCapture()
        {
            // Any earlier discard or reconnect dialog is disposed first, so only one modal is
            // attached to the bar at a time.
            DisposeDiscardCaptureViewModel();
            DisposeTranscriptionServiceReconnect();
            DiscardCaptureViewModel = new DiscardCaptureViewModel(null, Window);
            var result = await DiscardCaptureViewModel.Show();
            // Only an explicit true confirms. False or null leave the recording running and keep
            // the dialog view model until the next dispose.
            if (result == true)
            {
                ApplicationManager.ManualScribeCaptureService?.Cancel();

                DisposeDiscardCaptureViewModel();
                Close();
            }
        }
        public void HideLivePreview()
        {
            LivePreview?.Hide();

            // Hide does not go through OnLivePreviewPropertyChanged here, so the command's
            // can-execute and both radio icons are refreshed explicitly.
            this.RaisePropertyChanged(nameof(IsShowingLivePreview));
            previewOneStepMenuItem?.RaisePropertyChanged(nameof(previewOneStepMenuItem.IconPath));
            previewAllStepsMenuItem?.RaisePropertyChanged(nameof(previewAllStepsMenuItem.IconPath));
        }
        public void RequestApplicationQuit()
        {
            Parent?.RequestQuit(Window);
        }
        /// <summary>
        /// These properties are computed from service state rather than stored. Bindings and the
        /// WhenAnyValue observables behind the button enable states update only when change
        /// notifications are raised like this.
        /// </summary>
        public void Revalidate()
        {
            this.RaisePropertyChanged(nameof(IsCapturing));
            this.RaisePropertyChanged(nameof(IsPaused));
            this.RaisePropertyChanged(nameof(IsReady));
            this.RaisePropertyChanged(nameof(IsShowingLivePreview));
        }
        public void ShowLivePreview(bool isExpandedUponCreation = false)
        {
            try
            {
                // The preview is created once and reused afterwards. isExpandedUponCreation
                // therefore only matters on the first call; later calls just re-show the existing
                // window.
                if (LivePreview == null)
                {
                    LivePreview = new LivePreviewViewModel(this, ApplicationManager.ManualScribeCaptureService?.Scribe, IconImage, isExpandedUponCreation);
                    LivePreview.PropertyChanged += OnLivePreviewPropertyChanged;
                }

                LivePreview.Show();

                // Auto-placement waits until the preview window exists, so it is attempted on
                // every show until it first succeeds.
                if (!hasLivePreviewBeenAutoPlaced) { AutoPlaceLivePreviewWindow(); }

                this.RaisePropertyChanged(nameof(IsShowingLivePreview));
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("An error occurred.", exception: ex);
            }
        }
        public void StopCapturing()
        {
            // Stop is requested before Close, so the bar closes even if the service is null.
            ApplicationManager.ManualScribeCaptureService?.Stop();
            Close();
        }

        private void AutoPlaceLivePreviewWindow()
        {
            // A preview that has not been created or has no window yet is skipped, and the flag
            // stays false so a later show retries.
            if (LivePreview?.Window != null)
            {
                LivePreview.Window.PlaceWindowAtBottomRightOfScreen(Window, yOffset: 50);
                hasLivePreviewBeenAutoPlaced = true;
            }
        }
        /// <summary>
        ///  Generic method for auto placing the window on the default screen
        /// </summary>
        private void AutoPlaceWindowOnDefaultScreen()
        {
            try
            {
                // A null source gives an empty Rectangle, which is 0 by 0 and so falls back to the
                // screen hosting the shell.
                var boundsRectangle = CaptureSource?.GetBounds() ?? new Rectangle();
                // The pattern requires both dimensions to be zero. A 0×10 rectangle still searches
                // for the screen containing its midpoint.
                var screen = boundsRectangle is { Width: 0, Height: 0 } ? GetDefaultScreen() : Screen.Screens.FirstOrDefault(i => IsMidpointWithinBounds(i, boundsRectangle));
                // With a left-side taskbar the bar starts at the working-area edge, so it sits
                // beside the taskbar rather than under it.
                var adjustedX = ApplicationManager.PlatformSystemService?.GetTaskbarPosition() == TaskbarPosition.Left ? screen!.WorkingArea.X : screen!.Bounds.X;

                // The bar is vertically centred on the chosen screen's full bounds.
                var position = new global::Avalonia.PixelPoint(adjustedX, GetAdjustedYPosition(screen.Bounds));

                Window.Position = position;
                AutoPlaceLivePreviewWindow();
            }
            catch
            {
                // Do nothing; let the window be placed automatically.
            }
        }
        private void AutoPlaceWindowBasedOnAppLocation()
        {
            try
            {
                // Minimized or non-application sources are skipped without stopping the timer, so
                // placement is retried on the next 20 ms tick.
                if (CaptureSource is not ApplicationCaptureSource appCaptureSource) { return; }
                if (appCaptureSource.IsMinimized()) { return; }

                var boundsRectangle = CaptureSource?.GetBounds() ?? new Rectangle();

                // Unlike the default-screen path, a zero width or a zero height alone is enough to
                // wait for a later tick.
                if (boundsRectangle.Width == 0 || boundsRectangle.Height == 0) { return; }

                // Falls back to the screen containing the app's top-left corner when its midpoint
                // lies outside every screen, for example for a window straddling a screen edge.
                var screen = Screen.Screens.FirstOrDefault(i => IsMidpointWithinBounds(i, boundsRectangle)) ?? Screen.Screens.FirstOrDefault(i => IsWithinBounds(i, boundsRectangle.X, boundsRectangle.Y));

                if (screen != null)
                {
                    var scaling = screen.Scaling;
                    var adjustedX = ApplicationManager.PlatformSystemService?.GetTaskbarPosition() == TaskbarPosition.Left ? screen!.WorkingArea.X : screen!.Bounds.X;

                    // Fallback position: the screen's left edge, vertically centred on the screen.
                    // It is used when the app-relative spot would start off-screen.
                    var position = new global::Avalonia.PixelPoint(adjustedX, GetAdjustedYPosition(screen.Bounds));
                    var yPos = GetAdjustedYPosition(boundsRectangle);
                    var xPos = boundsRectangle.X;
                    // Window.Width is scaled by the screen factor so it can be compared with the
                    // pixel bounds of the app.
                    var width = Window.Width * scaling;
                    // If the gap left of the app is wider than the bar, the bar is put just
                    // outside the app. For example, screen X 0, app X 500, and width 60 at scaling
                    // 2 gives 120; since 500 > 120, xPos is 380. Otherwise the bar overlaps the
                    // app's left edge.
                    if (boundsRectangle.X - screen.Bounds.X > width)
                    {
                        xPos = boundsRectangle.X - (int)width;
                    }
                    var placement = new global::Avalonia.PixelPoint(xPos, yPos);
                    // Only the bar's top-left corner is checked against the screen.
                    Window.Position = IsWithinBounds(screen, placement.X, placement.Y) ? placement : position;
                    AutoPlaceLivePreviewWindow();
                    // Stopping here makes the timer a one-shot placement: later moves of the
                    // captured app are not followed.
                    Timer.IsEnabled = false;
                }
            }
            catch (Exception)
            {
                // Do nothing; let the window keep its current position.
            }
        }

        private int GetAdjustedYPosition(Rectangle rect)
        {
            // Centres the window within rect. For example, rect.Y 100 with height 600 and a window
            // height of 200 gives offset 200 and result 300. A window taller than rect gives a
            // negative offset, so the result is above rect.Y.
            var verticalOffset = (int)(rect.Height - Window.Height) / 2;
            return rect.Y + verticalOffset;
        }
        private Screen GetDefaultScreen()
        {
            Screen screen = null;
            if (Parent?.Shell != null)
            {
                var parentScreen = Parent.Shell.Screens.ScreenFromVisual(Parent.Shell);
                // Screens are matched by top-left corner only. The null-conditional means a
                // missing parent screen matches nothing.
                screen = Screen.Screens.FirstOrDefault(i => i.Bounds.X == parentScreen?.Bounds.X && i.Bounds.Y == parentScreen?.Bounds.Y);
            }

            // Returns null if there are no screens at all. AutoPlaceWindowOnDefaultScreen's catch
            // covers that case.
            return screen ?? Screen.Screens.FirstOrDefault();
        }

        private static bool IsWithinBounds(Screen screen, int x, int y)
        {
            return screen.Bounds.Contains(new Point(x, y));
        }
        private static bool IsMidpointWithinBounds(Screen screen, Rectangle rectangle)
        {
            // Integer division truncates. For example, a rectangle at (100, 50) sized 301×200 has
            // its midpoint at (250, 150).
            return screen.Bounds.Contains(new Point(rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2));
        }
        private void AutoLaunchLivePreview()
        {
            // Runs on each capture state change but acts only once: while no preview exists,
            // recording is underway, and the saved state is not Hidden.
            if (LivePreview == null && IsCapturing && Settings.Instance.LivePreviewState != LivePreviewState.Hidden)
            {
                var isExpanded = Settings.Instance.LivePreviewState == LivePreviewState.AllSteps;
                // On macOS x64 an AllSteps preview is first shown without expansion, then expanded
                // after a 20 ms delay inside a UI-thread callback.
                if (isExpanded && SystemService.Instance.IsMacOS && SystemService.Instance.IsX64)
                {
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        try
                        {
                            ShowLivePreview();
                            await Task.Delay(20);
                            // Setting IsExpanded after the delay also triggers
                            // OnLivePreviewPropertyChanged. The explicit icon refreshes here cover
                            // the case where the handler does not run.
                            LivePreview.IsExpanded = true;
                            previewAllStepsMenuItem?.RaisePropertyChanged(nameof(previewAllStepsMenuItem.IconPath));
                            previewOneStepMenuItem?.RaisePropertyChanged(nameof(previewOneStepMenuItem.IconPath));
                        }
                        catch (Exception ex)
                        {
                            LoggingService.Instance.Error("An error occurred in Dispatcher.UIThread.InvokeAsync.", exception: ex);
                        }
                    });
                }
                else
                {
                    ShowLivePreview(isExpanded);
                    previewAllStepsMenuItem?.RaisePropertyChanged(nameof(previewAllStepsMenuItem.IconPath));
                    previewOneStepMenuItem?.RaisePropertyChanged(nameof(previewOneStepMenuItem.IconPath));
                }
            }
        }
        /// <summary>
        /// The three Dispose helpers are null-safe and clear their field, so calling them
        /// repeatedly or from Dispose is harmless.
        /// </summary>
        private void DisposeDiscardCaptureViewModel()
        {
            if (DiscardCaptureViewModel != null)
            {
                DiscardCaptureViewModel.Dispose();
                DiscardCaptureViewModel = null;
            }
        }
        private void DisposeStepLimitReached()
        {
            if (StepLimitReached != null)
            {
                StepLimitReached.Dispose();
                StepLimitReached = null;
            }
        }
        private void DisposeTranscriptionServiceReconnect()
        {
            if (TranscriptionServiceReconnect != null)
            {
                TranscriptionServiceReconnect.Dispose();
                TranscriptionServiceReconnect = null;
            }
        }
        private bool Mute()
        {
            ApplicationManager.AudioCaptureService?.Mute();
            // Returns whether muting took effect. With no audio service it returns false.
            return ApplicationManager.AudioCaptureService?.IsMuted ?? false;
        }
        private bool Unmute()
        {
            ApplicationManager.AudioCaptureService?.Unmute();
            // Returns true only when the service exists and reports unmuted, so a null service
            // yields false.
            return ApplicationManager.AudioCaptureService?.IsMuted == false;
        }
        private bool PauseCapturing()
        {
            ApplicationManager.ManualScribeCaptureService?.Pause();
            return ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Paused;
        }
        private bool ResumeCapturing()
        {
            ApplicationManager.ManualScribeCaptureService?.Resume();
            return ApplicationManager.ManualScribeCaptureService?.State == ScribeCaptureState.Recording;
        }
        /// <summary>
        /// A null isChecked is treated as a query: nothing changes and the current state is
        /// returned. A non-null value shows the preview if needed and then sets expansion.
        /// </summary>
        private bool PreviewAllSteps(bool? isChecked)
        {
            try
            {
                if (isChecked != null)
                {
                    if (!IsShowingLivePreview) { ShowLivePreview(); }

                    if (LivePreview == null)
                    {
                        LoggingService.Instance.Warning("LivePreview is null");
                        return false;
                    }

                    LivePreview.IsExpanded = isChecked.Value;
                    previewOneStepMenuItem?.RaisePropertyChanged(nameof(previewOneStepMenuItem.IconPath));
                }

                // Reports the item as checked only when the preview is both visible and expanded,
                // so a hidden preview unchecks it.
                return IsShowingLivePreview && LivePreview.IsExpanded;
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("An error occurred.", exception: ex);
                return false;
            }
        }
        private bool PreviewOneStep(bool? isChecked)
        {
            try
            {
                if (isChecked != null)
                {
                    if (!IsShowingLivePreview) { ShowLivePreview(); }

                    if (LivePreview == null)
                    {
                        LoggingService.Instance.Warning("LivePreview is null");
                        return false;
                    }

                    // Mirrors PreviewAllSteps but drives IsCollapsed. Between them, the two items
                    // represent the two sides of the same preview state.
                    LivePreview.IsCollapsed = isChecked.Value;
                    previewAllStepsMenuItem?.RaisePropertyChanged(nameof(previewAllStepsMenuItem.IconPath));
                }

                return IsShowingLivePreview && LivePreview.IsCollapsed;
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("An error occurred.", exception: ex);
                return false;
            }
        }
        private void ShowStepLimitReached()
        {
            // The check and the assignment happen together under the lock, so a second caller sees
            // the existing dialog and returns early.
            lock (SyncObject)
            {
                if (StepLimitReached != null)
                {
                    return;
                }

                StepLimitReached = new StepLimitReachedViewModel(Parent, Window);
            }

            // The step-limit dialog takes over from any discard or reconnect dialog that is
            // already open.
            DisposeDiscardCaptureViewModel();
            DisposeTranscriptionServiceReconnect();

            // When the dialog is dismissed, capture is stopped and the bar is closed regardless of
            // how it was dismissed.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await StepLimitReached?.Show();
                DisposeStepLimitReached();
                StopCapturing();
            });
        }
        private void ShowTranscriptionServiceReconnect()
        {
            // The reconnect prompt appears only when the microphone is live and the transcription
            // connection has errored. Muting, or a healthy connection, shows nothing.
            if ((ApplicationManager.AudioCaptureService?.IsMuted == false && ApplicationManager.TranscriptionService?.ConnectionErrored == true))
            {
                lock (SyncObject)
                {
                    if (TranscriptionServiceReconnect != null)
                    {
                        return;
                    }

                    TranscriptionServiceReconnect = new TranscriptionServiceReconnectViewModel(null, Window);
                }

                // After the prompt closes, its view model is disposed, so a later error event can
                // raise a new one.
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    DisposeDiscardCaptureViewModel();
                    await TranscriptionServiceReconnect?.Show();
                    DisposeTranscriptionServiceReconnect();
                });
            }
        }
        /// <summary>
        /// Both mute changes and connection-error changes re-check the same condition, so either
        /// order of events can bring up the prompt.
        /// </summary>
        private void OnAudioMutedChangedEvent(AudioMutedChangedEvent args) =>
            ShowTranscriptionServiceReconnect();
        /// <summary>
        /// Losing the ability to record ends the session exactly as the stop button does.
        /// </summary>
        private void OnCanNoLongerRecordEvent(CanNoLongerRecordEvent args) =>
            StopCapturing();
        /// <summary>
        /// Keeps the radio icons and the hide command in sync when the preview window changes its
        /// own state, for example when it is closed or expanded from its own UI.
        /// </summary>
        private void OnLivePreviewPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LivePreview.IsExpanded))
            {
                previewAllStepsMenuItem?.RaisePropertyChanged(nameof(previewAllStepsMenuItem.IconPath));
                previewOneStepMenuItem?.RaisePropertyChanged(nameof(previewOneStepMenuItem.IconPath));
            }
            else if (e.PropertyName == nameof(LivePreview.IsVisible))
            {
                this.RaisePropertyChanged(nameof(IsShowingLivePreview));
                previewAllStepsMenuItem?.RaisePropertyChanged(nameof(previewAllStepsMenuItem.IconPath));
                previewOneStepMenuItem?.RaisePropertyChanged(nameof(previewOneStepMenuItem.IconPath));
            }
        }
        private void OnManualScribeCaptureStateChangedEvent(ManualScribeCaptureStateChangedEvent args)
        {
            // The capture service publishes from its own threads; the bar follows on the UI thread,
            // after a button's own toggle has run.
            Dispatcher.UIThread.Post(() => OnManualScribeCaptureStateChanged());
        }

        private void OnManualScribeCaptureStateChanged()
        {
            AutoLaunchLivePreview();

            if (pauseResumeButton != null)
            {
                // The toggle is on while not paused. This corrects it when the state is changed by
                // something other than the button itself.
                pauseResumeButton.IsToggledOn = !IsPaused;
            }

            // Reaching the step limit is detected as a pause whose scribe ended with a cutoff, and
            // it triggers the blocking step-limit dialog.
            if (IsPaused && IsScribeEndingWithCutOff)
            {
                ShowStepLimitReached();
            }
        }
        private void OnTranscriptionServiceConnectionErroredChanged(TranscriptionServiceConnectionErroredChangedEvent args) =>
            ShowTranscriptionServiceReconnect();
        /// <summary>
        /// Each tick attempts one app-relative placement, and a successful placement stops the
        /// timer.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e) =>
            AutoPlaceWindowBasedOnAppLocation();
    }
}
