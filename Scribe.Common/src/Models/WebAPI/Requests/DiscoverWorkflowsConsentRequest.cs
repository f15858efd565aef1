using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    /// <summary>
    /// One-shot action sent to process-analyser to record the caller's decision
    /// on the Discover Workflows surface area dialog.
    /// </summary>
    public class DiscoverWorkflowsConsentRequest
    {
        /// <summary>
        /// One of "accept" or "decline".
        /// </summary>
        [JsonPropertyName("action")]
        public string Action { get; set; } = "accept";
    }
}
