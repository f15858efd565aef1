using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scribe.Common.Models.ExternalCommands;

public class ExternalCommandResult
{
    public ExternalCommandOutcome Outcome { get; }
    public string? Reason { get; }

    /// <summary>
    /// Populated only when <see cref="Outcome"/> is <see cref="ExternalCommandOutcome.Deferred"/>.
    /// The handler supplies a function that resolves when the deferred work completes.
    /// </summary>
    internal Func<CancellationToken, Task>? WaitUntil { get; }

    /// <summary>
    /// Populated only when <see cref="Outcome"/> is <see cref="ExternalCommandOutcome.Deferred"/>.
    /// Run after <see cref="WaitUntil"/> resolves so the handler can do follow-up work
    /// and return a terminal outcome.
    /// </summary>
    internal Func<Task<ExternalCommandResult>>? RunAfterWait { get; }

    /// <summary>
    /// Private so results come only from the factories, which keep the deferred callbacks tied to
    /// the Deferred outcome.
    /// </summary>
    private ExternalCommandResult(
        ExternalCommandOutcome outcome,
        string? reason = null,
        Func<CancellationToken, Task>? waitUntil = null,
        Func<Task<ExternalCommandResult>>? runAfterWait = null)
    {
        Outcome = outcome;
        Reason = reason;
        WaitUntil = waitUntil;
        RunAfterWait = runAfterWait;
    }

    /// <summary>
    /// The only factory that sets callbacks; waitUntil is awaited first, then runAfterWait supplies
    /// the final outcome.
    /// </summary>
    public static ExternalCommandResult Deferred(
        string reason,
        Func<CancellationToken, Task> waitUntil,
        Func<Task<ExternalCommandResult>> runAfterWait) =>
        new(ExternalCommandOutcome.Deferred, reason, waitUntil, runAfterWait);

    public static ExternalCommandResult Failed(string reason) =>
        new(ExternalCommandOutcome.Failed, reason);

    /// <summary>
    /// Success carries no reason.
    /// </summary>
    public static ExternalCommandResult Succeeded() =>
        new(ExternalCommandOutcome.Succeeded);

    /// <summary>
    /// Internal, so handlers can report success, failure or deferral but not cancellation.
    /// </summary>
    internal static ExternalCommandResult Cancelled(string reason) =>
        new(ExternalCommandOutcome.Cancelled, reason);
}
