/*
 * Message types in media web API responses, mapped to the JSON strings dataPaths, error and
 * transcript.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.MediaWebAPI.Responses;

public enum MessageType
{
    [JsonStringEnumMemberName("dataPaths")]
    DataPaths,
    [JsonStringEnumMemberName("error")]
    Error,
    [JsonStringEnumMemberName("transcript")]
    Transcript,
}
