using System.Text.Json.Serialization;

namespace Scribe.Common.Models.MediaWebAPI.Requests
{
    /// <summary>
    /// A request that lets the transcription service know that the recording is
    /// complete.
    /// </summary>
    public class TranscriptionCompleted
    {
        /// <summary>
        /// Gets whether the recording is complete.
        /// </summary>
        [JsonPropertyName("recordingComplete")]
        public bool IsRecordingCompleted => true;
    }
}
