using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.Requests
{
    /// <summary>
    /// A body that contains information about the desired authentication flow.
    /// </summary>
    public class SilentAuthenticationRequest
    {
        /// <summary>
        /// Both values are fixed at construction; the get-only properties are still written by the
        /// serializer.
        /// </summary>
        public SilentAuthenticationRequest(string provider, string token)
        {
            Provider = provider;
            // The token is sent as-is in the body, so avoid logging serialized instances.
            Token = token;
        }

        /// <summary>
        /// The desired identification provider.
        /// </summary>
        [JsonPropertyName("provider")]
        public string Provider { get; }

        /// <summary>
        /// The access token obtained from the Open ID Connect identity provider.
        /// </summary>
        [JsonPropertyName("token")]
        public string Token { get; }
    }
}
