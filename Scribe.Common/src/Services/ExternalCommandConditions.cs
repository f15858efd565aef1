using System.Threading.Tasks;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI.UserData;

namespace Scribe.Common.Services;

public static class ExternalCommandConditions
{
    /// <summary>
    /// Waits for the user to sign in. Completes immediately if a user is already signed in.
    /// </summary>
    public static Task SignedIn(System.Threading.CancellationToken cancellationToken)
        => WaitForAsync<SettingChangedEvent>(e => e.Name == nameof(Settings.User) && Settings.Instance.User != null, () => Settings.Instance.User != null, cancellationToken);

    /// <summary>
    /// Waits for an event that satisfies the condition. Re-checks the condition after subscribing to avoid missing an event that fires in between.
    /// </summary>
    /// <param name="isConditionMetByEvent">Used to check the event data for whether the condition is met.</param>
    /// <param name="isConditionAlreadyMet">Determines if the condition is already met.</param>
    private static async Task WaitForAsync<TEvent>(System.Func<TEvent, bool> isConditionMetByEvent, System.Func<bool> isConditionAlreadyMet, System.Threading.CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so that the publisher's thread doesn't run the caller's
        // code inside Publish.
        var conditionMet = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        void onEvent(TEvent e)
        {
            if (isConditionMetByEvent(e))
            {
                conditionMet.TrySetResult();
            }
        }

        // Subscribing comes before the check, so a sign-in that happens between the check and the
        // wait still completes the task.
        EventAggregator.Instance.Subscribe<TEvent>(onEvent);
        try
        {
            if (isConditionAlreadyMet())
            {
                return;
            }

            // Registered only after the check, so a sign-in that has already happened completes
            // the call even when the token is already cancelled.
            var reg = cancellationToken.Register(() => conditionMet.TrySetCanceled(cancellationToken));
            try
            {
                await conditionMet.Task;
            }
            finally
            {
                reg.Dispose();
            }
        }
        finally
        {
            EventAggregator.Instance.Unsubscribe<TEvent>(onEvent);
        }
    }
}
