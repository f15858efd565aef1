namespace Scribe.Common.Models.WebAPI.Requests;

/// <summary>
/// Session logs sent to support, by upload or by e-mail.
/// </summary>
public class SessionLogRequest
{
    [JsonPropertyName("logs")]
    public string Logs { get; set; }

    [JsonPropertyName("metadata")]
    public Dictionary<string, object> Metadata { get; set; } = [];
}
