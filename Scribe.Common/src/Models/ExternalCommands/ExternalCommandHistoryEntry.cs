/*
 * Records one run of an external command: the command, serialized under the "request" key, its
 * start and finish times, outcome and reason.
 */
using System;
using System.Text.Json.Serialization;

namespace Scribe.Common.Models.ExternalCommands;

public class ExternalCommandHistoryEntry
{
    [JsonPropertyName("request")]
    public ExternalCommand Command { get; set; }

    public DateTime? FinishedAt { get; set; }

    public ExternalCommandOutcome? Outcome { get; set; }

    public string? Reason { get; set; }

    public DateTime StartedAt { get; set; }
}
