using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    /// <summary>
    /// A body containing information about the current authentication session.
    /// </summary>
    public class TokenRequest
    {
        /// <summary>
        /// The refresh token travels in the body under "refresh"; keep serialized instances out of
        /// logs.
        /// </summary>
        public TokenRequest(string refreshToken)
        {
            RefreshToken = refreshToken;
        }

        /// <summary>
        /// The refresh token to use to retrieve fresh access tokens.
        /// </summary>
        [JsonPropertyName("refresh")]
        public string RefreshToken { get; }
    }
}
