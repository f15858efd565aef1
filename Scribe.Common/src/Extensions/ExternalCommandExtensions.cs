using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Common.Extensions;

public static class ExternalCommandExtensions
{
    /// <summary>
    /// A copy that the history can keep changing without touching the caller's.
    /// </summary>
    public static ExternalCommandHistoryEntry Duplicate(this ExternalCommandHistoryEntry entry) =>
        new()
        {
            Command = entry.Command,
            FinishedAt = entry.FinishedAt,
            Outcome = entry.Outcome,
            Reason = entry.Reason,
            StartedAt = entry.StartedAt
        };
}
