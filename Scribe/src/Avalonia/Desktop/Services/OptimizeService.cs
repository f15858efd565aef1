/*
 * Decides when the optimize feature can be paused or resumed, and applies either change. The
 * static resolvers turn login, visibility and pause state into a single tray control, and then
 * into which tray items are visible. Pause turns an hour count into a plan through ResolvePause,
 * writes it to the settings, tells the web service and publishes a telemetry event. Resume clears
 * the pause state and chooses the server call by whether the pause had an expiry. Settings and
 * service are reached through virtual properties, so a subclass can supply others.
 */
namespace Scribe.Avalonia.Desktop.Services
{
    public class OptimizeService : Scribe.Common.Services.Products.IOptimizeService
    {
        public enum PauseControl
        {
            None,
            Pause,
            Resume
        }

        public readonly struct TrayPauseVisibility
        {
            public TrayPauseVisibility(bool isPauseVisible, bool isResumeVisible, bool isSectionVisible)
            {
                IsPauseVisible = isPauseVisible;
                IsResumeVisible = isResumeVisible;
                IsSectionVisible = isSectionVisible;
            }

            public bool IsPauseVisible { get; }

            public bool IsResumeVisible { get; }

            public bool IsSectionVisible { get; }
        }

        internal readonly struct PausePlan
        {
            public PausePlan(System.DateTime? pausedUntil, bool turnsOff, int serverDurationMinutes, string telemetryEvent)
            {
                PausedUntil = pausedUntil;
                TurnsOff = turnsOff;
                ServerDurationMinutes = serverDurationMinutes;
                TelemetryEvent = telemetryEvent;
            }

            public System.DateTime? PausedUntil { get; }

            public bool TurnsOff { get; }

            public int ServerDurationMinutes { get; }

            public string TelemetryEvent { get; }
        }

        /// <summary>
        /// Reads global login, capture and pause-option state on every access; nothing is cached.
        /// </summary>
        public static PauseControl CurrentPauseControl => ResolvePauseControl(
            Scribe.Common.Models.Settings.Instance.User != null,
            Scribe.Common.ApplicationState.BackgroundCapture.IsVisible,
            Scribe.Common.ApplicationState.BackgroundCapture.IsPausedOrDisabled,
            Scribe.Common.ApplicationState.PauseHours.Length > 0);

        protected virtual Scribe.Common.Models.OptimizeSettings OptimizeSettings => Scribe.Common.Models.Settings.Instance.OptimizeSettings;

        protected virtual Scribe.Common.Services.IScribeWebAPIService ScribeWebAPIService => Scribe.Common.ApplicationManager.ScribeWebAPIService;

        /// <summary>
        /// Zero or negative hours mean turning the feature off, matching ResolvePause and
        /// RequiresConfirmation; for example, 3 formats the translated "Pause {0} hours" text with
        /// 3.
        /// </summary>
        public static string BuildLabel(int hours)
        {
            if (hours <= 0)
            {
                return TranslationService.Instance.GetTranslatedValue("Turn off (not recommend)");
            }

            if (hours == 1)
            {
                return TranslationService.Instance.GetTranslatedValue("Pause 1 hour");
            }

            return string.Format(TranslationService.Instance.GetTranslatedValue("Pause {0} hours"), hours);
        }

        public void Pause(int hours)
        {
            // Uses local time, so a 2-hour pause started at 10:00 sets PausedUntil to 12:00 and
            // sends 120 minutes to the server.
            var plan = ResolvePause(hours, System.DateTime.Now);

            OptimizeSettings.PausedUntil = plan.PausedUntil;
            // Only the indefinite plan switches the user setting off; a timed pause leaves
            // IsUserEnabled as it was and relies on PausedUntil.
            if (plan.TurnsOff)
            {
                OptimizeSettings.IsUserEnabled = false;
            }

            // With no web service the server is not told, but the local settings and telemetry
            // still change.
            ScribeWebAPIService?.PauseDiscoverWorkflows(plan.ServerDurationMinutes);
            Scribe.Common.Services.EventAggregator.Instance.Publish(new Scribe.Common.Events.TelemetryLogInteractionEvent(plan.TelemetryEvent));
        }

        public static bool RequiresConfirmation(int hours)
        {
            return hours <= 0;
        }

        public static PauseControl ResolvePauseControl(
            bool isLoggedIn,
            bool isOptimizeVisible,
            bool isPausedOrDisabled,
            bool hasPauseOptions)
        {
            // Order matters: when logged out or hidden the result is always None, even if paused,
            // and a paused state offers Resume even when no pause options exist.
            if (!isLoggedIn || !isOptimizeVisible)
            {
                return PauseControl.None;
            }

            if (isPausedOrDisabled)
            {
                return PauseControl.Resume;
            }

            return hasPauseOptions ? PauseControl.Pause : PauseControl.None;
        }

        public static TrayPauseVisibility ResolveTrayVisibility(PauseControl control)
        {
            // The section shows whenever Pause or Resume shows, and the two are never visible
            // together.
            var isResume = control == PauseControl.Resume;
            return new TrayPauseVisibility(
                control == PauseControl.Pause,
                isResume,
                control != PauseControl.None);
        }

        public void Resume()
        {
            // A null PausedUntil covers the turn-off path, where Pause stored no expiry; that case
            // restores consent on the server instead of resuming a timed pause.
            var wasTimedPause = OptimizeSettings.PausedUntil != null;
            OptimizeSettings.PausedUntil = null;
            OptimizeSettings.PauseOption = 0;
            OptimizeSettings.IsUserEnabled = true;

            if (!wasTimedPause)
            {
                ScribeWebAPIService?.UpdateDiscoverWorkflowsConsent(true);
            }
            else
            {
                ScribeWebAPIService?.ResumeDiscoverWorkflows();
            }

            Scribe.Common.Services.EventAggregator.Instance.Publish(new Scribe.Common.Events.TelemetryLogInteractionEvent("clicked_optimize_enabled"));
        }

        internal static PausePlan ResolvePause(int hours, System.DateTime now)
        {
            if (hours <= 0)
            {
                // The indefinite plan has no expiry and passes -1 as the server duration.
                return new PausePlan(null, true, -1, "clicked_optimize_pause_indefinite");
            }

            return new PausePlan(now.AddHours(hours), false, hours * 60, TelemetryEventForHours(hours));
        }

        private static string TelemetryEventForHours(int hours)
        {
            // Only 1 and 24 hours have their own event names; for example, 3 hours logs the custom
            // event.
            return hours switch
            {
                1 => "clicked_optimize_pause_60m",
                24 => "clicked_optimize_pause_1d",
                _ => "clicked_optimize_pause_custom"
            };
        }
    }
}
