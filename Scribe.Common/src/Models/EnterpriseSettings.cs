namespace Scribe.Common.Models;

/// <summary>
/// Settings an IT department deploys in the managed "Enterprise Settings" file. Every value is
/// null when the file does not set it. The file is JSON with the property names as keys.
/// </summary>
public class EnterpriseSettings
{
    public string? AuthenticationProvider { get; set; }

    public Dictionary<string, string>? AuthenticationProviderParameters { get; set; }

    public bool? IsDeploymentCentralized { get; set; }

    /// <summary>
    /// True when the settings came from a file; set by the service, never read from the file.
    /// </summary>
    [JsonIgnore]
    public bool IsEnabled { get; set; }

    public bool? IsKeepAliveEnabled { get; set; }

    /// <summary>
    /// The pause durations offered, in hours; 0 offers turning capture off.
    /// </summary>
    public double[]? PauseHours { get; set; }

    public VisibilityMode? VisibilityMode { get; set; }
}
