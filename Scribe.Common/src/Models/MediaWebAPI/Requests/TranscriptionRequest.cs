using Scribe.Common.Services;
using System;
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.MediaWebAPI.Requests
{
    /// <summary>
    /// A request that will set up an environment for a transcription connection.
    /// </summary>
    public class TranscriptionRequest
    {
        /// <summary>
        /// Built from global state at construction, so an instance captures the token and timestamp
        /// current at that moment.
        /// </summary>
        public TranscriptionRequest()
        {
            // Yields "Bearer " followed by the token; with an empty token the value is just
            // "Bearer ".
            Authentication = $"Bearer {Settings.Instance.Token}";
            // Sent as extensionVersion and fixed here rather than read from the assembly, so it
            // must be updated by hand.
            DesktopVersion = "2.5.1";
            InitialTimestamp = SystemService.Instance.CurrentTimestamp;
        }

        /// <summary>
        /// Gets the authentication to connect to the service.
        /// </summary>
        [JsonPropertyName("auth")]
        public string Authentication { get; set; }

        /// <summary>
        /// Gets the desktop version.
        /// </summary>
        [JsonPropertyName("extensionVersion")]
        public string DesktopVersion { get; set; }

        /// <summary>
        /// Gets the initial timestamp from when the capture was created.
        /// </summary>
        [JsonPropertyName("initialTimestamp")]
        public long InitialTimestamp { get; set; }

        /// <summary>
        /// Gets the session ID for this transcription. This is used so the client's responses can be
        /// tied back to this connection.
        /// </summary>
        [JsonPropertyName("sessionId")]
        public Guid SessionID { get; set; } = Guid.NewGuid();
    }
}
