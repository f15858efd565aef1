/*
 * Handles an external command that refreshes the user's token and basic data, then sends a
 * heartbeat if the request is newer than the last one sent. A failed or throwing refresh is logged
 * and judged by whether a user exists. With a user it is a failure. Without one, the result is
 * deferred until sign-in and then replays only the heartbeat step, not the refresh.
 */
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Common.Services
{
    public class RefreshEntitlementsCommandHandler : IExternalCommandHandler
    {
        private readonly Func<bool> hasUser;
        private readonly Func<Task<bool>> refreshTokenAndBasicData;

        public RefreshEntitlementsCommandHandler(Func<Task<bool>> refreshTokenAndBasicData, Func<bool> hasUser)
        {
            this.refreshTokenAndBasicData = refreshTokenAndBasicData;
            this.hasUser = hasUser;
        }

        public async Task<ExternalCommandResult> ExecuteAsync(ExternalCommand command)
        {
            try
            {
                if (await refreshTokenAndBasicData())
                {
                    return await SendRequestedHeartbeat(command.RequestedAt);
                }
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Error("Failed to refresh entitlements.", exception);
            }

            return hasUser()
                ? ExternalCommandResult.Failed("the token could not be refreshed")
                : ExternalCommandResult.Deferred(
                    "nobody is signed in",
                    ExternalCommandConditions.SignedIn,
                    () => SendRequestedHeartbeat(command.RequestedAt));
        }

        public bool ShouldAcceptRequest(ExternalCommand command, IReadOnlyList<ExternalCommand> pendingCommands)
        {
            // The command is accepted only when nothing else is pending, so a request arriving
            // while another is queued is turned away.
            return pendingCommands.Count == 0;
        }

        internal static bool ShouldSendRequestedHeartbeat(bool isEntitled, DateTime? lastHeartbeatSentAt, DateTime requestedAt)
        {
            // This uses a lifted nullable comparison: a null last-sent time makes >= false, so the
            // heartbeat is sent. With requestedAt at 10:00, a last send at 10:05 or exactly 10:00
            // skips it, and one at 09:55 sends it.
            return isEntitled && !(lastHeartbeatSentAt >= requestedAt);
        }

        private static async Task<ExternalCommandResult> SendRequestedHeartbeat(DateTime requestedAt)
        {
            try
            {
                var backgroundScribeCaptureService = ApplicationManager.BackgroundScribeCaptureService;
                if (backgroundScribeCaptureService == null)
                {
                    // With no background capture service there is nothing to send, and this counts
                    // as success rather than failure.
                    return ExternalCommandResult.Succeeded();
                }

                // Entitlement is taken from whether background capture is visible in the
                // application state.
                if (!ShouldSendRequestedHeartbeat(
                    ApplicationState.BackgroundCapture.IsVisible,
                    backgroundScribeCaptureService.LastHeartbeatSentAt,
                    requestedAt))
                {
                    return ExternalCommandResult.Succeeded();
                }

                await backgroundScribeCaptureService.SendHeartbeat();
                return ExternalCommandResult.Succeeded();
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Error("Failed to send the requested heartbeat.", exception);
                return ExternalCommandResult.Failed("the heartbeat could not be sent");
            }
        }
    }
}
