using System.Text.Json.Serialization;

namespace Scribe.Common.Models.MediaWebAPI.Requests
{
    /// <summary>
    /// A request that lets the transcription service know that the recording is
    /// resuming from the paused state.
    /// </summary>
    public class TranscriptionResumed
    {
        /// <summary>
        /// Gets whether the recording is resuming from paused.
        /// </summary>
        [JsonPropertyName("resumeRecording")]
        public bool IsResuming => true;
    }
}
