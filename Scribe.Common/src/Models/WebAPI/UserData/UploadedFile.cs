/*
 * Describes one uploaded file as returned in JSON; every field but the float progress may be
 * absent and then stays null.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.UserData;

public class UploadedFile
{
    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("id")]
    public string? ID { get; set; }

    [JsonPropertyName("upload_status")]
    public string? UploadStatus { get; set; }

    [JsonPropertyName("upload_progress")]
    public float UploadProgress { get; set; }
}
