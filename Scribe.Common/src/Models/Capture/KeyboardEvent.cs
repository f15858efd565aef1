namespace Scribe.Common.Models.Capture;

/// <summary>
/// One key press: the key's name and the text it typed, if any, with the modifiers held.
/// </summary>
public class KeyboardEvent
{
    /// <summary>
    /// The key's name, such as "A", "Enter" or "Backspace".
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; set; }

    [JsonPropertyName("modifiers")]
    public KeyboardEventModifiers? Modifiers { get; set; }

    /// <summary>
    /// The characters the key typed; null for keys that type nothing.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("timestamp")]
    public long Timestamp { get; set; }

    /// <summary>
    /// The typed text, or the key with its modifiers, such as "Ctrl+C" or "Enter".
    /// </summary>
    [JsonIgnore]
    public string AsText =>
        Modifiers is { IsEmpty: false } modifiers
            ? string.Join("+", modifiers.AsStrings.Append(Key))
            : Text ?? Key;
}
