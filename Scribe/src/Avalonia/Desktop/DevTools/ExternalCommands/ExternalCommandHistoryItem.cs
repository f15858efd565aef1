/*
 * Holds one external command for display, with its name and a status string that stays unset until
 * Update is first called. Update turns a result's outcome into that string, or into Running when
 * there is no result, and the Status setter raises change notices so the computed Is flags stay in
 * step.
 */
using Scribe.Common.Models.ExternalCommands;
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.DevTools.ExternalCommands;

/// <summary>
/// Represents a single external command in the history view.
/// </summary>
public class ExternalCommandHistoryItem : ReactiveObject
{
    private const string RunningStatus = "Running";
    private string? reason;
    private string status;
    
    public ExternalCommand Command { get; }
    public bool IsDeferred => Status == "Deferred";
    public bool IsFailed => Status == "Failed";
    public bool IsRunning => Status == RunningStatus;
    public bool IsSucceeded => Status == "Succeeded";
    public string Name { get; }
    public string Payload => Command.Payload;
    public string? Reason { get => reason; private set => this.RaiseAndSetIfChanged(ref reason, value); }
    /// <summary>
    /// Shows the request time in local time with milliseconds, for example 14:05:09.123.
    /// </summary>
    public string RequestedAt => Command.RequestedAt.ToLocalTime().ToString("HH:mm:ss.fff");
    /// <summary>
    /// All four flags are computed from Status and raise no events of their own, so each one is
    /// notified on every set.
    /// </summary>
    public string Status { get => status; private set { this.RaiseAndSetIfChanged(ref status, value); this.RaisePropertyChanged(nameof(IsDeferred)); this.RaisePropertyChanged(nameof(IsFailed)); this.RaisePropertyChanged(nameof(IsRunning)); this.RaisePropertyChanged(nameof(IsSucceeded)); } }

    public ExternalCommandHistoryItem(string name, ExternalCommand command)
    {
        Name = name;
        Command = command;
    }

    public void Update(ExternalCommandResult result)
    {
        // A null result means no outcome yet, so the item shows Running; otherwise the outcome's
        // enum name, such as Failed, becomes Status and makes IsFailed true.
        Status = result?.Outcome.ToString() ?? RunningStatus;
        Reason = result?.Reason;
    }
}
