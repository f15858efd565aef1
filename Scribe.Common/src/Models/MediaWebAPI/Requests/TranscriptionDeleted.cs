using System.Text.Json.Serialization;

namespace Scribe.Common.Models.MediaWebAPI.Requests
{
    /// <summary>
    /// A request to delete the active recording and transcription
    /// </summary>
    public class TranscriptionDeleted
    {
        /// <summary>
        /// Gets if the active recording and transcription should be deleted
        /// </summary>
        [JsonPropertyName("deleteRecording")]
        public bool IsRecordingDeleting => true;
    }
}
