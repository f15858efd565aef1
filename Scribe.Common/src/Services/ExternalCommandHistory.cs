/*
 * Keeps a map from command ID to history entry. The map is read from a file on the first access to
 * Entries and written back whole after every change. All public methods take the same lock, and
 * expired entries are pruned whenever entries are read or saved. Loading checks each entry and
 * drops broken ones, and any read failure starts from an empty history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scribe.Common.Extensions;
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Common.Services;

/// <summary>
/// A record of external commands, in the local application data folder. Used to handle duplicates, to follow their progress, and to clean them up later.
/// </summary>
public class ExternalCommandHistory
{
    private const string Filename = "Request History";

    private Dictionary<string, ExternalCommandHistoryEntry> entries;

    /// <summary>
    /// Null until first use. It is only touched under syncObject, so Load runs once per instance.
    /// </summary>
    private Dictionary<string, ExternalCommandHistoryEntry> Entries => entries ??= Load();

    private readonly object syncObject = new();

    private readonly string path;

    public ExternalCommandHistory()
        : this(System.IO.Path.Combine(SystemService.Instance.LocalApplicationDataPath, Filename))
    {
    }

    /// <summary>
    /// Lets the history live at any file path; the public constructor points it at the local
    /// application data folder.
    /// </summary>
    internal ExternalCommandHistory(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// Records a command, replacing any entry with the same ID.
    /// </summary>
    public void Add(ExternalCommand command)
    {
        lock (syncObject)
        {
            // A new entry replaces any old one, so an ID added again starts over with no finish
            // time or outcome.
            Entries[command.Id] = new()
            {
                Command = command,
                StartedAt = DateTime.UtcNow
            };
            Save();
        }
    }

    /// <returns>
    /// True if the ID is in the history.
    /// </returns>
    public bool Contains(string id)
    {
        lock (syncObject)
        {
            RemoveExpired(Entries);

            return Entries.ContainsKey(id);
        }
    }

    /// <returns>
    /// Copies of the entries that haven't expired yet.
    /// </returns>
    public IReadOnlyList<ExternalCommandHistoryEntry> GetEntries()
    {
        lock (syncObject)
        {
            RemoveExpired(Entries);

            return Entries.Values.Select(i => i.Duplicate()).ToList();
        }
    }

    /// <summary>
    /// Records a command's outcome.
    /// </summary>
    public void SetResult(string id, ExternalCommandResult result)
    {
        lock (syncObject)
        {
            if (!Entries.TryGetValue(id, out var entry))
            {
                return;
            }

            entry.FinishedAt      = DateTime.UtcNow;
            entry.Outcome         = result.Outcome;
            entry.Reason          = result.Reason;
            Save();
        }
    }

    /// <summary>
    /// Keeps an entry only if its command exists, its stored ID equals the map key, it has a name
    /// and it has a start time.
    /// </summary>
    private static bool IsComplete(string id, ExternalCommandHistoryEntry entry)
        => entry?.Command != null && entry.Command.Id == id && !string.IsNullOrEmpty(entry.Command.Name) && entry.StartedAt != default;

    /// <summary>
    /// An explicit ExpiresAt wins. Otherwise the entry lives for the retention period after it
    /// finished, or after it started if it is unfinished. For example, with a one-day period, an
    /// entry finished at 10:05 with no ExpiresAt expires at 10:05 the next day.
    /// </summary>
    private static bool IsExpired(ExternalCommandHistoryEntry entry, DateTime now)
        => (entry.Command.ExpiresAt ?? (entry.FinishedAt ?? entry.StartedAt) + Configuration.ExternalCommandHistoryRetentionPeriod) <= now;

    private Dictionary<string, ExternalCommandHistoryEntry> Load()
    {
        try
        {
            if (!System.IO.File.Exists(path))
            {
                return new();
            }

            var history = (SystemService.Instance.ReadFile(path)?.Deserialize<Dictionary<string, ExternalCommandHistoryEntry>>()) ?? new();
            // IDs are collected with ToList first because removing from a dictionary while
            // enumerating it throws.
            foreach (var id in history.Where(i => !IsComplete(i.Key, i.Value)).Select(i => i.Key).ToList())
            {
                LoggingService.Instance.Warning($"Dropped external command {id} from the history: it's missing a required field.");
                history.Remove(id);
            }

            RemoveExpired(history);

            return history;
        }
        catch (Exception e)
        {
            LoggingService.Instance.Warning("Failed to load the external command history.", e);
            return new();
        }
    }

    private static void RemoveExpired(Dictionary<string, ExternalCommandHistoryEntry> history)
    {
        var now = DateTime.UtcNow;
        foreach (var id in history.Where(i => IsExpired(i.Value, now)).Select(i => i.Key).ToList())
        {
            history.Remove(id);
        }
    }

    private void Save()
    {
        RemoveExpired(Entries);
        // Expired entries are pruned before writing, so the file never holds them.
        SystemService.Instance.SaveFile(path, Entries.Serialize());
    }
}
