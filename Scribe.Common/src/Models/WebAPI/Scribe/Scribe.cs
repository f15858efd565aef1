/*
 * Records a workflow as an ordered list of actions. The list is replaced with a new one on every
 * change, so each change goes through the notifying setter. Words collected in TemporaryAction are
 * attached to the next added action. PrepareForPosting runs once: it filters and merges the
 * actions through GetActionsForPosting, names the workflow after its most-clicked application if
 * no name was given, and stamps the task ID. Screenshot progress and the aborting of waiting
 * uploads are derived from per-action flags.
 */
using Scribe.Common.Events;
using Scribe.Common.Models.AssemblyAi.Responses;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;

namespace Scribe.Common.Models.WebAPI.Scribe;

public class Scribe : ObservableObject
{
    [JsonIgnore]
    public int ActionCount => Actions.Count;

    [JsonInclude]
    [JsonPropertyName("actions")]
    public IReadOnlyList<ScribeAction> Actions 
    {
        get => actions;
        set => RaiseAndSetIfChanged(ref actions, value);
    }

    [JsonIgnore]
    public int ActionsWithScreenshots {
        get => Actions.Count(item => item.Screenshot != null);
    }

    [JsonIgnore]
    public bool AreAllScreenshotUploadsTerminated {
        get => Actions.All(item => !item.IsUploadWaiting);
    }

    [JsonPropertyName("ended_with_cutoff")]
    public bool EndedWithCutoff { get; set; }

    [JsonInclude]
    [JsonPropertyName("id")]
    public Guid ID { get; private set; }

    [JsonInclude]
    [JsonPropertyName("insert_before_action")]
    public Guid? InsertBeforeActionID { get; private set; }

    [JsonIgnore]
    public bool IsPreparedForPosting { get; private set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonIgnore]
    public float ScreenshotUploadPercentage
    {
        get
        {
            var actions = Actions.Where(action => action.Screenshot != null).ToList();
            // When no action has a screenshot this is 0f/0 and yields NaN; otherwise, for example,
            // 3 finished out of 4 screenshotted gives 0.75.
            return (float)actions.Where(action => !action.IsUploadWaiting).Count() / actions.Count;
        }
    }

    [JsonInclude]
    [JsonPropertyName("task_id")]
    public string TaskID { get; private set; }

    [JsonPropertyName("transcribed_audio")]
    public string TranscribedAudio { get; set; }

    #region Temporary information

    /// <summary>
    /// Starts empty so the counts and queries work before any action is added or deserialized.
    /// </summary>
    private IReadOnlyList<ScribeAction> actions = new List<ScribeAction>();

    /// <summary>
    /// Indicates whether the caller supplied a name, which posting keeps as given.
    /// </summary>
    private bool isNameProvided;

    /// <summary>
    /// Indicates whether the scribe should be created with the specified ID.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("create_with_id")]
    public bool CreateWithId { get; private set; } = true;

    [JsonInclude]
    [JsonPropertyName("recorder_os")]
    public string RecorderOS { get; private set; } = SystemService.Instance.OS.ToLower();

    [JsonInclude]
    [JsonPropertyName("recorder_type")]
    public string RecorderType { get; private set; } = "desktop";

    /// <summary>
    /// Collects words spoken between actions until AddAction moves them onto a real action.
    /// </summary>
    [JsonIgnore]
    public InstructionAction TemporaryAction { get; } = ScribeAction.CreateTemporaryAction();

    #endregion

    #region Constructor

    /// <param name="name">If a name is not provided, it will be determined in <see cref="PrepareForPosting"/>.</param>
    public Scribe(
        string name,
        Guid? externallyProvidedId = null,
        Guid? beforeActionID = null)
    {
        // A missing name becomes the placeholder "Workflow", but isNameProvided stays false so
        // PrepareForPosting replaces it.
        Name = name ?? "Workflow";
        isNameProvided = name != null;
        ID = externallyProvidedId ?? Guid.NewGuid();
        InsertBeforeActionID = beforeActionID;
        // This overrides the initializer: CreateWithId is true only when the ID was generated
        // here.
        CreateWithId = externallyProvidedId == null;
    }

    /// <summary>
    /// Deserialization keeps the property initializers, so CreateWithId, RecorderOS and
    /// RecorderType keep their defaults unless the JSON supplies them.
    /// </summary>
    [JsonConstructor]
    private Scribe() { }

    #endregion

    #region Methods

    public void AddAction(ScribeAction action)
    {
        // Pending words are moved only while audio is neither muted nor paused; Reset runs
        // regardless, so words captured while muted or paused are discarded.
        if (TemporaryAction.Words.Any() &&
            !ApplicationManager.AudioCaptureService.IsMuted && !ApplicationManager.AudioCaptureService.IsPaused)
        {
            action.AddWords(TemporaryAction.Words);
        }
        TemporaryAction.Reset();
        // A fresh list gives the setter a new reference, so the change is announced.
        Actions = new List<ScribeAction>(Actions) { action };
    }

    public ScribeAction FindActionByTimestamp(
        long timestamp) => Actions.FirstOrDefault(action => action.EndTimestamp == timestamp);

    public KeyboardSequenceAction GetSequenceEndingWith(
        KeyboardSequenceAction action)
    {
        // Replays the posting merge, without telemetry, over the actions up to and including the
        // given one. If the action is not in Actions, every action is taken and it is appended.
        var sequenceForTyping = GetActionsForPosting(
                Actions
                    .TakeWhile(a => a != action)
                    .Append(action)
                    .ToList(), logTelemetry: false)
            .LastOrDefault() as KeyboardSequenceAction;
        // Returns the merged sequence only if it ends where the given action ends. For example, if
        // the action was dropped as a Scribe label, a different last item ends elsewhere, and null
        // is returned.
        return sequenceForTyping?.EndTimestamp == action.EndTimestamp ? sequenceForTyping : null;
    }

    public ScribeAction LastAction() => Actions.LastOrDefault();

    public void PrepareForPosting()
    {
        // Repeated calls do nothing, so actions are never merged twice.
        if (IsPreparedForPosting) return;
        Actions = GetActionsForPosting(Actions, logTelemetry: true).ToList();
        if (!isNameProvided) Name = GetNameForPosting(Actions);
        TaskID = Settings.Instance.TaskID;
        IsPreparedForPosting = true;
    }

    public void RemoveAction(
        long startTimestamp, 
        long endTimestamp)
    {
        // Selects actions lying entirely within the inclusive range from startTimestamp to
        // endTimestamp.
        var actionsToRemove = Actions.Where(action =>
            action.StartTimestamp >= startTimestamp && action.EndTimestamp <= endTimestamp).ToList();
        if (actionsToRemove.Any()) 
        {
            Actions = new List<ScribeAction>(Actions.Except(actionsToRemove));
        }
    }

    public void RemoveLastAction()
    {
        if (Actions.Count <= 0) return;
        Actions = Actions.Take(Actions.Count - 1).ToList();
    }

    public void RemoveLastAction(
        long? lastActive)
    {
        // A null time or an empty list leaves the actions unchanged.
        if (lastActive == null || Actions.Count == 0)
        {
            return;
        }
        var lastAction = Actions.LastOrDefault();
        // The last action is dropped if lastActive falls after its start and no later than its
        // end.
        if (lastAction.StartTimestamp < lastActive && lastAction.EndTimestamp >= lastActive)
        {
            Actions = new List<ScribeAction>(Actions.Except(new[] { lastAction }));
            return;
        }
        // Otherwise it is dropped if lastActive follows its end by less than the delay, in
        // milliseconds: end 10000 and lastActive 10300 with a 500 ms limit removes it. A
        // lastActive at or before the start gives a difference of zero or less, which also removes
        // it.
        var sinceLastAction = lastActive - lastAction.EndTimestamp;
        if (sinceLastAction < SystemService.Instance.MaximumDelayForRemovingLastAction.TotalMilliseconds)
        {
            Actions = new List<ScribeAction>(Actions.Except(new[] { lastAction }));
        }
    }

    public void TerminateAllScreenshotUploads()
    {
        foreach (var action in Actions)
        {
            // Only uploads still waiting are marked as errors, and one telemetry event is
            // published for each of them.
            if (!action.IsUploadWaiting) continue;
            var screenshotDataForLog = new Dictionary<string, object>
            {
                { "scribe_id", ID },
                { "timestamp", action.EndTimestamp }
            };
            action.ResetScreenshot(status: ScreenshotUploadStatus.Error);
            EventAggregator.Instance.Publish(new TelemetryLogEvent(
                eventName: "screenshot_upload_aborted",
                new Dictionary<string, object>
                {
                    { "screenshot_data", screenshotDataForLog },
                    { "reason", "scribe_finished_recording" }
                }));
        }
    }

    #endregion

    #region Static methods

    /// <summary>
    /// Drops actions containing the Scribe label, optionally logging each one. It folds each action
    /// that CanMergeIntoSequence accepts into the preceding sequence, carrying both sets of words:
    /// keys A and B followed by a click become a sequence of A and B, then the click.
    /// </summary>
    public static IList<ScribeAction> GetActionsForPosting(
        IReadOnlyList<ScribeAction> actions,
        bool logTelemetry)
    {
        var actionsForPosting = new List<ScribeAction>();
        foreach (var action in actions)
        {
            if (action.ContainsScribeLabel)
            {
                if (logTelemetry)
                {
                    EventAggregator.Instance.Publish(new TelemetryLogEvent("step_skipped", new Dictionary<string, object>
                    {
                        { "action", action }
                    }));
                }
                continue;
            }
            if (actionsForPosting.Count == 0)
            {
                // The first kept action is added unchanged, so a later action can merge into it.
                actionsForPosting.Add(action);
                continue;          
            }
            if (ScribeAction.CanMergeIntoSequence(actionsForPosting.Last(), action))
            {
                var sequence = actionsForPosting.Last() as KeyboardSequenceAction;
                actionsForPosting.RemoveAt(actionsForPosting.Count - 1);
                var newSequence = KeyboardAction.MergeSequence(sequence, action as KeyboardAction);
                newSequence.AddWords(sequence.Words);
                newSequence.AddWords(action.Words);
                actionsForPosting.Add(newSequence);
                continue;
            }
            actionsForPosting.Add(action);
        }
        // Empty sequences are removed only after merging, so until then they can still absorb
        // later keys.
        return actionsForPosting.Where(x => x is not KeyboardSequenceAction sequence || !sequence.IsEmpty).ToList();
    }

    private static string GetNameForPosting(IReadOnlyList<ScribeAction> actions)
    {
        var applications = new Dictionary<string, uint>();
        foreach (var action in actions)
        {
            if (!action.IsMouseAction)
            {
                continue;
            }
            var mouseAction = action as MouseAction;
            if (string.IsNullOrEmpty(mouseAction.ApplicationName))
            {
                continue;
            }
            uint timesUsed = 1;
            // TryGetValue sets timesUsed to 0 for a new name, so the first click stores 1. Clicks
            // in "Excel", "excel" and "Word" give excel 2 and word 1, which produces "Excel
            // Workflow".
            applications.TryGetValue(mouseAction.ApplicationName.ToLower(), out timesUsed);
            applications[mouseAction.ApplicationName.ToLower()] = timesUsed + 1;
        }
        // Clicks in "devenv" never name the workflow.
        applications.Remove("devenv");
        applications.Remove(string.Empty);
        if (applications.Count == 0)
        {
            // With no usable application name, the operating system's name is used as given.
            return $"{SystemService.Instance.OS} Workflow";
        }
        var mostUsedApplication = applications
            .OrderByDescending(x => x.Value)
            .FirstOrDefault(i => i.Key.Length > 0).Key.ToLower();
        // Capitalizes only the first letter of the lowercased application name.
        return $"{char.ToUpper(mostUsedApplication[0])}{mostUsedApplication.Substring(1)} Workflow";
    }

    #endregion
}
