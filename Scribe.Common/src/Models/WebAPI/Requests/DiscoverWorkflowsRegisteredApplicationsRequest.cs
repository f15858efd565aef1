/*
 * Request body listing registered applications, tagged with a source field.
 */
using Scribe.Common.Services;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    public class DiscoverWorkflowsRegisteredApplicationsRequest
    {
        [JsonPropertyName("applications")]
        public List<RegisteredApplication> Applications { get; set; }

        /// <summary>
        /// Getter-only, so it always serializes as "desktop" and deserialization cannot change it.
        /// </summary>
        [JsonPropertyName("source")]
        public string Source => "desktop";
    }
}
