namespace Scribe.Common.Services;

/// <summary>
/// An application installed on this computer, reported for workflow discovery.
/// </summary>
public class RegisteredApplication
{
    [JsonPropertyName("bundle")]
    public string Bundle { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }
}
