using System.Text.Json.Serialization;

namespace Scribe.Common.Models.AssemblyAi;
/// <summary>
/// Names match the message type strings of the streaming transcription protocol.
/// </summary>
public enum MessageType
{
    [JsonPropertyName("Begin")]
    Begin,
    [JsonPropertyName("Terminate")]
    Terminate,
    [JsonPropertyName("Turn")]
    Turn,
}
