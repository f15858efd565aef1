using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI;

/// <summary>Represents an Ipify endpoint response.</summary>
/// <remarks>Also see: https://www.ipify.org/</remarks>
public class IPResponse
{
    /// <summary>Gets or sets the IP address.</summary>
    [JsonPropertyName("ip")]
    public string IP { get; set; } = string.Empty;
}
