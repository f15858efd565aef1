using System;

namespace Scribe.Common.Services;

/// <summary>
/// The result of claiming a named instance lock, and the policy for what that result means.
/// </summary>
public class InstanceLockAttempt<THandle>
    where THandle : class, IDisposable
{
    /// <summary>
    /// Gets what is known about the lock.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Gets the exception behind the outcome.
    /// </summary>
    public Exception Exception { get; }

    /// <summary>
    /// Gets the handle, which is set only for an acquired lock.
    /// </summary>
    public THandle Handle { get; }

    /// <summary>
    /// Gets the outcome.
    /// </summary>
    public InstanceLockOutcome Outcome { get; }

    /// <summary>
    /// Creates an acquired attempt.
    /// </summary>
    public static InstanceLockAttempt<THandle> Acquired(string description, THandle handle)
    {
        return new InstanceLockAttempt<THandle>(InstanceLockOutcome.Acquired, description, handle);
    }

    /// <summary>
    /// Reports the outcome and applies the single-instance policy.
    ///
    /// <para>
    /// Returns <c>true</c> when the instance may start: an acquired lock
    /// (<paramref name="handle"/> is set), or a lock that could not be claimed for another
    /// reason, which is logged (<paramref name="handle"/> is <c>null</c>).
    /// </para>
    ///
    /// <para>
    /// Returns <c>false</c> when the lock is held by another instance, or exists but could
    /// not be opened.
    /// </para>
    /// </summary>
    /// <param name="detail">A description of any problem with the lock.</param>
    public bool Evaluate(out THandle handle, out string detail)
    {
        // Defaults for every path; only Acquired hands out the handle.
        handle = null;
        detail = string.Empty;

        switch (Outcome)
        {
            case InstanceLockOutcome.Acquired:
                handle = Handle;

                return true;

            case InstanceLockOutcome.Held:
                detail = $"The {Description} is already held by another instance.";

                return false;

            case InstanceLockOutcome.Inaccessible:
                // Inaccessible is always built with an exception, so its message is included in
                // the detail.
                detail = $"The {Description} exists but could not be opened. {Exception.Message}";

                return false;

            // Failed outcomes land here: logged, yet startup continues without a handle, so no
            // single-instance guarantee holds.
            default:
                LoggingService.Instance.Error($"Could not acquire the single-instance lock ({Description}); starting anyway.",
                                              Exception);

                // Detail is still filled in, so a caller may show the problem even though the
                // method returns true.
                detail = $"Could not acquire the {Description}. {Exception.Message}";

                return true;
        }
    }

    /// <summary>
    /// Creates a failed attempt.
    /// </summary>
    public static InstanceLockAttempt<THandle> Failed(string description, Exception exception)
    {
        // Failed and Inaccessible never carry a handle, so disposing one is never the caller's
        // job.
        return new InstanceLockAttempt<THandle>(InstanceLockOutcome.Failed, description, default, exception);
    }

    /// <summary>
    /// Creates a held attempt.
    /// </summary>
    public static InstanceLockAttempt<THandle> Held(string description)
    {
        return new InstanceLockAttempt<THandle>(InstanceLockOutcome.Held, description);
    }

    /// <summary>
    /// Creates an inaccessible attempt.
    /// </summary>
    public static InstanceLockAttempt<THandle> Inaccessible(string description, Exception exception)
    {
        return new InstanceLockAttempt<THandle>(InstanceLockOutcome.Inaccessible, description, default, exception);
    }

    private InstanceLockAttempt(InstanceLockOutcome outcome, string description, THandle handle = default,
                                Exception exception = null)
    {
        Outcome = outcome;
        Description = description;
        Handle = handle;
        Exception = exception;
    }
}
