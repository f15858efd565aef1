namespace Scribe.Common.Models.WebAPI.Responses;

/// <summary>
/// The token pair the auth server returns; a silent exchange returns no refresh token.
/// </summary>
public class TokenResponse
{
    [JsonPropertyName("refresh")]
    public string? Refresh { get; set; }

    [JsonPropertyName("access")]
    public string Token { get; set; }
}
