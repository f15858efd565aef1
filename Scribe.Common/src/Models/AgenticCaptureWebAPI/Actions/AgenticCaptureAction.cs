/*
 * Converts a captured ScribeAction into the JSON object sent for it. From chooses the subclass by
 * Kind, and each subclass constructor first runs the protected base constructor, which copies the
 * fields every kind shares, then adds its own fields. The parameterless constructors serve
 * deserialization. Timestamp set here is later truncated to microseconds by ActionBundle.Create,
 * and ID is the key that the presign and stream requests copy.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;

namespace Scribe.Common.Models.AgenticCaptureWebAPI.Actions;

/// <summary>
/// Wire form of one recorded action. Client name, version and OS are read from SystemService each
/// time the action is serialized. Declared as this type, an action is still written with its
/// subclass's fields.
/// </summary>
[JsonDerivedType(typeof(AgenticCaptureKeyboardCombinationAction))]
[JsonDerivedType(typeof(AgenticCaptureKeyboardSequenceAction))]
[JsonDerivedType(typeof(AgenticCaptureMouseAction))]
[JsonDerivedType(typeof(AgenticCaptureMouseMoveAction))]
[JsonDerivedType(typeof(AgenticCaptureScrollAction))]
public abstract class AgenticCaptureAction
{
    [JsonPropertyName("schema")]
    public string? Schema { get; set; }

    [JsonPropertyName("event_type")]
    public string EventType { get; set; } = "action";

    /// <summary>
    /// A fresh Guid is made per instance; JSON deserialization replaces it when an id is present.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid ID { get; set; } = Guid.NewGuid();

    [JsonPropertyName("application_bundle")]
    public string? ApplicationBundle { get; set; }

    [JsonPropertyName("application_name")]
    public string? ApplicationName { get; set; }

    [JsonPropertyName("app_tag_uuid")]
    public string? AppTagID { get; set; }

    /// <summary>
    /// Omitted from the JSON when null, unlike the other nullable properties, which are written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("asset_information")]
    public Dictionary<string, string>? AssetInformation { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("screenshot_data_base64")]
    public string? Base64Screenshot { get; set; }

    [JsonPropertyName("url")]
    public string? BrowserUrl { get; set; }

    /// <summary>
    /// Get-only, so deserialization ignores any incoming client_name and the value comes from the
    /// running application.
    /// </summary>
    [JsonPropertyName("client_name")]
    public string ClientName => SystemService.Instance.ApplicationCodeName;

    [JsonPropertyName("client_version")]
    public string ClientVersion => $"{SystemService.Instance.ApplicationVersion}";

    [JsonPropertyName("current_description")]
    public string? Description { get; set; }

    [JsonPropertyName("data_type")]
    public string DataType => "json";

    /// <summary>
    /// Defaults to 1 for actions built without a ScribeAction; the base constructor overwrites it,
    /// which can set null.
    /// </summary>
    [JsonPropertyName("device_pixel_ratio")]
    public float? DevicePixelRatio { get; set; } = 1;

    [JsonPropertyName("image_dimensions")]
    public Dimension ImageDimensions { get; set; } = Dimension.Empty;

    [JsonPropertyName("image_format")]
    public string ImageFormat { get; set; } = "jpeg";

    [JsonPropertyName("kind")]
    public ActionKind Kind { get; set; }

    [JsonPropertyName("position")]
    public Point Position { get; set; }

    /// <summary>
    /// Local-only, never serialized.
    /// </summary>
    [JsonIgnore]
    public PresignedUrl? PresignedUrl { get; set; }

    /// <summary>
    /// Lower-cased with the current culture's rules, since ToLower is called without a culture.
    /// </summary>
    [JsonPropertyName("recorder_os")]
    public string RecorderOS => SystemService.Instance.OS.ToLower();

    [JsonPropertyName("recorder_type")]
    public string RecorderType => "desktop";

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonPropertyName("window_name")]
    public string? WindowName { get; set; }

    /// <summary>
    /// Supports deserialization and inheritance
    /// </summary>
    [JsonConstructor]
    protected AgenticCaptureAction() { }

    protected AgenticCaptureAction(ScribeAction action)
    {
        ApplicationBundle = action.ApplicationBundle;
        ApplicationName = action.ApplicationName;
        // The ?. leaves the dictionary null when the source has no asset information, so the field
        // is then omitted.
        AssetInformation = action.AssetInformation?.Current;
        Base64Screenshot = GetBase64EncodedScreenshot(action.RawScreenshot);
        BrowserUrl = action.BrowserUrl;
        Description = action.Description;
        DevicePixelRatio = action.DevicePixelRatio;
        // Falls back to Dimension.Empty when the source has no screenshot bounds.
        ImageDimensions = action.ScreenshotBounds?.Dimension ?? Dimension.Empty;
        ImageFormat = action.ScreenshotFormat;
        Kind = action.Kind;
        Position = action.Position;
        // EndTimestamp is read as milliseconds after the Unix epoch, giving a UTC DateTime; for
        // example 1500 becomes 1970-01-01 00:00:01.500 UTC.
        Timestamp = DateTime.UnixEpoch.AddMilliseconds(action.EndTimestamp);
        WindowName = action.WindowName;
    }

    /// <summary>
    /// Returns null for any Kind not listed, so callers must skip or handle those actions.
    /// </summary>
    public static AgenticCaptureAction? From(ScribeAction action)
    {
        return action.Kind switch
        {
            ActionKind.MouseClickAction => new AgenticCaptureMouseAction(action as MouseAction),
            ActionKind.KeyboardSequenceAction => new AgenticCaptureKeyboardSequenceAction(action as KeyboardSequenceAction),
            ActionKind.KeyboardCombinationAction => new AgenticCaptureKeyboardCombinationAction(action as KeyboardCombinationAction),
            ActionKind.ScrollAction => new AgenticCaptureScrollAction(action as ScrollAction),
            ActionKind.MouseMoveAction => new AgenticCaptureMouseMoveAction(action as MouseMoveAction),
            _ => null,
        };
    }

    /// <summary>
    /// Null passes through as null, which keeps screenshot_data_base64 out of the JSON.
    /// </summary>
    internal static string? GetBase64EncodedScreenshot(byte[]? screenshot)
    {
        if (screenshot == null)
        {
            return null;
        }

        return Convert.ToBase64String(screenshot);
    }
}
