/*
 * Models a step request as JSON, with each nullable property bound to a snake_case key.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests;

public class SPSStepRequest
{
    [JsonPropertyName("acting_organization")]
    public string? ActingOrganization { get; set; }

    /// <summary>
    /// Holds the image as a Base64 string, sent under the JSON key image.
    /// </summary>
    [JsonPropertyName("image")]
    public string? Base64Image { get; set; }

    [JsonPropertyName("document_id")]
    public string? DocumentId { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
