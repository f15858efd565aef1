namespace Scribe.Common.Models.WebAPI;

/// <summary>
/// The endpoints of one tenant's deployment; a null URL keeps the default for it. Backend and
/// agentic-capture URLs end with a slash so paths can be appended.
/// </summary>
public class SingleTenantUrls
{
    [JsonPropertyName("agentic_capture_url")]
    public string? AgenticCaptureUrl { get; set; }

    [JsonPropertyName("auth_url")]
    public string? AuthUrl { get; set; }

    [JsonPropertyName("backend_url")]
    public string BackendUrl { get; set; }

    [JsonPropertyName("frontend_url")]
    public string FrontendUrl { get; set; }

    /// <summary>
    /// The name of the environment these URLs belong to, if any.
    /// </summary>
    [JsonPropertyName("target")]
    public string? Target { get; set; }

    [JsonConstructor]
    public SingleTenantUrls(string backendUrl, string frontendUrl, string? target)
    {
        BackendUrl = backendUrl;
        FrontendUrl = frontendUrl;
        Target = target;
    }
}
