/*
 * Request body carrying a pause length in minutes, serialized as "duration_minutes".
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    public class DiscoverWorkflowsPauseRequest
    {
        /// <summary>
        /// -1 is used as the indefinite value; the constructor stores any number it is given
        /// without checking it.
        /// </summary>
        public const int Indefinite = -1;

        [JsonPropertyName("duration_minutes")]
        public int Duration { get; set; }

        public DiscoverWorkflowsPauseRequest(int minutes)
        {
            Duration = minutes;
        }
    }
}
