/*
 * Holds the audio and transcript URLs, read from the JSON keys "audio" and "transcript".
 */
namespace Scribe.Common.Models.WebAPI.Scribe;

public class MediaTranscript
{
    [JsonPropertyName("audio")]
    public string AudioUrl { get; set; }

    [JsonPropertyName("transcript")]
    public string TranscriptUrl { get; set; }
}
