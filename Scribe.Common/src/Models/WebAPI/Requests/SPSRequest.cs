/*
 * Screenshot request body: the constructor sets the base64 image, and the other two fields are
 * fixed.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    public class SPSRequest
    {
        public SPSRequest(string base64Image)
        {
            Base64Image = base64Image;
        }

        /// <summary>
        /// Always true and getter-only, so every request sends "needs_redaction": true.
        /// </summary>
        [JsonPropertyName("needs_redaction")]
        public bool IsRedacted { get; } = true;

        [JsonPropertyName("image_data")]
        public string Base64Image { get; }

        /// <summary>
        /// Every request uses the fixed name "screenshot".
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; } = "screenshot";
    }
}
