/*
 * Holds a user's workflow-discovery settings read from snake_case JSON. From them it derives,
 * without serializing them, whether action or process capture is on, whether consent was given,
 * and the list of allowed app tags.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.WebAPI.UserData;

public class DiscoverWorkflowsUserPreferences
{
    /// <summary>
    /// Built as a new list on each read, with a null entry for each container that has no tag.
    /// </summary>
    [JsonIgnore]
    public List<AppTag>? AppTags => this.AppTagContainers?.Select(i => i.AppTag).ToList();

    [JsonPropertyName("consent_status")]
    public int ConsentStatus { get; set; }

    [JsonPropertyName("discovery_mode")]
    public int DiscoveryMode { get; set; }

    [JsonPropertyName("is_feature_active_for_user")]
    public bool IsFeatureActive { get; set; }

    [JsonPropertyName("is_paused")]
    public bool IsPaused { get; set; }

    [JsonPropertyName("is_sps_enabled_for_optimize")]
    public bool IsSPSEnabledForAgenticCapture { get; set; }

    [JsonPropertyName("paused_until")]
    public DateTime? PausedUntil { get; set; }

    /// <summary>
    /// Mode 30 turns on both action and process capture, 20 only action and 10 only process, and
    /// none of them applies unless IsFeatureActive is set.
    /// </summary>
    [JsonIgnore]
    public bool IsActionCaptureEnabled =>
        this.IsFeatureActive &&
        (this.DiscoveryMode == 20 || this.DiscoveryMode == 30);

    /// <summary>
    /// Any status of 10 or above counts as consent.
    /// </summary>
    [JsonIgnore]
    public bool IsConsentAcquired => this.ConsentStatus >= 10;

    [JsonIgnore]
    public bool IsProcessCaptureEnabled =>
        this.IsFeatureActive &&
        (this.DiscoveryMode == 10 || this.DiscoveryMode == 30);

    [JsonPropertyName("allowed_items")]
    public List<AppTagContainer> AppTagContainers { get; set; } = [];
}

public class AppTagContainer
{
    [JsonPropertyName("app_tag")]
    public AppTag? AppTag { get; set; }
}
