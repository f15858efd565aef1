using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Scribe.Common.Events;
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Common.Services;

/// <summary>
/// Queues and runs commands that arrive from outside the application.
/// </summary>
public class ExternalCommandService : IExternalCommandService
{
    /// <summary>
    /// Handlers are wrapped in Lazy so a factory runs only when the first request for its name
    /// needs it, and a failing factory is caught in GetHandler.
    /// </summary>
    private readonly Dictionary<string, Lazy<IExternalCommandHandler>> commandHandlers = [];
    private readonly CancellationTokenSource disposeCancellation = new();
    private readonly ExternalCommandHistory history;

    /// <summary>
    /// Requests whose name has no handler yet wait here; Register drains them and Dispose cancels
    /// whatever remains.
    /// </summary>
    private readonly List<HeldRequest> heldRequests = [];
    /// <summary>
    /// One queue per command name, holding accepted requests in acceptance order until each
    /// finishes, including while deferred.
    /// </summary>
    private readonly Dictionary<string, List<PendingRequest>> pendingRequests = [];
    private readonly object syncObject = new();

    /// <summary>
    /// Read without the lock when a run starts, so a hook set mid-run applies from the next
    /// command.
    /// </summary>
    private Action<ExternalCommand> beforeRun;

    /// <summary>
    /// Constructs a new <see cref="ExternalCommandService"/> with an empty history.
    /// </summary>
    public ExternalCommandService() : this(new ExternalCommandHistory())
    {
    }


    internal ExternalCommandService(ExternalCommandHistory history)
    {
        this.history = history;

        // The subscription lives until Dispose, so every received event is enqueued here.
        EventAggregator.Instance.Subscribe<ExternalCommandReceivedEvent>(OnExternalCommandReceivedEvent);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<ExternalCommandReceivedEvent>(OnExternalCommandReceivedEvent);
        // Cancelling first makes Enqueue stop holding new requests and ends any wait on a previous
        // request or a deferral.
        disposeCancellation.Cancel();

        // Held requests are copied under the lock and completed outside it, so awaiting callers do
        // not resume while the lock is held.
        List<HeldRequest> orphaned;
        lock (syncObject)
        {
            orphaned = heldRequests.ToList();
            heldRequests.Clear();
        }

        foreach (HeldRequest request in orphaned)
        {
            ExternalCommandResult result = Cancelled("it could run");

            ReportResult(request.Command, result);
            request.Completion.TrySetResult(result);
        }
    }

    /// <summary>
    /// Accepts the request or holds it until some handler is registered under its name.
    ///
    /// The request is accepted once the matching handler decides the request may run, and
    /// the returned task completes once the request has finished running.
    /// </summary>
    public async Task<ExternalCommandResult> Enqueue(ExternalCommand command)
    {
        string name = command.Name;

        HeldRequest held = null;
        lock (syncObject)
        {
            // After disposal an unknown name is not held; it falls through and is cancelled
            // because no handler exists.
            if (!commandHandlers.ContainsKey(name) && !disposeCancellation.IsCancellationRequested)
            {
                held = new HeldRequest(command);
                heldRequests.Add(held);
            }
        }

        if (held != null)
        {
            LoggingService.Instance.Debug($"External command {name}: held until its handler is registered.");

            // Completed either by RunHeldAsync after Register, or by Dispose with a cancelled
            // result.
            return await held.Completion.Task;
        }

        // Null both when no handler is registered and when its factory threw.
        IExternalCommandHandler handler = GetHandler(name);
        if (handler == null)
        {
            ExternalCommandResult cancelled = ExternalCommandResult.Cancelled("no handler is available for this command");

            ReportResult(command, cancelled);

            return cancelled;
        }

        // The history check and add share one lock, so two requests with the same Id cannot both
        // be accepted.
        bool alreadyAccepted;
        lock (syncObject)
        {
            alreadyAccepted = history.Contains(command.Id);
            if (!alreadyAccepted)
            {
                history.Add(command);
            }
        }

        if (alreadyAccepted)
        {
            ExternalCommandResult cancelled = ExternalCommandResult.Cancelled($"command {command.Id} was already accepted");

            // A duplicate only publishes its result; unlike other refusals it sends no telemetry,
            // and it does not touch the first request's history entry.
            PublishResult(command, cancelled);

            return cancelled;
        }

        return await AcceptWhenReadyAsync(handler, command);
    }

    /// <summary>
    /// Gets the commands that have been accepted, newest first.
    /// </summary>
    public IReadOnlyList<ExternalCommandHistoryEntry> GetHistory()
    {
        return history.GetEntries().OrderByDescending(i => i.StartedAt).ToList();
    }

    /// <summary>
    /// Gets the commands that are held for a handler, followed by those that have been accepted and not finished.
    /// </summary>
    public IReadOnlyList<ExternalCommandPendingEntry> GetPendingCommands()
    {
        lock (syncObject)
        {
            IEnumerable<ExternalCommandPendingEntry> held = heldRequests
                .Select(i => new ExternalCommandPendingEntry(i.Command, ExternalCommandPendingState.Held));
            IEnumerable<ExternalCommandPendingEntry> accepted = pendingRequests
                .SelectMany(i => i.Value)
                .Select(i => new ExternalCommandPendingEntry(i.Command, i.State));

            return held.Concat(accepted).ToList();
        }
    }

    /// <summary>
    /// Registers a handler for commands with the given name and runs any held commands with it, in order.
    ///
    /// The handler is constructed only once, when its first request arrives.
    /// </summary>
    public void Register(string name, Func<IExternalCommandHandler> createHandler)
    {
        List<HeldRequest> drained;
        lock (syncObject)
        {
            commandHandlers[name] = new Lazy<IExternalCommandHandler>(createHandler);

            // Held requests keep their arrival order, so they are re-enqueued in the order they
            // came.
            drained = heldRequests.Where(i => i.Command.Name == name).ToList();
            heldRequests.RemoveAll(i => i.Command.Name == name);
        }

        foreach (HeldRequest held in drained)
        {
            // Not awaited; each held request re-enters Enqueue, and its awaiting caller is
            // completed from there.
            RunHeldAsync(held);
        }
    }

    /// <summary>
    /// Registers a handler built from delegates.
    /// </summary>
    /// <param name="execute">Runs an accepted command.</param>
    /// <param name="shouldAcceptRequest">
    /// Decides whether a command may run now, given the commands that are pending or running for
    /// the same handler, in the order they were accepted.
    ///
    /// When <c>null</c> every request is accepted.
    /// </param>
    public void Register(string name, Func<ExternalCommand, Task<ExternalCommandResult>> execute,
                         Func<ExternalCommand, IReadOnlyList<ExternalCommand>, bool> shouldAcceptRequest = null)
    {
        Register(name, () => new DelegateHandler(execute, shouldAcceptRequest));
    }

    /// <summary>
    /// Sets a hook that runs before each command, after its handler has accepted it.
    /// </summary>
    public void SetBeforeRun(Action<ExternalCommand> beforeRun)
    {
        this.beforeRun = beforeRun;
    }


    private async Task<ExternalCommandResult> AcceptWhenReadyAsync(IExternalCommandHandler handler, ExternalCommand command)
    {
        PendingRequest request = null;
        PendingRequest previous = null;
        lock (syncObject)
        {
            // Each command name has its own queue, so work for different handlers never waits together.
            if (!pendingRequests.TryGetValue(command.Name, out List<PendingRequest> queue))
            {
                queue = [];
                pendingRequests[command.Name] = queue;
            }

            // The handler sees the queue as it stands before this request joins it, so it can
            // refuse by comparing against earlier work.
            if (handler.ShouldAcceptRequest(command, queue.Select(i => i.Command).ToList()))
            {
                // Each request waits only on the one accepted just before it, which chains the
                // queue into strict order.
                previous = queue.LastOrDefault();

                // A request that runs straight away is already running, so it never shows as
                // waiting.
                request = new PendingRequest(command)
                          {
                              State = previous == null ? ExternalCommandPendingState.Running : ExternalCommandPendingState.Queued
                          };

                queue.Add(request);
            }
        }

        // A rejected request is refused at once and never runs.
        if (request == null)
        {
            ExternalCommandResult cancelled = ExternalCommandResult.Cancelled("the handler did not accept this request");

            // The request was already added to history in Enqueue, so the refusal is recorded
            // against that entry.
            history.SetResult(command.Id, cancelled);
            ReportResult(command, cancelled);

            return cancelled;
        }

        return await RunPendingAsync(handler, request, previous);
    }

    private static ExternalCommandResult Cancelled(string beforeWhat)
    {
        return ExternalCommandResult.Cancelled($"the app shut down before {beforeWhat}");
    }

    private void FinishRequest(PendingRequest pending, ExternalCommandResult result)
    {
        lock (syncObject)
        {
            // Removal happens before Finished is signalled, so the next request never sees the
            // finished one in its pending list.
            pendingRequests[pending.Command.Name].Remove(pending);
            history.SetResult(pending.Command.Id, result);
        }

        // Reported only now, so GetPendingCommands never shows a finished request.
        ReportResult(pending.Command, result);

        // Releases the next request in the same queue, which awaits this task before running.
        pending.Finished.TrySetResult();
    }

    private IExternalCommandHandler GetHandler(string name)
    {
        Lazy<IExternalCommandHandler> lazy;
        lock (syncObject)
        {
            if (!commandHandlers.TryGetValue(name, out lazy))
            {
                return null;
            }
        }

        try
        {
            return lazy.Value;
        }
        catch (Exception e)
        {
            LoggingService.Instance.Error($"Failed to create the handler for the {name} external command.", e);

            return null;
        }
    }

    private static void PublishResult(ExternalCommand command, ExternalCommandResult result)
    {
        // Example: reason "timeout" logs "…: Failed; timeout.", an empty reason logs "…: Failed.".
        string reason = string.IsNullOrEmpty(result.Reason) ? string.Empty : $"; {result.Reason}";

        LoggingService.Instance.Debug($"External command {command.Name}: {result.Outcome}{reason}.");

        EventAggregator.Instance.Publish(new ExternalCommandEvent(command, result));
    }

    private static void ReportResult(ExternalCommand command, ExternalCommandResult result)
    {
        PublishResult(command, result);

        // A deferral is a progress point, not the end of the request.
        if (result.Outcome == ExternalCommandOutcome.Deferred)
        {
            return;
        }

        // Timestamps use the round-trip "O" format, and the outcome is lower-cased, for example
        // "completed".
        var fields = new Dictionary<string, object>
                     {
                         ["request_id"] = command.Id,
                         ["request_name"] = command.Name,
                         ["outcome"] = result.Outcome.ToString().ToLowerInvariant(),
                         ["requested_at"] = command.RequestedAt.ToString("O")
                     };

        if (command.ExpiresAt.HasValue)
        {
            fields["expires_at"] = command.ExpiresAt.Value.ToString("O");
        }

        if (!string.IsNullOrEmpty(result.Reason))
        {
            fields["reason"] = result.Reason;
        }

        EventAggregator.Instance.Publish(new TelemetryLogEvent("application_request_finished", fields));
    }

    /// <summary>
    /// Waits for what each deferral names, then runs its follow-up, until the request no longer defers.
    /// </summary>
    private async Task ResumeWhenReadyAsync(PendingRequest pending, ExternalCommandResult deferral)
    {
        CancellationToken token = disposeCancellation.Token;

        // A follow-up may defer again; the loop ends only on a non-deferred result, which then
        // finishes the request.
        while (deferral.Outcome == ExternalCommandOutcome.Deferred)
        {
            // Copied so the lambda captures this deferral rather than the variable reassigned by
            // the loop.
            ExternalCommandResult waitingOn = deferral;

            deferral = await RunAsync(pending,
                                      waitingOn.RunAfterWait,
                                      async () =>
                                      {
                                          await waitingOn.WaitUntil(token);
                                          // Makes a wait that returned normally after disposal
                                          // count as cancelled too.
                                          token.ThrowIfCancellationRequested();
                                      });
        }

        FinishRequest(pending, deferral);
    }

    private async Task<ExternalCommandResult> RunAsync(PendingRequest pending,
                                                       Func<Task<ExternalCommandResult>> run,
                                                       Func<Task> waitUntilReady = null)
    {
        string name = pending.Command.Name;

        // A failed or cancelled wait returns without running, and the run-start event is never
        // published.
        if (waitUntilReady != null)
        {
            try
            {
                await waitUntilReady();
            }
            catch (OperationCanceledException)
            {
                return Cancelled("it could run");
            }
            catch (Exception e)
            {
                LoggingService.Instance.Error($"Failed to wait for the {name} external command.", e);

                return ExternalCommandResult.Failed(e.Message);
            }
        }

        // A queued request becomes Running only once the previous request has finished.
        SetState(pending, ExternalCommandPendingState.Running);

        // An event without a result marks the start of the run.
        EventAggregator.Instance.Publish(new ExternalCommandEvent(pending.Command, null));

        ExternalCommandResult result;
        try
        {
            result = await run();
        }
        catch (Exception e)
        {
            LoggingService.Instance.Error($"Failed to run the {name} external command.", e);

            result = ExternalCommandResult.Failed(e.Message);
        }

        // A deferral is reported here, as a progress point; any other result is reported by
        // FinishRequest. Set before reporting, so GetPendingCommands never shows a deferred
        // request as Running.
        if (result.Outcome == ExternalCommandOutcome.Deferred)
        {
            SetState(pending, ExternalCommandPendingState.Deferred);
            ReportResult(pending.Command, result);
        }

        return result;
    }

    private async Task RunHeldAsync(HeldRequest held)
    {
        TaskCompletionSource<ExternalCommandResult> completion = held.Completion;
        ExternalCommandResult result = await Enqueue(held.Command);
        completion.TrySetResult(result);
    }

    private async Task<ExternalCommandResult> RunPendingAsync(IExternalCommandHandler handler,
                                                              PendingRequest pending,
                                                              PendingRequest previous)
    {
        ExternalCommandResult result = await RunAsync(pending,
                                                      () =>
                                                      {
                                                          // Deferred follow-up runs skip this hook.
                                                          beforeRun?.Invoke(pending.Command);

                                                          return handler.ExecuteAsync(pending.Command);
                                                      },
                                                      previous == null
                                                          ? null
                                                          : () => previous.Finished.Task.WaitAsync(disposeCancellation.Token));

        // A deferred request stays queued, so later requests keep waiting behind it.
        if (result.Outcome == ExternalCommandOutcome.Deferred)
        {
            // Not awaited: the caller gets the deferral result now, while the request finishes
            // later in the background.
            ResumeWhenReadyAsync(pending, result);
        }
        else
        {
            FinishRequest(pending, result);
        }

        return result;
    }

    private void SetState(PendingRequest pending, ExternalCommandPendingState state)
    {
        lock (syncObject)
        {
            pending.State = state;
        }
    }

    private void OnExternalCommandReceivedEvent(ExternalCommandReceivedEvent args)
    {
        // The task is discarded; results reach listeners through the published events.
        Enqueue(args.Command);
    }

    private sealed class DelegateHandler : IExternalCommandHandler
    {
        private readonly Func<ExternalCommand, Task<ExternalCommandResult>> execute;
        private readonly Func<ExternalCommand, IReadOnlyList<ExternalCommand>, bool> shouldAcceptRequest;

        public DelegateHandler(Func<ExternalCommand, Task<ExternalCommandResult>> execute,
                               Func<ExternalCommand, IReadOnlyList<ExternalCommand>, bool> shouldAcceptRequest)
        {
            this.execute = execute;
            this.shouldAcceptRequest = shouldAcceptRequest;
        }

        public Task<ExternalCommandResult> ExecuteAsync(ExternalCommand command)
        {
            return execute(command);
        }

        public bool ShouldAcceptRequest(ExternalCommand command, IReadOnlyList<ExternalCommand> pendingCommands)
        {
            // A null predicate accepts every request.
            return shouldAcceptRequest?.Invoke(command, pendingCommands) ?? true;
        }
    }

    private sealed class HeldRequest(ExternalCommand command)
    {
        public ExternalCommand Command { get; } = command;

        /// <summary>
        /// Continuations run asynchronously so completing a held request does not run its caller's
        /// code inline.
        /// </summary>
        public TaskCompletionSource<ExternalCommandResult> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class PendingRequest(ExternalCommand command)
    {
        public ExternalCommand Command { get; } = command;

        public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Overwritten when accepted; Running is the state of a request with nothing queued ahead
        /// of it.
        /// </summary>
        public ExternalCommandPendingState State { get; set; } = ExternalCommandPendingState.Running;
    }
}
