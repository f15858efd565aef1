/*
 * Pauses and resumes agentic capture and decides which single pause item the tray shows. An hour
 * value is converted to whole minutes, and that count drives the menu label, the confirmation rule
 * and a PausePlan. Pause and Resume first write local AgenticCaptureSettings, then call the web
 * API, and refresh preferences once that call's task finishes. Both also publish a telemetry
 * event.
 */
using System;
using System.Collections.Generic;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;
using Scribe.Common.Services.Products;

namespace Scribe.Avalonia.Desktop.Services
{
    public class AgenticCaptureService : IAgenticCaptureService
    {
        /// <summary>
        /// Names which single tray item to show; None hides the whole pause section.
        /// </summary>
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

        /// <summary>
        /// Holds the outcome of a pause request without side effects, so it can be computed against
        /// any given clock value.
        /// </summary>
        internal readonly struct PausePlan
        {
            public PausePlan(DateTime? pausedUntil, bool turnsOff, int serverDurationMinutes,
                string telemetryEvent)
            {
                PausedUntil = pausedUntil;
                ServerDurationMinutes = serverDurationMinutes;
                TelemetryEvent = telemetryEvent;
                TurnsOff = turnsOff;
            }

            public DateTime? PausedUntil { get; }
            public int ServerDurationMinutes { get; }
            public string TelemetryEvent { get; }
            public bool TurnsOff { get; }
        }

        /// <summary>
        /// Re-reads global login and capture state on every access, so the result follows the
        /// current application state.
        /// </summary>
        public static PauseControl CurrentPauseControl =>
            ResolvePauseControl(
                Settings.Instance.User != null,
                ApplicationState.BackgroundCapture.IsVisible,
                ApplicationState.BackgroundCapture.IsPausedOrDisabled,
                ApplicationState.PauseHours.Length > 0);

        /// <summary>
        /// Overridable so the settings and API service can be replaced without touching the global
        /// singletons.
        /// </summary>
        protected virtual AgenticCaptureSettings AgenticCaptureSettings =>
            Settings.Instance.AgenticCaptureSettings;

        protected virtual IScribeWebAPIService ScribeWebAPIService =>
            ApplicationManager.ScribeWebAPIService;

        /// <summary>
        /// Example: 1.5 hours is 90 minutes, giving "1 hour" plus "30 minutes", so the label is
        /// "Pause 1 hour 30 minutes". Exactly 2 hours skips the minute part, and zero or less gives
        /// the turn-off label.
        /// </summary>
        public static string BuildLabel(double hours)
        {
            int minutes = ToMinutes(hours);
            if (minutes <= 0)
                return TranslationService.Instance.GetTranslatedValue("Turn off (not recommended)");

            List<string> parts = new List<string>();
            if (minutes >= 60)
                parts.Add(FormatUnit(minutes / 60, "1 hour", "{0} hours"));
            if (minutes % 60 != 0)
                parts.Add(FormatUnit(minutes % 60, "1 minute", "{0} minutes"));

            return string.Format(
                TranslationService.Instance.GetTranslatedValue("Pause {0}"), string.Join(" ", parts));
        }

        /// <summary>
        /// Local settings change before the server call, so the UI reflects the pause at once.
        /// ContinueWith refreshes whether the call succeeds or faults. With no API service, nothing
        /// is sent and no refresh runs, but telemetry is still published.
        /// </summary>
        public void Pause(double hours)
        {
            PausePlan plan = ResolvePause(hours, DateTime.Now);
            AgenticCaptureSettings.PausedUntil = plan.PausedUntil;
            if (plan.TurnsOff)
                AgenticCaptureSettings.IsUserEnabled = false;
            ScribeWebAPIService?.PauseDiscoverWorkflows(plan.ServerDurationMinutes).ContinueWith(_ => SyncPreferences());
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent(plan.TelemetryEvent, null));
        }

        /// <summary>
        /// Only options that turn capture off indefinitely ask for confirmation.
        /// </summary>
        public static bool RequiresConfirmation(double hours) => ToMinutes(hours) <= 0;

        // Show exactly one tray pause item: Resume while paused/disabled, otherwise Pause when
        // timed options exist.
        public static PauseControl ResolvePauseControl(
            bool isLoggedIn, bool isAgenticCaptureVisible, bool isPausedOrDisabled, bool hasPauseOptions)
        {
            // A logged-out user or hidden capture feature shows neither item, even while paused.
            if (!isLoggedIn || !isAgenticCaptureVisible)
                return PauseControl.None;

            if (isPausedOrDisabled)
                return PauseControl.Resume;

            return hasPauseOptions ? PauseControl.Pause : PauseControl.None;
        }

        /// <summary>
        /// The section is visible whenever either item is.
        /// </summary>
        public static TrayPauseVisibility ResolveTrayVisibility(PauseControl control) =>
            new TrayPauseVisibility(
                control == PauseControl.Pause,
                control == PauseControl.Resume,
                control != PauseControl.None);

        public void Resume()
        {
            // Read before clearing. A timed pause uses the resume endpoint, while an indefinite
            // turn-off (PausedUntil null) re-sends consent instead.
            bool wasPaused = AgenticCaptureSettings.PausedUntil != null;
            AgenticCaptureSettings.PausedUntil = null;
            AgenticCaptureSettings.PauseOption = 0;
            AgenticCaptureSettings.IsUserEnabled = true;
            if (wasPaused)
                ScribeWebAPIService?.ResumeDiscoverWorkflows().ContinueWith(_ => SyncPreferences());
            else
                ScribeWebAPIService?.UpdateDiscoverWorkflowsConsent(true).ContinueWith(_ => SyncPreferences());
            EventAggregator.Instance.Publish(new TelemetryLogInteractionEvent("clicked_agentic_capture_enabled", null));
        }

        internal static PausePlan ResolvePause(double hours, DateTime now)
        {
            // Example: 0.25 hours gives 15 minutes, so the plan is now plus 15 minutes, a server
            // duration of 15 and the custom event. Indefinite plans send -1 as the server
            // duration.
            int minutes = ToMinutes(hours);
            if (minutes <= 0)
                // 0/-1 hours = turn Agentic Capture off indefinitely.
                return new PausePlan(null, true, -1, "clicked_agentic_capture_pause_indefinite");

            return new PausePlan(now.AddMinutes(minutes), false, minutes,
                TelemetryEventForMinutes(minutes));
        }

        private static string FormatUnit(int count, string singular, string plural)
        {
            if (count == 1)
                return TranslationService.Instance.GetTranslatedValue(singular);

            return string.Format(TranslationService.Instance.GetTranslatedValue(plural), count);
        }

        /// <summary>
        /// Reads the preferences back once the server has the change, so a pause the server keeps
        /// is not held after the user resumed.
        /// </summary>
        private static void SyncPreferences() => ApplicationManager.AgenticCaptureUploadService?.Refresh();

        private static string TelemetryEventForMinutes(int minutes)
        {
            // Only the one-hour and one-day durations have their own event names.
            switch (minutes)
            {
                case 60:
                    return "clicked_agentic_capture_pause_60m";
                case 1440:
                    return "clicked_agentic_capture_pause_1d";
                default:
                    return "clicked_agentic_capture_pause_custom";
            }
        }

        private static int ToMinutes(double hours) =>
            hours > 0 ? Math.Max(1, (int) Math.Round(hours * 60d)) : 0;
    }
}
