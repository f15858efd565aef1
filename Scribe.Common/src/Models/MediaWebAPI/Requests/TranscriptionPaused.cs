using System.Text.Json.Serialization;

namespace Scribe.Common.Models.MediaWebAPI.Requests
{
    /// <summary>
    /// A request that lets the transcription service know that the recording is
    /// paused.
    /// </summary>
    public class TranscriptionPaused
    {
        /// <summary>
        /// Gets whether the recording is paused.
        /// </summary>
        [JsonPropertyName("pauseRecording")]
        public bool IsPaused => true;
    }
}
