using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    /// <summary>
    /// An object containing metadata describing a user workflow action.
    /// </summary>
    public class ProcessActionRequest
    {
        /// <summary>
        /// Gets or sets the action type that was taken. This is used for classification and to inform
        /// subsequent downstream actions to be taken by image and text analyzers.
        /// </summary>
        [JsonPropertyName("action_type")]
        public ProcessActionType ActionType { get; set; }

        /// <summary>
        /// Base64-encoded image string corresponding to the uploaded screenshot.
        /// Required if the action type is not backspace.
        /// </summary>
        [JsonPropertyName("image")]
        public string Base64Image { get; set; }

        /// <summary>
        /// Gets or sets the X and Y coordinates of a click relative to the upper-left corner of the captured bounds.
        /// Only relevant for click actions.
        /// </summary>
        [JsonPropertyName("click_coordinates")]
        public int[] ClickCoordinates { get; set; }

        /// <summary>
        /// Gets or sets whether data should be augmented.
        /// </summary>
        [JsonPropertyName("do_augment")]
        public bool DoAugment { get; set; }

        /// <summary>
        /// Gets or sets the URL returned from UploadScreenshotAsync. This is used to reference
        /// the captured image in downstream services should the upload succeed but uploading to S3 fail.
        /// </summary>
        [JsonPropertyName("document_id")]
        public string DocumentId { get; set; }

        /// <summary>
        /// Gets or sets the target text. This is used to provide text redaction options.
        /// </summary>
        [JsonPropertyName("target_text")]
        public string TargetText { get; set; }
    }
}
