using System.Text.Json.Serialization;

namespace Scribe.Common.Models.Capture;

/// <summary>
/// The lowercase names are the serialized form.
/// </summary>
public enum MouseButton
{
    [JsonPropertyName("left")]
    Left,
    [JsonPropertyName("right")]
    Right,
    [JsonPropertyName("middle")]
    Middle
}
