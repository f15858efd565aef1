/*
 * Turns pending and historical external-command records into flat, display-ready rows with text
 * fields. The two factories share BuildDetails and Format, so both kinds of row show times the
 * same way. The boolean state flags are not stored. They compare Status against fixed words, so
 * they only match when the enum names are spelled exactly that way.
 */
using System;
using System.Collections.Generic;
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Avalonia.Desktop.DevTools.ExternalCommands
{
    public class ExternalCommandItem
    {
        private const string InterruptedStatus = "Interrupted";
        private const string TimeFormat = "MM-dd HH:mm:ss";
        public string Details { get; private init; } = string.Empty;
        /// <summary>
        /// An Interrupted row sets none of these flags.
        /// </summary>
        public bool IsDeferred => Status == "Deferred";
        public bool IsFailed => Status == "Failed";
        public bool IsPending { get; private init; }
        public bool IsRunning => Status == "Running";
        public bool IsSucceeded => Status == "Succeeded";
        public string Name { get; private init; } = string.Empty;
        public string Payload { get; private init; } = string.Empty;
        public string? Reason { get; private init; }
        public string RequestedAt { get; private init; } = string.Empty;
        public string Status { get; private init; } = string.Empty;

        public static ExternalCommandItem FromHistory(ExternalCommandHistoryEntry entry)
        {
            return new ExternalCommandItem
            {
                Details = BuildDetails(entry.Command.Id, entry.Command.ExpiresAt, entry.StartedAt, entry.FinishedAt),
                Name = entry.Command.Name,
                Payload = entry.Command.Payload,
                Reason = entry.Reason,
                RequestedAt = Format(entry.Command.RequestedAt),
                Status = entry.Outcome?.ToString() ?? InterruptedStatus
            };
        }

        public static ExternalCommandItem FromPending(ExternalCommandPendingEntry entry)
        {
            return new ExternalCommandItem
            {
                Details = BuildDetails(entry.Command.Id, entry.Command.ExpiresAt),
                IsPending = true,
                Name = entry.Command.Name,
                Payload = entry.Command.Payload,
                RequestedAt = Format(entry.Command.RequestedAt),
                Status = entry.State.ToString()
            };
        }

        /// <summary>
        /// The id always comes first, and null times are left out. For example, id "7" with only
        /// expiresAt set gives "id 7 · expires " followed by that time.
        /// </summary>
        internal static string BuildDetails(string id, DateTime? expiresAt, DateTime? startedAt = null, DateTime? finishedAt = null)
        {
            var parts = new List<string> { "id " + id };
            if (expiresAt != null) parts.Add("expires " + Format(expiresAt.Value));
            if (startedAt != null) parts.Add("started " + Format(startedAt.Value));
            if (finishedAt != null) parts.Add("finished " + Format(finishedAt.Value));
            return string.Join(" · ", parts);
        }

        private static string Format(DateTime time)
        {
            // The output has no year. ToLocalTime treats Unspecified values as UTC and leaves
            // Local values unchanged.
            return time.ToLocalTime().ToString(TimeFormat);
        }
    }
}
