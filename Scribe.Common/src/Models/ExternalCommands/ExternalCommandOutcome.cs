namespace Scribe.Common.Models.ExternalCommands;

/// <summary>
/// Deferred means the command will be revisited, Cancelled means it will not.
/// </summary>
public enum ExternalCommandOutcome
{
    Succeeded,
    Failed,
    /// <remarks>
    /// This occurs when we return early from a call, by _actively_ deciding
    /// to do nothing and waiting for a later time to revisit this command.
    /// Recording active is an example.
    /// </remarks>
    Deferred,
    /// <remarks>
    /// This occurs when an external command has been cancelled.
    /// I.e. another command has taken precedence and this one doesn't need to
    /// occur.
    /// An example is an update to entitlements while waiting to start
    /// recording.
    /// </remarks>
    Cancelled,
}
