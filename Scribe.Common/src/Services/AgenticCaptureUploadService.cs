using System.Text.Json;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.AgenticCaptureWebAPI;
using Scribe.Common.Models.AgenticCaptureWebAPI.Actions;
using Scribe.Common.Models.WebAPI.Scribe.Actions;

namespace Scribe.Common.Services;

/// <summary>
/// Queues workflow-mapping actions and uploads them: as bundles through presign and PUT when
/// bundling is on, on-premise (SPS) bundles when the organization asks for it, else as action
/// payloads. Actions that could not be sent wait in the disk queue of the user who recorded them,
/// and failed uploads back off. Nothing is captured or sent unless the signed-in user's token carries
/// the background-capture entitlement. Refresh syncs the user's Discover Workflows preferences.
/// </summary>
public class AgenticCaptureUploadService : IAgenticCaptureUploadService
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

    private readonly object syncObject = new();
    private readonly List<AgenticCaptureAction> queue = [];
    private readonly Timer timer;
    private TimeSpan backoff = TimeSpan.Zero;
    private int discardedSinceHeartbeat;
    private bool isFlushing;
    private DateTime nextAttempt = DateTime.MinValue;
    private int readySinceHeartbeat;
    private string? owner;

    public AgenticCaptureUploadService() : this(FlushInterval) { }

    internal AgenticCaptureUploadService(TimeSpan flushInterval)
    {
        lock (syncObject)
        {
            Follow();
        }

        timer = new Timer(_ => OnTimer(), null, flushInterval, flushInterval);
    }

    public int DiscardedActions { get; private set; }

    /// <summary>
    /// Workflow mapping shows and the signed-in user's token carries the entitlement; Dev Tools'
    /// overrides change what shows, never the entitlement.
    /// </summary>
    public bool IsActive => Settings.Instance.User != null && IsEntitled && ApplicationState.BackgroundCapture.IsVisible;

    public bool IsCapturingActions => IsCapturing && ApplicationState.BackgroundCapture.UserPreferences?.IsActionCaptureEnabled == true;

    public bool IsCapturingProcesses => IsCapturing && ApplicationState.BackgroundCapture.UserPreferences?.IsProcessCaptureEnabled == true;

    public bool IsSPSEnabled => ApplicationState.BackgroundCapture.UserPreferences?.IsSPSEnabledForAgenticCapture == true;

    public DateTime LastUserPreferencesSync { get; set; }

    public int PendingUploadActionCount
    {
        get
        {
            lock (syncObject)
            {
                return queue.Count;
            }
        }
    }

    public int PendingUploadDiskActionCount { get; private set; }

    public bool SuppressPreferencesSync { get; set; }

    public int TotalDiscardedActions { get; private set; }

    public TimeSpan UserPreferenceFrequencyCheck => ApplicationState.ClientControl.AgenticCaptureUploadUserPreferencesFrequency;

    private static bool IsEntitled => ApplicationManager.ScribeAuthenticationService?.HasBackgroundCaptureEntitlement == true;

    private string DiskQueuePath => Path.Combine(SystemService.Instance.LocalApplicationDataPath, IAgenticCaptureUploadService.AgenticCaptureFolder, "disk-queue", owner!, "actions.json");

    private bool IsCapturing => IsActive && !ApplicationState.BackgroundCapture.IsPausedOrDisabled;

    /// <summary>
    /// Queues the action while actions are captured; otherwise, or when the queue in memory is
    /// full, an action is discarded (the oldest, for a full queue). A full bundle is sent at once.
    /// </summary>
    public void Add(ScribeAction action)
    {
        var converted = IsCapturingActions ? AgenticCaptureAction.From(action) : null;
        int count;

        lock (syncObject)
        {
            Follow();

            if (converted == null || owner != Settings.Instance.User?.ID)
            {
                Discard(1);
                return;
            }

            converted.AppTagID = BackgroundScribeCaptureService.FindAppTag(action.ApplicationBundle)?.ID.ToString();
            queue.Add(converted);
            readySinceHeartbeat++;

            // What waits on disk comes first; the rest is the queue in memory.
            var overflow = queue.Count - PendingUploadDiskActionCount - ApplicationState.ClientControl.AgenticCaptureUploadMaxQueueSize;

            if (overflow > 0)
            {
                queue.RemoveRange(PendingUploadDiskActionCount, overflow);
                Discard(overflow);
            }

            count = queue.Count;
        }

        if (count >= Math.Max(1, ApplicationState.ClientControl.AgenticCaptureUploadMaxActionsPerBundle))
        {
            _ = FlushAsync();
        }
    }

    /// <summary>
    /// Keeps what was not sent in the disk queue for the next start.
    /// </summary>
    public void Dispose()
    {
        timer.Dispose();

        lock (syncObject)
        {
            WriteDiskQueue();
        }
    }

    /// <summary>
    /// Sends what is queued, unless a failed upload is still backing off. True when nothing is
    /// left to send.
    /// </summary>
    public async Task<bool> FlushAsync()
    {
        List<AgenticCaptureAction> actions;

        lock (syncObject)
        {
            Follow();

            // Nothing goes up without a signed-in user whose token carries the entitlement.
            if (isFlushing || DateTime.UtcNow < nextAttempt || owner == null || !IsEntitled)
            {
                return queue.Count == 0;
            }

            // Actions past their age are no longer worth sending: those waiting on disk after the
            // retainment period, the others after the queue's age limit.
            var retainment = TimeSpan.FromMilliseconds(ApplicationState.ClientControl.ActionRetainmentPeriod);
            var onDisk = queue.Take(PendingUploadDiskActionCount).Where(action => DateTime.UtcNow - action.Timestamp <= retainment).ToList();
            actions = [.. onDisk, .. queue.Skip(PendingUploadDiskActionCount).Where(action => DateTime.UtcNow - action.Timestamp <= ApplicationState.ClientControl.AgenticCaptureUploadMaxQueueAge)];
            Discard(queue.Count - actions.Count);
            queue.Clear();
            queue.AddRange(actions);
            PendingUploadDiskActionCount = onDisk.Count;
            isFlushing = actions.Count > 0;

            if (actions.Count == 0)
            {
                WriteDiskQueue();

                return true;
            }
        }

        var sent = 0;

        try
        {
            sent = await SendAsync(actions);
        }
        finally
        {
            lock (syncObject)
            {
                queue.RemoveRange(0, sent);
                isFlushing = false;

                // Each failure waits longer, from the initial delay up to the maximum.
                backoff = sent == actions.Count
                    ? TimeSpan.Zero
                    : TimeSpan.FromTicks(Math.Clamp(backoff.Ticks * 2, ApplicationState.ClientControl.AgenticCaptureUploadBackoffInitialDelay.Ticks, ApplicationState.ClientControl.AgenticCaptureUploadBackoffMaxDelay.Ticks));
                nextAttempt = DateTime.UtcNow + backoff;
                WriteDiskQueue();
            }
        }

        return sent == actions.Count;
    }

    public (int DiscardedSinceHeartbeat, int ReadySinceHeartbeat) GetAndResetHeartbeatCounters()
    {
        lock (syncObject)
        {
            var counters = (discardedSinceHeartbeat, readySinceHeartbeat);
            discardedSinceHeartbeat = 0;
            readySinceHeartbeat = 0;

            return counters;
        }
    }

    /// <summary>
    /// Fetches the user's Discover Workflows preferences, takes their approved applications, and
    /// lets ApplicationState resolve again.
    /// </summary>
    public void Refresh() => _ = RefreshAsync();

    public void Reset()
    {
        lock (syncObject)
        {
            queue.Clear();
            DiscardedActions = 0;
            TotalDiscardedActions = 0;
            discardedSinceHeartbeat = 0;
            readySinceHeartbeat = 0;
            WriteDiskQueue();
        }
    }

    internal async Task RefreshAsync()
    {
        if (ApplicationManager.ScribeWebAPIService is not { } service || Settings.Instance.User == null)
        {
            return;
        }

        var result = await service.FetchDiscoverWorkflowsPreferences();

        if (!result.IsSuccessful)
        {
            return;
        }

        LastUserPreferencesSync = DateTime.UtcNow;
        ApplicationState.BackgroundCapture.UserPreferences = result.Value;
        Settings.Instance.AgenticCaptureSettings.AppTags = result.Value.AppTags?.Where(tag => tag != null).ToList() ?? [];
        ApplicationState.Refresh();
    }

    private List<AgenticCaptureAction> ReadDiskQueue()
    {
        try
        {
            var texts = SystemService.Instance.ReadFile(DiskQueuePath)?.Deserialize<List<string>>() ?? [];

            return texts.Select(ReadAction).OfType<AgenticCaptureAction>().ToList();
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not read the agentic capture disk queue.", exception);

            return [];
        }
    }

    /// <summary>
    /// An action of the disk queue, read as the type its kind names.
    /// </summary>
    private static AgenticCaptureAction? ReadAction(string json)
    {
        using var document = JsonDocument.Parse(json);
        var type = document.RootElement.GetProperty("kind").GetString() switch
        {
            nameof(ActionKind.MouseClickAction) => typeof(AgenticCaptureMouseAction),
            nameof(ActionKind.KeyboardSequenceAction) => typeof(AgenticCaptureKeyboardSequenceAction),
            nameof(ActionKind.KeyboardCombinationAction) => typeof(AgenticCaptureKeyboardCombinationAction),
            nameof(ActionKind.ScrollAction) => typeof(AgenticCaptureScrollAction),
            nameof(ActionKind.MouseMoveAction) => typeof(AgenticCaptureMouseMoveAction),
            _ => null
        };

        return type == null ? null : (AgenticCaptureAction?)JsonSerializer.Deserialize(json, type, JsonExtensions.Options);
    }

    /// <summary>
    /// Keeps the queue of the signed-in user: when another user signs in or nobody is, the queue
    /// goes to its user's disk queue and the signed-in user's own is read. Not during an upload.
    /// </summary>
    private void Follow()
    {
        var user = Settings.Instance.User?.ID;

        if (user == owner || isFlushing)
        {
            return;
        }

        WriteDiskQueue();
        queue.Clear();
        owner = user;

        if (owner != null)
        {
            queue.AddRange(ReadDiskQueue());
        }

        PendingUploadDiskActionCount = queue.Count;
    }

    private void Discard(int count)
    {
        DiscardedActions += count;
        TotalDiscardedActions += count;
        discardedSinceHeartbeat += count;
    }

    private async void OnTimer()
    {
        try
        {
            await FlushAsync();

            if (!SuppressPreferencesSync && ApplicationState.ClientControl.IsUserPreferenceFrequencyCheckEnabled && DateTime.UtcNow - LastUserPreferencesSync >= UserPreferenceFrequencyCheck)
            {
                await RefreshAsync();
            }
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("The agentic capture upload failed.", exception);
        }
    }

    /// <summary>
    /// Sends the actions in order and returns how many from the start were accepted.
    /// </summary>
    private async Task<int> SendAsync(List<AgenticCaptureAction> actions)
    {
        var api = ApplicationManager.ScribeAgenticCaptureWebAPIService;

        if (api == null)
        {
            return 0;
        }

        if (!ApplicationState.ClientControl.IsAgenticCaptureUploadBundlingEnabled)
        {
            if (IsSPSEnabled)
            {
                return (await api.PostSPSActions(actions)).TakeWhile(result => result.IsSuccessful).Count();
            }

            if (!await UploadScreenshotsAsync(api, actions))
            {
                return 0;
            }

            // One result per payload of the client-control size.
            return Math.Min(actions.Count, (await api.PostActions(actions)).TakeWhile(result => result.IsSuccessful).Count() * Math.Max(1, ApplicationState.ClientControl.AgenticCaptureUploadMaxActionsPerPayload));
        }

        var sent = 0;

        foreach (var bundle in ActionBundle.CreateAll(actions, ApplicationState.ClientControl.AgenticCaptureUploadMaxActionsPerBundle, DateTime.UtcNow))
        {
            var isSent = IsSPSEnabled
                ? (await api.PostSPSBundle(bundle)).IsSuccessful
                : await api.FetchBundleUploadUrl(bundle) is { IsSuccessful: true } presign && (await api.PutBundle(bundle, presign.Value)).IsSuccessful;

            if (!isSent)
            {
                break;
            }

            sent += bundle.Actions.Count;
        }

        return sent;
    }

    /// <summary>
    /// Puts each screenshot to storage through the signed URL presigned for its action; the posted
    /// actions then carry none. False when a screenshot could not be stored.
    /// </summary>
    private static async Task<bool> UploadScreenshotsAsync(IScribeAgenticCaptureWebAPIService api, List<AgenticCaptureAction> actions)
    {
        var pending = actions.Where(action => action.Base64Screenshot != null).ToList();

        if (pending.Count == 0)
        {
            return true;
        }

        var presign = await api.FetchPresignedUrls(pending);

        if (!presign.IsSuccessful || ApplicationManager.ScribeWebAPIService is not { } service)
        {
            return false;
        }

        foreach (var action in pending)
        {
            if (presign.Value.Urls.FirstOrDefault(url => url.ID == action.ID) is not { } url ||
                !(await service.UploadScreenshot(url.SignedUrl, Convert.FromBase64String(action.Base64Screenshot!))).IsSuccessful)
            {
                return false;
            }

            action.PresignedUrl = url;
            action.Base64Screenshot = null;
        }

        return true;
    }

    /// <summary>
    /// Writes the queue to its user's disk queue, which keeps the newest actions up to its size.
    /// </summary>
    private void WriteDiskQueue()
    {
        if (owner == null)
        {
            return;
        }

        var overflow = queue.Count - ApplicationState.ClientControl.AgenticCaptureUploadMaxDiskQueueSize;

        if (overflow > 0)
        {
            queue.RemoveRange(0, overflow);
            Discard(overflow);
        }

        try
        {
            PendingUploadDiskActionCount = queue.Count;

            if (queue.Count == 0)
            {
                SystemService.Instance.DeleteFile(DiskQueuePath);

                return;
            }

            SystemService.Instance.SaveFile(DiskQueuePath, queue.Select(action => action.Serialize(false)).ToList().Serialize(false));
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not write the agentic capture disk queue.", exception);
        }
    }
}
