using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Responses
{
    /// <summary>
    /// Represents the response from the image-serving-layer when the client needs a URL for:
    /// - GET requests for downloading the screenshot
    /// - PUT requests for uploading to S3 and images layer
    /// </summary>
    public class ScreenshotUrlResponse
    {
        /// <summary>
        /// The URL for downloading/accessing the screenshot
        /// </summary>
        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; }

        /// <summary>
        /// The URL for screenshot crop availability checks
        /// </summary>
        [JsonPropertyName("internal_url")]
        public string InternalUrl { get; set; }

        /// <summary>
        ///  The URL for screenshot uploads
        /// </summary>
        [JsonPropertyName("upload_url")]
        public string UploadUrl { get; set; }
    }
}
