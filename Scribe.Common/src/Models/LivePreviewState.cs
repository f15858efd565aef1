/*
 * Live preview modes, written as one_step, all_steps and hidden in JSON string form.
 */
using System.Text.Json.Serialization;

namespace Scribe.Common.Models;

public enum LivePreviewState
{
    [JsonStringEnumMemberName("one_step")]
    OneStep,
    [JsonStringEnumMemberName("all_steps")]
    AllSteps,
    [JsonStringEnumMemberName("hidden")]
    Hidden
}
