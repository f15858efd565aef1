namespace Scribe.Common.Models.WebAPI.UserData;

/// <summary>
/// An application allowed for workflow mapping: matched on the desktop by its bundle patterns and
/// in a browser by its domains.
/// </summary>
public class AppTag
{
    [JsonPropertyName("desktop_patterns")]
    public string[] DesktopPatterns { get; set; } = [];

    [JsonPropertyName("domain")]
    public string? Domain { get; set; }

    [JsonPropertyName("icon_url")]
    public string? IconUrl { get; set; }

    [JsonPropertyName("id")]
    public Guid ID { get; set; }

    [JsonPropertyName("multi_root_domain_urls")]
    public string[]? MultiRootDomainUrls { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("root_domain_url")]
    public string? RootDomainUrl { get; set; }
}
