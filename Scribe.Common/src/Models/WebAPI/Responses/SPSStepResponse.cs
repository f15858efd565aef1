/*
 * Models a step response as JSON; the text and URL fields are nullable, while both flags stay
 * false when their keys are absent.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Responses;

public class SPSStepResponse
{
    [JsonPropertyName("redacted_text")]
    public string? RedactedText { get; set; }

    [JsonPropertyName("redacted_image_internal_url")]
    public string? RedactedImageInternalUrl { get; set; }

    [JsonPropertyName("redacted_image_url")]
    public string? RedactedImageUrl { get; set; }

    [JsonPropertyName("sps_enabled")]
    public bool SPSEnabled { get; set; }

    [JsonPropertyName("sps_text_enabled")]
    public bool SPSTextEnabled { get; set; }
}
