using System.Text.Json.Serialization;

namespace Scribe.Common.Models.AssemblyAi;
/// <summary>
/// Names match the message type strings of the streaming transcription protocol.
/// </summary>
public enum MessageType
{
    [JsonStringEnumMemberName("Begin")]
    Begin,
    [JsonStringEnumMemberName("Terminate")]
    Terminate,
    /// <summary>
    /// The server's last message, after the client's Terminate.
    /// </summary>
    [JsonStringEnumMemberName("Termination")]
    Termination,
    [JsonStringEnumMemberName("Turn")]
    Turn,
}
