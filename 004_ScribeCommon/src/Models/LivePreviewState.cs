using System.Text.Json.Serialization;

namespace Scribe.Common.Models;

/// <summary>
/// The snake_case names are the serialized values and must stay in step with the other side.
/// </summary>
public enum LivePreviewState
{
    [JsonPropertyName("one_step")]
    OneStep,
    [JsonPropertyName("all_steps")]
    AllSteps,
    [JsonPropertyName("hidden")]
    Hidden
}
