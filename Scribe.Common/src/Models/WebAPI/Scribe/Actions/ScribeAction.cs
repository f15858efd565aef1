using Scribe.Common.Models.AssemblyAi.Responses;
using Scribe.Common.Models.Capture;

namespace Scribe.Common.Models.WebAPI.Scribe.Actions;

/// <summary>
/// One recorded step. On the wire its kind names the type, as ActionKind does.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(MouseAction), nameof(ActionKind.MouseClickAction))]
[JsonDerivedType(typeof(KeyboardCombinationAction), nameof(ActionKind.KeyboardCombinationAction))]
[JsonDerivedType(typeof(KeyboardSequenceAction), nameof(ActionKind.KeyboardSequenceAction))]
[JsonDerivedType(typeof(InstructionAction), nameof(ActionKind.InstructionAction))]
[JsonDerivedType(typeof(ScrollAction), nameof(ActionKind.ScrollAction))]
[JsonDerivedType(typeof(MouseMoveAction), nameof(ActionKind.MouseMoveAction))]
public abstract class ScribeAction
{
    private List<TranscriptionWord> words = [];

    [JsonPropertyName("application_bundle")]
    public string? ApplicationBundle { get; set; }

    [JsonPropertyName("application_name")]
    public string? ApplicationName { get; set; }

    [JsonIgnore]
    public AssetInformation? AssetInformation { get; set; }

    [JsonPropertyName("url")]
    public string? BrowserUrl { get; set; }

    /// <summary>
    /// True for a step on the app's own windows; such steps are left out of the posted guide.
    /// </summary>
    [JsonIgnore]
    public bool ContainsScribeLabel { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("device_pixel_ratio")]
    public float? DevicePixelRatio { get; set; }

    /// <summary>
    /// Unix milliseconds of the step's last event.
    /// </summary>
    [JsonPropertyName("end_timestamp")]
    public long EndTimestamp { get; set; }

    [JsonIgnore]
    public bool IsMouseAction => this is MouseAction;

    /// <summary>
    /// True while the step's screenshot has not finished uploading.
    /// </summary>
    [JsonIgnore]
    public bool IsUploadWaiting => Screenshot != null && ScreenshotUploadStatus == ScreenshotUploadStatus.Waiting;

    [JsonIgnore]
    public abstract ActionKind Kind { get; }

    [JsonPropertyName("position")]
    public Point Position { get; set; }

    /// <summary>
    /// The screenshot's image bytes while they are held in memory.
    /// </summary>
    [JsonIgnore]
    public byte[]? RawScreenshot { get; set; }

    /// <summary>
    /// The id of the step's screenshot, set when it is taken; the upload stores it under this id.
    /// </summary>
    [JsonPropertyName("screenshot")]
    public string? Screenshot { get; set; }

    [JsonPropertyName("screenshot_bounds")]
    public Rectangle? ScreenshotBounds { get; set; }

    [JsonPropertyName("screenshot_format")]
    public string ScreenshotFormat { get; set; } = "jpeg";

    [JsonIgnore]
    public ScreenshotUploadStatus ScreenshotUploadStatus { get; set; }

    /// <summary>
    /// Unix milliseconds of the step's first event.
    /// </summary>
    [JsonPropertyName("start_timestamp")]
    public long StartTimestamp { get; set; }

    [JsonPropertyName("window_name")]
    public string? WindowName { get; set; }

    /// <summary>
    /// The narration spoken during the step.
    /// </summary>
    [JsonPropertyName("words")]
    public IReadOnlyList<TranscriptionWord> Words
    {
        get => words;
        set => words = value == null ? [] : [.. value];
    }

    public void AddWords(IEnumerable<TranscriptionWord> newWords) => words.AddRange(newWords ?? []);

    /// <summary>
    /// True when b continues the typing of a: both are typed text in the same window, and both are
    /// or both are not password entry.
    /// </summary>
    public static bool CanMergeIntoSequence(ScribeAction a, ScribeAction b) =>
        a is KeyboardSequenceAction first &&
        b is KeyboardSequenceAction second &&
        first.ApplicationBundle == second.ApplicationBundle &&
        first.WindowName == second.WindowName &&
        first.IsPassword == second.IsPassword;

    /// <summary>
    /// The step that collects narration spoken before the next real step.
    /// </summary>
    public static InstructionAction CreateTemporaryAction() => new();

    /// <summary>
    /// Ends the screenshot's upload with the given status; the bytes stay for a retry.
    /// </summary>
    public void ResetScreenshot(ScreenshotUploadStatus status) => ScreenshotUploadStatus = status;

    internal void ClearWords() => words.Clear();
}

/// <summary>
/// A key press or typed text.
/// </summary>
public abstract class KeyboardAction : ScribeAction
{
    [JsonPropertyName("keyboard_events")]
    public List<KeyboardEvent> KeyboardEvents { get; set; } = [];

    /// <summary>
    /// The typed text of both steps as one step that keeps the first's screenshot and description
    /// and ends where the second ends. Narration is not carried over.
    /// </summary>
    public static KeyboardSequenceAction MergeSequence(KeyboardSequenceAction sequence, KeyboardAction action) =>
        new()
        {
            ApplicationBundle = sequence.ApplicationBundle,
            ApplicationName = sequence.ApplicationName,
            AssetInformation = sequence.AssetInformation,
            BrowserUrl = sequence.BrowserUrl,
            Description = sequence.Description,
            DevicePixelRatio = sequence.DevicePixelRatio,
            EndTimestamp = action.EndTimestamp,
            IsPassword = sequence.IsPassword,
            KeyboardEvents = [.. sequence.KeyboardEvents, .. action.KeyboardEvents],
            Position = sequence.Position,
            RawScreenshot = sequence.RawScreenshot,
            Screenshot = sequence.Screenshot,
            ScreenshotBounds = sequence.ScreenshotBounds,
            ScreenshotFormat = sequence.ScreenshotFormat,
            ScreenshotUploadStatus = sequence.ScreenshotUploadStatus,
            StartTimestamp = sequence.StartTimestamp,
            WindowName = sequence.WindowName
        };
}

/// <summary>
/// A shortcut such as Ctrl+C.
/// </summary>
public class KeyboardCombinationAction : KeyboardAction
{
    public override ActionKind Kind => ActionKind.KeyboardCombinationAction;
}

/// <summary>
/// Typed text.
/// </summary>
public class KeyboardSequenceAction : KeyboardAction
{
    /// <summary>
    /// True for nothing but keys that type no text.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => KeyboardEvents.All(i => string.IsNullOrEmpty(i.Text));

    /// <summary>
    /// Typing into a password field; its keys are never sent.
    /// </summary>
    [JsonPropertyName("is_password")]
    public bool IsPassword { get; set; }

    public override ActionKind Kind => ActionKind.KeyboardSequenceAction;
}

/// <summary>
/// A step the user adds by hand, and the holder of narration between steps.
/// </summary>
public class InstructionAction : ScribeAction
{
    public override ActionKind Kind => ActionKind.InstructionAction;

    public void Reset() => ClearWords();
}

public class MouseAction : ScribeAction
{
    [JsonPropertyName("button")]
    public MouseButton Button { get; set; }

    [JsonPropertyName("click_count")]
    public uint ClickCount { get; set; } = 1;

    public override ActionKind Kind => ActionKind.MouseClickAction;

    [JsonPropertyName("target_text")]
    public string? TargetText { get; set; }
}

public class MouseMoveAction : ScribeAction
{
    public override ActionKind Kind => ActionKind.MouseMoveAction;
}

public class ScrollAction : ScribeAction
{
    public override ActionKind Kind => ActionKind.ScrollAction;

    [JsonPropertyName("scroll_position")]
    public Point ScrollPosition { get; set; }
}
