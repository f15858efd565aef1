using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.Capture;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Models.WebAPI.UserData;

namespace Scribe.Common.Services;

/// <summary>
/// Workflow mapping's capture: while the user's preferences ask for actions and nothing pauses it,
/// it turns the platform's input into actions of the approved applications (their app tags) and
/// hands them to the upload service; input in other applications is only counted. A heartbeat
/// reports the counters and the applications seen since the last one.
/// </summary>
public class BackgroundScribeCaptureService : IBackgroundScribeCaptureService
{
    private static readonly TimeSpan StateCheckInterval = TimeSpan.FromSeconds(15);

    private readonly IInputHookService? inputHook;
    private readonly HashSet<string> ignoredBundles = [];
    private readonly Dictionary<string, string> seenApplications = [];
    private readonly Timer stateTimer;
    private readonly object syncObject = new();
    private readonly Timer typingTimer;
    private int capturedActions;
    private DateTime heartbeatDueAt = DateTime.UtcNow;
    private int ignoredActions;
    private bool isHeld;
    private bool isStopped;
    private long lastMoveAt;
    private Point lastPoint;
    private long lastScrollAt;
    private KeyboardSequenceAction? typing;
    private Task work = Task.CompletedTask;

    public BackgroundScribeCaptureService(IInputHookService? inputHook)
    {
        this.inputHook = inputHook;

        if (inputHook != null)
        {
            inputHook.KeyPressed += OnKeyPressed;
            inputHook.MouseMoved += OnMouseMoved;
            inputHook.MousePressed += OnMousePressed;
            inputHook.MouseScrolled += OnMouseScrolled;
        }

        typingTimer = new Timer(_ => Enqueue(FlushTyping));
        EventAggregator.Instance.Subscribe<AgenticCaptureSettingChangedEvent>(OnAgenticCaptureSettingChanged);
        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
        UpdateState();
        stateTimer = new Timer(_ => OnStateTimer(), null, StateCheckInterval, StateCheckInterval);
    }

    /// <summary>
    /// All screens: the background capture follows the user everywhere.
    /// </summary>
    public CaptureSource CaptureSource { get; } = new ScreenCaptureSource(null);

    public bool IsCapturingLabels => State == ScribeCaptureState.Recording;

    public bool IsIdle => State == ScribeCaptureState.Idle;

    public bool IsRunning => State is ScribeCaptureState.Recording or ScribeCaptureState.Paused;

    public DateTime? LastHeartbeatSentAt { get; private set; }

    public long StartTimestamp { get; private set; }

    public ScribeCaptureState State { get; private set; }

    private static IAgenticCaptureUploadService? Uploader => ApplicationManager.AgenticCaptureUploadService;

    /// <summary>
    /// The approved application whose desktop patterns name the bundle (compared in lower case).
    /// </summary>
    public static AppTag? FindAppTag(string? bundle) =>
        bundle == null ? null : Settings.Instance.AgenticCaptureSettings.AppTags.FirstOrDefault(tag => tag.DesktopPatterns.Contains(bundle.ToLowerInvariant()));

    /// <summary>
    /// Stops capturing and drops the typing not yet handed on.
    /// </summary>
    public void Cancel()
    {
        lock (syncObject)
        {
            typing = null;
            isStopped = true;
        }

        UpdateState();
    }

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<AgenticCaptureSettingChangedEvent>(OnAgenticCaptureSettingChanged);
        EventAggregator.Instance.Unsubscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
        stateTimer.Dispose();
        typingTimer.Dispose();
        Cancel();

        if (inputHook != null)
        {
            inputHook.KeyPressed -= OnKeyPressed;
            inputHook.MouseMoved -= OnMouseMoved;
            inputHook.MousePressed -= OnMousePressed;
            inputHook.MouseScrolled -= OnMouseScrolled;
        }
    }

    public BackgroundCaptureStats GetStats()
    {
        lock (syncObject)
        {
            return new BackgroundCaptureStats(capturedActions, ignoredActions, [.. ignoredBundles]);
        }
    }

    /// <summary>
    /// Holds the capture until Resume.
    /// </summary>
    public void Pause()
    {
        isHeld = true;
        UpdateState();
    }

    public void Resume()
    {
        isHeld = false;
        isStopped = false;
        UpdateState();
    }

    /// <summary>
    /// Logs the counters since the last heartbeat (the capture's and the upload's) as the
    /// agentic_capture_heartbeat telemetry event, registers the applications seen since then for
    /// workflow discovery, and starts the counting again.
    /// </summary>
    public async Task SendHeartbeat()
    {
        Dictionary<string, object> data;
        List<RegisteredApplication> applications;

        lock (syncObject)
        {
            var (discarded, ready) = Uploader?.GetAndResetHeartbeatCounters() ?? (0, 0);
            data = new Dictionary<string, object>
            {
                ["state"] = State.ToString(),
                ["captured_actions"] = capturedActions,
                ["ignored_actions"] = ignoredActions,
                ["ignored_bundles"] = string.Join(",", ignoredBundles),
                ["discarded_actions"] = discarded,
                ["ready_actions"] = ready,
                ["pending_actions"] = Uploader?.PendingUploadActionCount ?? 0,
                ["pending_disk_actions"] = Uploader?.PendingUploadDiskActionCount ?? 0
            };
            applications = seenApplications.Select(item => new RegisteredApplication { Bundle = item.Key, Name = item.Value }).ToList();
            capturedActions = 0;
            ignoredActions = 0;
            ignoredBundles.Clear();
            seenApplications.Clear();
            LastHeartbeatSentAt = DateTime.UtcNow;
            heartbeatDueAt = LastHeartbeatSentAt.Value + ApplicationState.ClientControl.AgenticCaptureHeartbeatFrequency;
        }

        EventAggregator.Instance.Publish(new TelemetryLogEvent("agentic_capture_heartbeat", data));

        if (applications.Count > 0 && ApplicationManager.ScribeWebAPIService is { } service && !(await service.RegisterDiscoverWorkflowsApplications(applications)).IsSuccessful)
        {
            LoggingService.Instance.Warning("The applications seen by workflow mapping were not registered.");
        }
    }

    /// <summary>
    /// Ends the capture; what was typed is handed on first.
    /// </summary>
    public Task Stop()
    {
        Enqueue(FlushTyping);
        isStopped = true;
        UpdateState();

        return work;
    }

    /// <summary>
    /// Recording while the upload service captures actions and the hook runs; Paused while the
    /// user paused or turned it off, or it is held; else Idle. Errored when the hook can't start.
    /// </summary>
    internal void UpdateState()
    {
        var uploader = Uploader;
        var state = isStopped || uploader?.IsActive != true ? ScribeCaptureState.Idle
            : isHeld || ApplicationState.BackgroundCapture.IsPausedOrDisabled ? ScribeCaptureState.Paused
            : !uploader.IsCapturingActions ? ScribeCaptureState.Idle
            : ScribeCaptureState.Recording;

        lock (syncObject)
        {
            if (state == State || (state == ScribeCaptureState.Recording && State == ScribeCaptureState.Errored))
            {
                return;
            }

            if (state == ScribeCaptureState.Recording)
            {
                try
                {
                    (inputHook ?? throw new PlatformNotSupportedException("This platform gives no input hook.")).Start();
                    StartTimestamp = SystemService.Instance.CurrentTimestamp;

                    // Keys count for the application that has the focus, which is followed among
                    // the approved ones.
                    _ = ApplicationManager.ControlCaptureService?.StartFocusTracking(CaptureSource, bundle => FindAppTag(bundle) != null);
                }
                catch (Exception exception)
                {
                    LoggingService.Instance.Warning("Workflow mapping can't receive input.", exception);
                    state = ScribeCaptureState.Errored;
                }
            }
            else if (State == ScribeCaptureState.Recording)
            {
                inputHook?.Stop();

                // A manual recording goes on with the focus tracking.
                if (ApplicationManager.ManualScribeCaptureService?.IsRunning != true)
                {
                    ApplicationManager.ControlCaptureService?.StopFocusTracking();
                }

                Enqueue(FlushTyping);
            }

            LoggingService.Instance.Information($"Workflow mapping: {State} -> {state}.");
            State = state;
        }
    }

    /// <summary>
    /// The context of the input, or null (counted as ignored) when its application is not approved.
    /// </summary>
    private ControlContext? Approve(ControlContext? context)
    {
        var bundle = context?.ApplicationBundle;

        lock (syncObject)
        {
            if (!string.IsNullOrEmpty(bundle))
            {
                seenApplications[bundle] = context!.ApplicationName ?? bundle;
                SystemService.Instance.ApplicationCaptureSnapshot = new ApplicationCaptureSnapshot(bundle, context.ApplicationName ?? bundle);
            }

            if (FindAppTag(bundle) != null)
            {
                return context;
            }

            ignoredActions++;
            ignoredBundles.Add(bundle ?? string.Empty);

            return null;
        }
    }

    /// <summary>
    /// Fills the action from the context, with a downscaled screenshot at the point, and hands it on.
    /// </summary>
    private void Capture(ScribeAction action, ControlContext context, Point point, long timestamp)
    {
        var (screenshot, bounds) = ApplicationManager.ScreenCaptureService?.GetImmediateScreenshot(point, CaptureSource, timestamp, true) ?? ([], Rectangle.Empty);
        action.ApplicationBundle = context.ApplicationBundle;
        action.ApplicationName = context.ApplicationName;
        action.AssetInformation = context.AssetInformation;
        action.BrowserUrl = context.BrowserUrl;
        action.Position = point;
        action.RawScreenshot = screenshot.Length > 0 ? screenshot : null;
        action.ScreenshotBounds = screenshot.Length > 0 ? bounds : null;
        action.ScreenshotFormat = "jpeg";
        action.StartTimestamp = timestamp;
        action.EndTimestamp = timestamp;
        action.WindowName = context.WindowName;

        if (action is KeyboardSequenceAction sequence)
        {
            typing = sequence;
            typingTimer.Change(ApplicationState.ClientControl.ActionCapturingBufferingTime, Timeout.Infinite);

            return;
        }

        HandOn(action);
    }

    /// <summary>
    /// Runs the input's handling after what came before it, off the hook's thread.
    /// </summary>
    private void Enqueue(Action handle)
    {
        lock (syncObject)
        {
            work = work.ContinueWith(_ =>
            {
                try
                {
                    handle();
                }
                catch (Exception exception)
                {
                    LoggingService.Instance.Warning("Workflow mapping could not handle the input.", exception);
                }
            }, TaskScheduler.Default);
        }
    }

    private void FlushTyping()
    {
        var sequence = Interlocked.Exchange(ref typing, null);

        if (sequence != null && !sequence.IsEmpty)
        {
            HandOn(sequence);
        }
    }

    private void HandOn(ScribeAction action)
    {
        Uploader?.Add(action);

        lock (syncObject)
        {
            capturedActions++;
        }

        if (action.RawScreenshot != null)
        {
            EventAggregator.Instance.Publish(new AgenticScreenshotCapturedEvent(action.RawScreenshot, action.Kind, action.Description, action.ApplicationBundle));
        }
    }

    private void OnAgenticCaptureSettingChanged(AgenticCaptureSettingChangedEvent e) => UpdateState();

    private void OnApplicationStateChanged(ApplicationStateChangedEvent e) => UpdateState();

    /// <summary>
    /// A shortcut becomes a combination step; typed text joins the sequence of its window until
    /// the buffering time passes without a key or the user does something else.
    /// </summary>
    private void OnKeyPressed(KeyboardEvent e) => Enqueue(() =>
    {
        if (State != ScribeCaptureState.Recording)
        {
            return;
        }

        var controls = ApplicationManager.ControlCaptureService;

        if (Approve(controls?.FocusedControlContext) is not { } context)
        {
            return;
        }

        var isShortcut = e.Modifiers is { IsEmpty: false } modifiers && (modifiers.Control || modifiers.Alt || modifiers.Windows || modifiers.Command || modifiers.Option) || e.Text == null;
        var next = new KeyboardSequenceAction { ApplicationBundle = context.ApplicationBundle, WindowName = context.WindowName, IsPassword = context.IsPassword };

        if (!isShortcut && typing != null && ScribeAction.CanMergeIntoSequence(typing, next))
        {
            typing.KeyboardEvents.Add(e);
            typing.EndTimestamp = e.Timestamp;
            typingTimer.Change(ApplicationState.ClientControl.ActionCapturingBufferingTime, Timeout.Infinite);

            return;
        }

        FlushTyping();
        var point = context.ControlBounds?.GetCenter() ?? lastPoint;
        KeyboardAction action = isShortcut ? new KeyboardCombinationAction() : next;
        action.KeyboardEvents.Add(e);
        Capture(action, context, point, e.Timestamp);
    });

    /// <summary>
    /// Moves arrive many times a second; while move actions are off, none is queued.
    /// </summary>
    private void OnMouseMoved(MouseEvent e)
    {
        if (!ApplicationState.ClientControl.IsMouseMoveActionEnabled)
        {
            return;
        }

        Enqueue(() =>
        {
            if (State == ScribeCaptureState.Recording && e.Timestamp - lastMoveAt >= ApplicationState.ClientControl.MouseMoveActionThrottle)
            {
                lastMoveAt = e.Timestamp;
                OnPointer(new MouseMoveAction(), e, false);
            }
        });
    }

    private void OnMousePressed(MouseEvent e) => Enqueue(() =>
    {
        if (State == ScribeCaptureState.Recording)
        {
            FlushTyping();
            ApplicationManager.ControlCaptureService?.BeginClick(e.Timestamp);
            OnPointer(new MouseAction { Button = e.Button }, e, true);
        }
    });

    private void OnMouseScrolled(MouseEvent e, int notches) => Enqueue(() =>
    {
        if (State == ScribeCaptureState.Recording && ApplicationState.ClientControl.IsScrollActionEnabled && e.Timestamp - lastScrollAt >= ApplicationState.ClientControl.ScrollActionThrottle)
        {
            lastScrollAt = e.Timestamp;
            OnPointer(new ScrollAction { ScrollPosition = new Point(0, notches) }, e, false);
        }
    });

    /// <summary>
    /// A click, scroll or move at the pointer, in the control there.
    /// </summary>
    private void OnPointer(ScribeAction action, MouseEvent e, bool isLabelCaptured)
    {
        var point = lastPoint = new Point(e.X, e.Y);

        if (Approve(ApplicationManager.ControlCaptureService?.CaptureControlContext(CaptureSource, point, isLabelCaptured)) is not { } context)
        {
            return;
        }

        if (action is MouseAction click)
        {
            click.TargetText = context.Label;
            click.Description = context.Label;
        }

        Capture(action, context, point, e.Timestamp);
    }

    /// <summary>
    /// A timed pause ends with no event, and the heartbeat is due every few minutes.
    /// </summary>
    private void OnStateTimer()
    {
        try
        {
            UpdateState();

            if (ApplicationState.ClientControl.IsAgenticCaptureHeartbeatEnabled && ApplicationState.BackgroundCapture.IsVisible && DateTime.UtcNow >= heartbeatDueAt)
            {
                SendHeartbeat().Wait();
            }
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("The workflow mapping heartbeat failed.", exception);
        }
    }
}
