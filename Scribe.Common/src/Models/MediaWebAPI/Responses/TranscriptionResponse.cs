using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.MediaWebAPI.Responses
{
    /// <summary>
    /// Represents the data streamed from the media web service describing
    /// transcription.
    /// </summary>
    public class TranscriptionResponse
    {
        /// <summary>
        /// Represents the key that is the wrapper used to represent messageType from media service. 
        /// </summary>
        public const string MessageTypeKey = "message_type";

        /// <summary>
        /// Represents the string value of the <see cref="MessageType.PartialTranscription"/>.
        /// </summary>
        public const string PartialTranscription = "PartialTranscript";

        /// <summary>
        /// Represents the string value of the <see cref="MessageType.FinalTranscription"/>.
        /// </summary>
        public const string FinalTranscription = "FinalTranscript";

        /// <summary>
        /// Gets or sets the type of message from the Google media service.
        /// </summary>
        [JsonPropertyName("messageType")]
        public MessageType MessageType { get; set; }

        /// <summary>
        /// Gets or sets the data from Google Media Service.
        /// </summary>
        [JsonPropertyName("data")]
        public Dictionary<string, object> Data { get; set; }
    }
}
