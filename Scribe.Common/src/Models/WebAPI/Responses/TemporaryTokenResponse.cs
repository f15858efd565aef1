namespace Scribe.Common.Models.WebAPI.Responses;

/// <summary>
/// A short-lived token for the streaming-transcription service.
/// </summary>
public class TemporaryTokenResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; }
}
