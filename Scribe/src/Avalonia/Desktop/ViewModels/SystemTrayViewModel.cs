/*
 * Drives the desktop tray icon and the state of its context menu. A one-second DispatcherTimer
 * polls the manual capture service. While recording it alternates the icon between two images, and
 * otherwise it shows the paused or idle icon. On each tick it also recomputes the boolean flags
 * that the tray menu binds to. Most menu commands publish a telemetry interaction event and then
 * forward to the shell's mini capture controls or to ApplicationManager services. Icons are
 * created lazily and cached, and a theme change clears the cache and reapplies the icon for the
 * current Status. Agentic pause and resume visibility comes from AgenticCaptureService and is
 * refreshed on every tick and on each setting-changed event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Extensions;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// Constructing an instance starts the timer and subscribes to theme and agentic-setting events, so
/// each instance keeps polling and reacting for as long as those subscriptions hold it.
/// </summary>
public class SystemTrayViewModel : ViewModelBase
{
    #region Fields

    private WindowIcon applicationIcon;
    /// <summary>
    /// The one-second interval sets the flash rate: each Recording tick swaps the image, so one
    /// full on/off cycle takes two seconds. DispatcherTimer ticks on the UI thread, so the bound
    /// setters raise change notifications there.
    /// </summary>
    private DispatcherTimer ApplicationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// This flag is set once and never cleared in this class, so the recording hint appears at most
    /// once per instance.
    /// </summary>
    private bool HasShownTrayHint;
    private WindowIcon idleIcon;
    private bool isActiveCapture;
    private bool isActiveCaptureNotShowingLivePreview;
    private bool isActiveCaptureShowingLivePreview;
    private bool isCapturingNotPaused;
    private bool isMutedCapture;
    private bool isPausedCapture;
    private bool isTrayPauseSectionVisible;
    private bool isTrayPauseVisible;
    private bool isTrayResumeVisible;
    /// <summary>
    /// Starts hidden only when the app begins in Headless visibility mode. Every other mode starts
    /// with the tray visible.
    /// </summary>
    private bool isTrayVisible = !(ApplicationState.VisibilityMode == Common.Models.VisibilityMode.Headless);
    private bool isUnmutedCapture;
    /// <summary>
    /// Only the hint check reads this field, to tell a fresh transition into Recording apart from a
    /// tick that stays in Recording.
    /// </summary>
    private ScribeCaptureState PreviousStatus;
    private WindowIcon recordingIcon;
    private WindowIcon recordingFlashIcon;
    private WindowIcon recordingPausedIcon;
    /// <summary>
    /// Flips on every Recording tick: true shows RecordingIcon and false shows RecordingFlashIcon.
    /// InvalidateIconCache reads it without flipping it, so a theme change keeps the current flash
    /// phase.
    /// </summary>
    private bool RecordingSwitch;
    /// <summary>
    /// Holds the state seen on the last tick that changed it. Until the first tick it holds the
    /// enum's default value.
    /// </summary>
    private ScribeCaptureState Status;

    #endregion Fields

    #region Properties

    /// <summary>
    /// RaiseAndSetIfChanged only notifies when the reference differs. Because the icons are cached,
    /// reassigning the same cached icon on a tick raises nothing.
    /// </summary>
    public WindowIcon ApplicationIcon
    {
        get => this.applicationIcon;
        set => this.RaiseAndSetIfChanged(ref this.applicationIcon, value);
    }

    /// <summary>
    /// Every use of this property goes through null-conditionals, so a null shell turns the
    /// forwarding commands and Exit into no-ops.
    /// </summary>
    public ShellViewModel ShellViewModel { get; }

    public bool IsActiveCapture
    {
        get => this.isActiveCapture;
        private set => this.RaiseAndSetIfChanged(ref this.isActiveCapture, value);
    }

    public bool IsActiveCaptureNotShowingLivePreview
    {
        get => this.isActiveCaptureNotShowingLivePreview;
        private set => this.RaiseAndSetIfChanged(ref this.isActiveCaptureNotShowingLivePreview, value);
    }

    public bool IsActiveCaptureShowingLivePreview
    {
        get => this.isActiveCaptureShowingLivePreview;
        private set => this.RaiseAndSetIfChanged(ref this.isActiveCaptureShowingLivePreview, value);
    }

    public bool IsCapturingNotPaused
    {
        get => this.isCapturingNotPaused;
        private set => this.RaiseAndSetIfChanged(ref this.isCapturingNotPaused, value);
    }

    public bool IsMutedCapture
    {
        get => this.isMutedCapture;
        private set => this.RaiseAndSetIfChanged(ref this.isMutedCapture, value);
    }

    public bool IsPausedCapture
    {
        get => this.isPausedCapture;
        private set => this.RaiseAndSetIfChanged(ref this.isPausedCapture, value);
    }

    /// <summary>
    /// This flag and the next two are set only by RefreshTrayPauseVisibility.
    /// </summary>
    public bool IsTrayPauseSectionVisible {
        get => this.isTrayPauseSectionVisible;
        private set => this.RaiseAndSetIfChanged(ref this.isTrayPauseSectionVisible, value);
    }

    public bool IsTrayPauseVisible {
        get => this.isTrayPauseVisible;
        private set => this.RaiseAndSetIfChanged(ref this.isTrayPauseVisible, value);
    }

    public bool IsTrayResumeVisible {
        get => this.isTrayResumeVisible;
        private set => this.RaiseAndSetIfChanged(ref this.isTrayResumeVisible, value);
    }

    /// <summary>
    /// This is the only tray flag with a public setter. Its initial value comes from the visibility
    /// mode at construction.
    /// </summary>
    public bool IsTrayVisible
    {
        get => this.isTrayVisible;
        set => this.RaiseAndSetIfChanged(ref this.isTrayVisible, value);
    }

    public bool IsUnmutedCapture
    {
        get => this.isUnmutedCapture;
        private set => this.RaiseAndSetIfChanged(ref this.isUnmutedCapture, value);
    }

    /// <summary>
    /// The idle icon is built by WindowsSystemTrayExtensions on every platform. The three recording
    /// icons below fall back to embedded PNG resources when not on Windows.
    /// </summary>
    protected WindowIcon IdleIcon => this.idleIcon ??= WindowsSystemTrayExtensions.CreateIdleIcon();

    /// <summary>
    /// The ??= keeps the first created icon. Once InvalidateIconCache nulls the field, the next
    /// read builds a fresh icon.
    /// </summary>
    protected WindowIcon RecordingIcon => this.recordingIcon ??=
        SystemService.Instance.IsWindows
            ? WindowsSystemTrayExtensions.CreateRecordingIcon()
            : WindowIconExtensions.LoadFromEmbeddedResource("Recording.png");

    protected WindowIcon RecordingFlashIcon => this.recordingFlashIcon ??=
        SystemService.Instance.IsWindows
            ? WindowsSystemTrayExtensions.CreateRecordingFlashIcon()
            : WindowIconExtensions.LoadFromEmbeddedResource("Recording-Flash.png");

    protected WindowIcon RecordingPausedIcon => this.recordingPausedIcon ??=
        SystemService.Instance.IsWindows
            ? WindowsSystemTrayExtensions.CreatePausedIcon()
            : WindowIconExtensions.LoadFromEmbeddedResource("Recording-Pause.png");

    #endregion Properties

    #region Commands

    public ICommand CompleteCaptureCommand
    {
        get => this.completeCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.completeCaptureCommand, value);
    }
    private ICommand completeCaptureCommand;

    public ICommand DiscardCaptureCommand
    {
        get => this.discardCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.discardCaptureCommand, value);
    }
    private ICommand discardCaptureCommand;

    public ICommand ExitCommand
    {
        get => this.exitCommand;
        set => this.RaiseAndSetIfChanged(ref this.exitCommand, value);
    }
    private ICommand exitCommand;

    public ICommand HideLivePreviewCommand
    {
        get => this.hideLivePreviewCommand;
        set => this.RaiseAndSetIfChanged(ref this.hideLivePreviewCommand, value);
    }
    private ICommand hideLivePreviewCommand;

    public ICommand MuteCaptureCommand
    {
        get => this.muteCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.muteCaptureCommand, value);
    }
    private ICommand muteCaptureCommand;

    public ICommand PauseCaptureCommand
    {
        get => this.pauseCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.pauseCaptureCommand, value);
    }
    private ICommand pauseCaptureCommand;

    public ICommand PauseAgenticCaptureCommand {
        get => this.pauseAgenticCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.pauseAgenticCaptureCommand, value);
    }
    private ICommand pauseAgenticCaptureCommand;

    public ICommand RestoreCommand
    {
        get => this.restoreCommand;
        set => this.RaiseAndSetIfChanged(ref this.restoreCommand, value);
    }
    private ICommand restoreCommand;

    public ICommand ResumeCaptureCommand
    {
        get => this.resumeCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.resumeCaptureCommand, value);
    }
    private ICommand resumeCaptureCommand;

    public ICommand ResumeAgenticCaptureCommand {
        get => this.resumeAgenticCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.resumeAgenticCaptureCommand, value);
    }
    private ICommand resumeAgenticCaptureCommand;

    public ICommand ShowLivePreviewCommand
    {
        get => this.showLivePreviewCommand;
        set => this.RaiseAndSetIfChanged(ref this.showLivePreviewCommand, value);
    }
    private ICommand showLivePreviewCommand;

    public ICommand UnmuteCaptureCommand
    {
        get => this.unmuteCaptureCommand;
        set => this.RaiseAndSetIfChanged(ref this.unmuteCaptureCommand, value);
    }
    private ICommand unmuteCaptureCommand;

    #endregion Commands

    #region Constructors

    /// <summary>
    /// The idle icon is assigned before the timer starts, because the first tick only arrives one
    /// interval later. The agentic flags are refreshed at the end, so they are correct before any
    /// tick.
    /// </summary>
    public SystemTrayViewModel(ShellViewModel shellViewModel)
    {
        this.ShellViewModel = shellViewModel;

        this.ApplicationIcon = this.IdleIcon;
        this.ExitCommand = ReactiveCommand.Create(this.Exit);
        this.RestoreCommand = ReactiveCommand.Create(this.RestoreMainWindow);
        // Telemetry is published before the forward. The event is therefore logged even when the
        // control chain is null and nothing stops.
        this.CompleteCaptureCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_stop_recording_button"));
            this.ShellViewModel?.RecordingControls?.MiniCaptureControls?.StopCapturing();
        });
        this.DiscardCaptureCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_delete_recording_button"));
            this.ShellViewModel?.RecordingControls?.MiniCaptureControls?.DiscardCapture();
        });
        this.HideLivePreviewCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_hide_live_preview_button"));
            this.ShellViewModel?.RecordingControls?.MiniCaptureControls?.HideLivePreview();
        });
        // The Mute and Unmute menu items are shown through IsUnmutedCapture and IsMutedCapture.
        // Those flags only change on the next tick, so the menu can lag by up to a second.
        this.MuteCaptureCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_mute_button"));
            ApplicationManager.AudioCaptureService?.Mute();
        });
        // Pause and Resume act on the service directly. The paused icon and flags appear only when
        // the next tick polls the new state.
        this.PauseCaptureCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_pause_recording_button"));
            ApplicationManager.ManualScribeCaptureService?.Pause();
        });
        this.ResumeCaptureCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_resume_recording_button"));
            ApplicationManager.ManualScribeCaptureService?.Resume();
        });
        this.ShowLivePreviewCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_show_live_preview_button"));
            this.ShellViewModel?.RecordingControls?.MiniCaptureControls?.ShowLivePreview(false);
        });
        this.UnmuteCaptureCommand = ReactiveCommand.Create(() =>
        {
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(
                "clicked_tray_menu_unmute_button"));
            ApplicationManager.AudioCaptureService?.Unmute();
        });
        // The command parameter is the pause duration in hours, passed straight to
        // PauseAgenticCapture.
        this.PauseAgenticCaptureCommand = ReactiveCommand.CreateFromTask<double>(this.PauseAgenticCapture);
        // Unlike the other menu commands, this one publishes no telemetry. The resume item's
        // visibility updates on the next tick or on a setting-changed event.
        this.ResumeAgenticCaptureCommand = ReactiveCommand.Create(() => {
            ApplicationManager.AgenticCaptureService?.Resume();
        });

        ApplicationTimer.Tick += this.OnApplicationTimerTick;
        ApplicationTimer.Start();

        // When there is no current Application, theme changes are never observed and the cached
        // icons are kept.
        if (Application.Current is not null) {
            Application.Current.ActualThemeVariantChanged += this.OnWindowsThemeChanged;
        }

        // The handler marshals to the UI thread, so the event can be published from any thread.
        EventAggregator.Instance.Subscribe<AgenticCaptureSettingChangedEvent>(this.OnAgenticCaptureSettingChangedEvent);
        this.RefreshTrayPauseVisibility();
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Quitting is delegated to the shell. Nothing happens when ShellViewModel is null.
    /// </summary>
    private void Exit()
    {
        this.ShellViewModel?.RequestQuit(null);
    }

    private void OnWindowsThemeChanged(object sender, EventArgs e)
    {
        this.InvalidateIconCache();
    }

    /// <summary>
    /// Nulls all four cached icons so the getters rebuild them for the new theme. It then picks the
    /// icon for Status with the same mapping as the tick, but without flipping RecordingSwitch.
    /// </summary>
    private void InvalidateIconCache()
    {
        this.idleIcon = null;
        this.recordingIcon = null;
        this.recordingFlashIcon = null;
        this.recordingPausedIcon = null;

        // Icon creation can throw here. If it does, a warning is logged and ApplicationIcon keeps
        // its previous value, while the fields stay null and are retried on the next read.
        try
        {
            this.ApplicationIcon = this.Status switch
            {
                ScribeCaptureState.Recording => this.RecordingSwitch
                    ? this.RecordingIcon
                    : this.RecordingFlashIcon,
                ScribeCaptureState.Paused => this.RecordingPausedIcon,
                _ => this.IdleIcon
            };
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warning("Failed to refresh tray icon.", ex: ex);
        }
    }

    /// <summary>
    /// The first half updates the icon and the one-time hint. The second half recomputes the menu
    /// flags on every tick, because mute and live-preview state can change without any capture
    /// state change.
    /// </summary>
    private void OnApplicationTimerTick(object sender, EventArgs e)
    {
        // A missing capture service counts as Idle, which gives the idle icon and hides every
        // capture menu item.
        ScribeCaptureState status = ApplicationManager.ManualScribeCaptureService?.State ?? ScribeCaptureState.Idle;
        
        // Recording always re-enters this block, even when unchanged, so the icon toggles each tick.
        // Other states only re-enter when the state actually changes.
        if (status != this.Status || status == ScribeCaptureState.Recording)
        {
            // This assignment has to come before Status is overwritten. On a
            // Recording-to-Recording tick both fields become Recording, which keeps the hint from
            // repeating.
            this.PreviousStatus = this.Status;
            this.Status = status;

            // Show a one-time hint when capture first transitions to Recording.
            // This surfaces the tray-based controls that are otherwise hidden when the window is open.
            if (this.Status == ScribeCaptureState.Recording &&
                this.PreviousStatus != ScribeCaptureState.Recording &&
                !this.HasShownTrayHint)
            {
                // The flag is set even when PlatformSystemService is null, so a missing service
                // skips the hint for good rather than deferring it.
                this.HasShownTrayHint = true;
                ApplicationManager.PlatformSystemService?.ShowTrayNotification(
                    "Scribe Desktop",
                    "Right-click the tray icon to pause, mute, or stop recording.");
            }

            // Flash icon between Recording.png and Recording-Flash.png
            if (this.Status == ScribeCaptureState.Recording)
            {
                // Toggling before assigning means the first Recording tick shows RecordingIcon when
                // RecordingSwitch began as false.
                this.RecordingSwitch = !this.RecordingSwitch;

                if (this.RecordingSwitch)
                {
                    this.ApplicationIcon = this.RecordingIcon;
                }
                else
                {
                    this.ApplicationIcon = this.RecordingFlashIcon;
                }
            }
            else if (this.Status == ScribeCaptureState.Paused)
            {
                // Paused and the default case are reached only on a real state change, so these
                // icons are assigned once per transition.
                this.ApplicationIcon = this.RecordingPausedIcon;
            }
            else
            {
                this.ApplicationIcon = this.IdleIcon;
            }
        }

        // Both Recording and Paused count as an active capture for the menu items.
        bool isActive = this.Status == ScribeCaptureState.Recording ||
                        this.Status == ScribeCaptureState.Paused;

        // Comparing with == true maps a null anywhere in the chain to false.
        bool isTranscribingAudio = this.ShellViewModel?.RecordingControls?.MiniCaptureControls?.IsTranscribingAudio == true;

        bool isMuted = ApplicationManager.AudioCaptureService?.IsMuted == true;

        bool isShowingLivePreview = this.ShellViewModel?.RecordingControls?.MiniCaptureControls?.IsShowingLivePreview == true;

        // Example: Recording, transcribing, not muted gives IsActiveCapture, IsCapturingNotPaused
        // and IsUnmutedCapture true, and IsMutedCapture false. Paused with the preview shown gives
        // IsPausedCapture and IsActiveCaptureShowingLivePreview true, and IsCapturingNotPaused
        // false.
        this.IsActiveCapture = isActive;
        this.IsActiveCaptureNotShowingLivePreview = isActive && !isShowingLivePreview;
        this.IsActiveCaptureShowingLivePreview = isActive && isShowingLivePreview;
        this.IsCapturingNotPaused = this.Status == ScribeCaptureState.Recording;
        // Both mute flags need isTranscribingAudio. When audio is not transcribed, neither the
        // Mute nor the Unmute item shows.
        this.IsMutedCapture = isActive && isTranscribingAudio && isMuted;
        this.IsPausedCapture = this.Status == ScribeCaptureState.Paused;
        this.IsUnmutedCapture = isActive && isTranscribingAudio && !isMuted;

        // Refreshing on every tick keeps the agentic flags in step with CurrentPauseControl even
        // when no setting-changed event arrives.
        this.RefreshTrayPauseVisibility();
    }

    /// <summary>
    /// Single source of truth for the three per-state visibility flags.
    /// </summary>
    private void RefreshTrayPauseVisibility()
    {
        // ResolveTrayVisibility maps the current pause control to the section, Pause and Resume
        // visibility. The three flags are always set together from one result.
        AgenticCaptureService.TrayPauseVisibility visibility = AgenticCaptureService.ResolveTrayVisibility(
            AgenticCaptureService.CurrentPauseControl);

        this.IsTrayPauseSectionVisible = visibility.IsSectionVisible;
        this.IsTrayPauseVisible = visibility.IsPauseVisible;
        this.IsTrayResumeVisible = visibility.IsResumeVisible;
    }

    private void OnAgenticCaptureSettingChangedEvent(AgenticCaptureSettingChangedEvent args)
    {
        // The InvokeAsync is not awaited, so the refresh runs later on the UI thread, where the
        // bound setters must raise their notifications.
        Dispatcher.UIThread.InvokeAsync(this.RefreshTrayPauseVisibility);
    }

    /// <summary>
    /// The window is restored only while the shell reports IsIdle. In any other state the menu item
    /// does nothing.
    /// </summary>
    private void RestoreMainWindow()
    {
        if (this.ShellViewModel?.IsIdle == true)
        {
            this.ShellViewModel?.Restore();
        }
    }

    /// <summary>
    /// When RequiresConfirmation is true, the main window is restored first and a confirmation
    /// dialog is shown, and a false result returns without pausing. The using disposes the dialog
    /// view model after the await on both outcomes. Otherwise the pause is applied at once.
    /// </summary>
    private async Task PauseAgenticCapture(double hours)
    {
        if (AgenticCaptureService.RequiresConfirmation(hours)) {
            this.ShellViewModel?.Restore();
            using PauseAgenticCaptureViewModel confirmation = new PauseAgenticCaptureViewModel(this.ShellViewModel);
            if (!await confirmation.Show(false, true)) {
                return;
            }
        }

        // This call does nothing when the agentic service is null. The tray flags pick up the new
        // pause state on the next refresh.
        ApplicationManager.AgenticCaptureService?.Pause(hours);
    }

    #endregion Methods
}
