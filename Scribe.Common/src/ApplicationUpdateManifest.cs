using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using Scribe.Common.Services;

namespace Scribe.Common;

/// <summary>
/// An object representing a JSON object received from the releases API.
/// </summary>
public class ApplicationUpdateManifest
{
    /// <summary>
    /// Gets the change log.
    /// </summary>
    [JsonPropertyName("notes")]
    public string ChangeLog { get; set; }

    /// <summary>
    /// Gets the local installer path.
    /// </summary>
    [JsonPropertyName("localInstallerPath")]
    public string LocalInstallerPath { get; set; }

    /// <summary>
    /// Gets the URL to the relevant API endpoint.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; }

    /// <summary>
    /// Gets the version.
    /// </summary>
    [JsonPropertyName("version")]
    public Version Version { get; set; }
}
