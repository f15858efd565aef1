using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    /// <summary>
    /// Represents the request to image-serving-layer to generate URL for:
    /// - GET requests for downloading the screenshot
    /// - PUT requests for uploading to S3 and images layer
    /// </summary>
    public class ScreenshotUrlRequest
    {
        /// <summary>
        /// Gets the name to be given to the screenshot on the server to be uploaded.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; } = "a screenshot";
    }
}
