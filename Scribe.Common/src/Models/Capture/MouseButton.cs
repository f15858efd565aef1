/*
 * Mouse buttons, written as left, right and middle when serialized to JSON as strings.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.Capture;

public enum MouseButton
{
    [JsonStringEnumMemberName("left")]
    Left,
    [JsonStringEnumMemberName("right")]
    Right,
    [JsonStringEnumMemberName("middle")]
    Middle
}
