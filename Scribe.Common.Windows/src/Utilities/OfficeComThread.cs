/*
 * Runs delegates one at a time, in order, on a dedicated background STA thread, and gives each
 * caller a task for its result. Invoke wraps the call so that its return value or exception
 * completes a TaskCompletionSource, then queues the wrapper on the blocking collection that the
 * thread drains. The thread registers a message filter before running the first call and
 * unregisters it after the queue is finished. Dispose only stops new work from being added: calls
 * already queued still run, and the worker thread disposes the collection itself once the queue is
 * empty.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Scribe.Common.Windows.Utilities;

internal sealed class OfficeComThread : IDisposable
{
    /// <summary>
    /// Shared by Invoke callers and the worker thread. The worker thread disposes it, not Dispose.
    /// </summary>
    private readonly BlockingCollection<Action> work = [];

    internal OfficeComThread()
    {
        // IsBackground lets the process exit while this thread is still waiting for work.
        Thread thread = new(Run)
        {
            IsBackground = true,
            Name = "Office COM",
        };
        // Office's COM objects are used from a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Ends the consuming loop once the calls already queued have run. A later Invoke throws from
    /// Add.
    /// </summary>
    public void Dispose() => work.CompleteAdding();

    internal Task<T> Invoke<T>(Func<T> call)
    {
        // Without RunContinuationsAsynchronously, awaiting code could continue on the STA thread
        // inside SetResult and hold up the calls queued behind it.
        TaskCompletionSource<T> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        work.Add(() =>
        {
            try
            {
                result.SetResult(call());
            }
            catch (Exception exception)
            {
                result.SetException(exception);
            }
        });

        return result.Task;
    }

    private void Run()
    {
        // Calls that the server rejects fail at once instead of being retried.
        CoRegisterMessageFilter(new FailFastMessageFilter(), out IOleMessageFilter? _);

        // Blocks while the queue is empty. It finishes only after CompleteAdding has been called
        // and the remaining calls have run.
        foreach (Action call in work.GetConsumingEnumerable())
        {
            call();
        }

        // Passing null unregisters the filter before the thread ends.
        CoRegisterMessageFilter(null!, out IOleMessageFilter? _);
        work.Dispose();
    }

    /// <summary>
    /// Handles every incoming call, gives pending messages default processing, and returns -1 from
    /// RetryRejectedCall, which cancels a rejected call instead of scheduling a retry.
    /// </summary>
    private sealed class FailFastMessageFilter : IOleMessageFilter
    {
        private const int CancelCall = -1;
        private const int PendingMessageWaitDefaultProcess = 2;
        private const int ServerCallIsHandled = 0;

        public int HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo) =>
            ServerCallIsHandled;

        public int MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType) =>
            PendingMessageWaitDefaultProcess;

        public int RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType) => CancelCall;
    }

    [ComImport]
    [Guid("00000016-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int dwCallType, nint hTaskCaller, int dwTickCount, nint lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(nint hTaskCallee, int dwTickCount, int dwRejectType);

        [PreserveSig]
        int MessagePending(nint hTaskCallee, int dwTickCount, int dwPendingType);
    }

    [DllImport("ole32.dll")]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);
}
