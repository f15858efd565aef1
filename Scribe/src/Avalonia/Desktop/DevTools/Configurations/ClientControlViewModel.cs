/*
 * Builds the Dev Tools list of client control settings as FlagItem rows. Each row reads the
 * currently resolved value from ClientControl and writes edits into the in-memory override config.
 * Build registers every row through a helper chosen by value type (int, long or bool). Register
 * also indexes each row under one or more resolver property names. When a
 * ClientControlResolverChangedEvent names one of those properties, the matching rows are refreshed
 * on the UI thread. The subscription made in the constructor is removed only by Dispose, so the
 * owner has to dispose this model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Common;
using static Scribe.Common.ApplicationState;
using Scribe.Common.Models.ClientConfig;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations
{
    public class ClientControlViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Marks rows whose setters write into the nested Diagnostics config. No ClientControl
        /// property has these names, so every such row passes explicit resolver property names.
        /// </summary>
        private const string DiagnosticsPrefix = "Diagnostics.";

        private readonly Action onOverride;
        /// <summary>
        /// Maps a resolver property name to the rows that show it. One row can sit under several
        /// names, so a single change event refreshes every affected row.
        /// </summary>
        private readonly Dictionary<string, List<FlagItem>> itemsByResolverProperty = new();

        internal IEnumerable<string> WatchedResolverProperties => itemsByResolverProperty.Keys;

        public ClientControlViewModel(Action onOverride)
        {
            this.onOverride = onOverride;
            // The rows are built before subscribing, so any event handled after subscription finds
            // the lookup already filled.
            Build();
            EventAggregator.Instance.Subscribe<Common.Events.ClientControlResolverChangedEvent>(
                OnClientControlResolverChanged);
        }

        /// <summary>
        /// Filled once by Build in registration order and never cleared or rebuilt in this class.
        /// </summary>
        public ObservableCollection<FlagItem> Items { get; } = new();

        public void Dispose()
        {
            // Passes the same method group as the constructor's Subscribe call, so the matching
            // handler is the one removed.
            EventAggregator.Instance.Unsubscribe<Common.Events.ClientControlResolverChangedEvent>(
                OnClientControlResolverChanged);
        }

        private void Build()
        {
            Auto(nameof(ClientControl.ActionCapturingBufferingTime),
                () => (int)ClientControl.ActionCapturingBufferingTime,
                (c, v) => c.ActionCapturingBufferingTime = v,
                "How long (in ms) the service waits after the last event before treating the sequence as a complete action.");

            Auto(nameof(ClientControl.ActionRetainmentPeriod),
                () => (int)ClientControl.ActionRetainmentPeriod,
                (c, v) => c.ActionRetainmentPeriod = v,
                "How long (in ms) a captured action is retained before being discarded if not uploaded.");

            Auto(nameof(ClientControl.AddressBarSearchDepth),
                () => ClientControl.AddressBarSearchDepth,
                (c, v) => c.AddressBarSearchDepth = v,
                "How many levels down a browser window (Windows) the capped address bar search goes.");

            Auto(nameof(ClientControl.CoveredWindowCaptureTimeout),
                () => ClientControl.CoveredWindowCaptureTimeout,
                (c, v) => c.CoveredWindowCaptureTimeout = v,
                "Windows. Milliseconds to wait for a covered window to draw itself before the windows covering it are blacked out.");

            // Reads as 0 whenever diagnostics logging is disabled, whatever the stored cadence is,
            // which matches the description's "0 turns diagnostics off". The row refreshes when
            // either DiagnosticsCadence or DiagnosticsStreams changes.
            Auto(DiagnosticsPrefix + "CadenceSeconds",
                () => ClientControl.IsDiagnosticsLoggingEnabled ? (int)ClientControl.DiagnosticsCadence.TotalSeconds : 0,
                (c, v) => c.Diagnostics.CadenceSeconds = v,
                "How often (in seconds) diagnostics samples every stream. 0 turns diagnostics off.",
                new[] { nameof(ClientControl.DiagnosticsCadence), "DiagnosticsStreams" });

            Auto(DiagnosticsPrefix + "MaxSessionBytes",
                () => (int)ClientControl.DiagnosticsMaxSessionBytes,
                (c, v) => c.Diagnostics.MaxSessionBytes = v,
                "Maximum bytes one diagnostics session may write before its streams stop.",
                new[] { nameof(ClientControl.DiagnosticsMaxSessionBytes) });

            // Uses the long helper because both the getter and the setter work in long epoch
            // seconds, which are passed through unconverted.
            AutoLong(DiagnosticsPrefix + "ReportRequestedAt",
                () => ClientControl.DiagnosticsReportRequestedAt,
                (c, v) => c.Diagnostics.ReportRequestedAt = v,
                "Epoch seconds. Each newer value within a day of now mails the session log and digest to support, " +
                "once. Use Request Report in Support Report rather than typing one.",
                new[] { nameof(ClientControl.DiagnosticsReportRequestedAt) });

            // Height and width are separate rows, and each refreshes only under its own property
            // name.
            Auto(nameof(ClientControl.DownscaledHeight),
                () => ClientControl.DownscaledHeight,
                (c, v) => c.DownscaledHeight = v,
                "Target height (in px) screenshots are scaled down to before upload.");

            Auto(nameof(ClientControl.DownscaledWidth),
                () => ClientControl.DownscaledWidth,
                (c, v) => c.DownscaledWidth = v,
                "Target width (in px) screenshots are scaled down to before upload.");

            Overridable(nameof(ClientControl.IsAssetInformationEnabled),
                () => ClientControl.IsAssetInformationEnabled,
                (c, v) => c.IsAssetInformationEnabled = v,
                "Windows. false sends no asset_information (the open Office document). LD reads the standalone "
                    + "'desktop_asset_information' flag, not the control plane JSON.");

            Overridable(nameof(ClientControl.IsBackgroundCaptureEnabled),
                () => ClientControl.IsBackgroundCaptureEnabled,
                (c, v) => c.IsBackgroundCaptureEnabled = v,
                "Kill switch. false stops capture entirely regardless of user state.");

            Overridable(nameof(ClientControl.IsCappedAddressBarSearchEnabled),
                () => ClientControl.IsCappedAddressBarSearchEnabled,
                (c, v) => c.IsCappedAddressBarSearchEnabled = v,
                "Windows. false uses the old address bar search, with no depth limit.");

            Overridable(nameof(ClientControl.IsCoveredWindowCaptureEnabled),
                () => ClientControl.IsCoveredWindowCaptureEnabled,
                (c, v) => c.IsCoveredWindowCaptureEnabled = v,
                "Windows. false copies the screen as-is, including other apps' windows on top of the captured one.");

            Overridable(nameof(ClientControl.IsMouseMoveActionEnabled),
                () => ClientControl.IsMouseMoveActionEnabled,
                (c, v) => c.IsMouseMoveActionEnabled = v,
                "Whether mouse move events are recorded.");

            Overridable(nameof(ClientControl.IsAgenticCaptureHeartbeatEnabled),
                () => ClientControl.IsAgenticCaptureHeartbeatEnabled,
                (c, v) => c.IsAgenticCaptureHeartbeatEnabled = v,
                "Whether the heartbeat is sent periodically. false stops heartbeats entirely.");

            Overridable(nameof(ClientControl.IsScrollActionEnabled),
                () => ClientControl.IsScrollActionEnabled,
                (c, v) => c.IsScrollActionEnabled = v,
                "Whether scroll events are recorded.");

            Overridable(nameof(ClientControl.IsUserPreferenceFrequencyCheckEnabled),
                () => ClientControl.IsUserPreferenceFrequencyCheckEnabled,
                (c, v) => c.IsUserPreferenceFrequencyCheckEnabled = v,
                "Whether user preferences are periodically fetched from the server. false skips the call entirely.");

            Auto(nameof(ClientControl.MouseMoveActionThrottle),
                () => ClientControl.MouseMoveActionThrottle,
                (c, v) => c.MouseMoveActionThrottle = v,
                "Minimum interval (in ms) between recorded mouse move events.");

            // Values read from TimeSpan properties are shown in whole units by a truncating cast,
            // while the setter gets the int exactly as typed. For example, a heartbeat frequency
            // of 2.5 minutes shows as 2.
            Auto(nameof(ClientControl.AgenticCaptureHeartbeatFrequency),
                () => (int)ClientControl.AgenticCaptureHeartbeatFrequency.TotalMinutes,
                (c, v) => c.AgenticCaptureHeartbeatFrequency = v,
                "How often (in minutes) the service sends a heartbeat.");

            Auto(nameof(ClientControl.AgenticCaptureUploadBackoffInitialDelay),
                () => (int)ClientControl.AgenticCaptureUploadBackoffInitialDelay.TotalSeconds,
                (c, v) => c.AgenticCaptureUploadBackoffInitialDelay = v,
                "Initial backoff delay (in seconds) before the first retry attempt on upload failure.");

            Auto(nameof(ClientControl.AgenticCaptureUploadBackoffMaxDelay),
                () => (int)ClientControl.AgenticCaptureUploadBackoffMaxDelay.TotalSeconds,
                (c, v) => c.AgenticCaptureUploadBackoffMaxDelay = v,
                "Maximum backoff delay (in seconds) between retry attempts on upload failure.");

            // Shows 0 when bundling is disabled and refreshes when either the bundle size or the
            // bundling flag changes. For example, bundling off with a maximum of 50 displays 0.
            // The setter writes only the maximum.
            Auto(nameof(ClientControl.AgenticCaptureUploadMaxActionsPerBundle),
                () => ClientControl.IsAgenticCaptureUploadBundlingEnabled
                    ? ClientControl.AgenticCaptureUploadMaxActionsPerBundle : 0,
                (c, v) => c.AgenticCaptureUploadMaxActionsPerBundle = v,
                "Maximum number of actions in one upload bundle. 0 turns bundling off.",
                new[] { nameof(ClientControl.AgenticCaptureUploadMaxActionsPerBundle),
                    nameof(ClientControl.IsAgenticCaptureUploadBundlingEnabled) });

            Auto(nameof(ClientControl.AgenticCaptureUploadMaxActionsPerPayload),
                () => ClientControl.AgenticCaptureUploadMaxActionsPerPayload,
                (c, v) => c.AgenticCaptureUploadMaxActionsPerPayload = v,
                "Maximum number of actions sent per upload request.");

            Auto(nameof(ClientControl.AgenticCaptureUploadMaxQueueAge),
                () => (int)ClientControl.AgenticCaptureUploadMaxQueueAge.TotalMinutes,
                (c, v) => c.AgenticCaptureUploadMaxQueueAge = v,
                "Maximum age (in minutes) of a queued action before it is discarded.");

            Auto(nameof(ClientControl.AgenticCaptureUploadMaxDiskQueueSize),
                () => ClientControl.AgenticCaptureUploadMaxDiskQueueSize,
                (c, v) => c.AgenticCaptureUploadMaxDiskQueueSize = v,
                "Maximum actions stored on disk when upload is delayed.");

            Auto(nameof(ClientControl.AgenticCaptureUploadMaxQueueSize),
                () => ClientControl.AgenticCaptureUploadMaxQueueSize,
                (c, v) => c.AgenticCaptureUploadMaxQueueSize = v,
                "Maximum in-memory queue size. Oldest actions are dropped when full.");

            Auto(nameof(ClientControl.AgenticCaptureUploadUserPreferencesFrequency),
                () => (int)ClientControl.AgenticCaptureUploadUserPreferencesFrequency.TotalMinutes,
                (c, v) => c.AgenticCaptureUploadUserPreferencesFrequency = v,
                "How often (in minutes) user preferences are synced to the server.");

            // Cast to int for display, so any fractional quality value loses its fraction in the
            // row.
            Auto(nameof(ClientControl.ScreenshotQuality),
                () => (int)ClientControl.ScreenshotQuality,
                (c, v) => c.ScreenshotQuality = v,
                "JPEG quality for screenshot compression before upload.");

            Auto(nameof(ClientControl.ScrollActionThrottle),
                () => ClientControl.ScrollActionThrottle,
                (c, v) => c.ScrollActionThrottle = v,
                "Minimum interval (in ms) between recorded scroll events.");

            // Shown and entered in whole minutes. Any seconds in the resolved interval are dropped
            // from the display.
            Auto(nameof(ClientControl.TokenRefreshInterval),
                () => (int)ClientControl.TokenRefreshInterval.TotalMinutes,
                (c, v) => c.TokenRefreshInterval = v,
                "How often (in minutes) the refresh token is renewed. A new value is picked up within a "
                    + "minute, then renews once that long has passed since the last refresh.");
        }

        /// <summary>
        /// A whole-number value that can be overridden.
        /// </summary>
        private void Auto(string propertyName,
            Func<int> getter,
            Action<ClientControlConfig, int> setter,
            string description,
            string[] resolverProperties = null) =>
            Register(FlagItem.Int(propertyName, getter,
                v =>
                {
                    // Without an override config there is nowhere to store the edit, so it is
                    // dropped and onOverride is not called.
                    if (ApplicationManager.DevToolsOverrides == null)
                        return;

                    // Mutates the shared override object in place, and onOverride runs only
                    // afterwards so the owner sees the new value.
                    setter(ApplicationManager.DevToolsOverrides.ClientControl, v);
                    onOverride();
                },
                description), resolverProperties ?? new[] { propertyName });

        /// <summary>
        /// A long value that can be overridden.
        /// </summary>
        private void AutoLong(string propertyName,
            Func<long> getter,
            Action<ClientControlConfig, long> setter,
            string description,
            string[] resolverProperties = null) =>
            Register(FlagItem.Long(propertyName, getter,
                v =>
                {
                    if (ApplicationManager.DevToolsOverrides == null)
                        return;

                    setter(ApplicationManager.DevToolsOverrides.ClientControl, v);
                    onOverride();
                },
                description), resolverProperties ?? new[] { propertyName });

        /// <summary>
        /// Receives the caller's resolver names, or just the row's own property name when none were
        /// given. A row without an explicit list therefore refreshes only for events naming that
        /// property.
        /// </summary>
        private void Register(FlagItem item, params string[] resolverProperties)
        {
            Items.Add(item);
            foreach (string name in resolverProperties)
            {
                // A list for a name is created the first time that name is registered.
                if (!itemsByResolverProperty.TryGetValue(name, out var items))
                    itemsByResolverProperty[name] = items = new List<FlagItem>();

                items.Add(item);
            }
        }

        /// <summary>
        /// A value the app can be told yes or no about.
        /// </summary>
        private void Overridable(string propertyName,
            Func<bool> getter,
            Action<ClientControlOverrideConfig, bool> setter,
            string description,
            string[] resolverProperties = null) =>
            Register(FlagItem.Bool(propertyName, getter,
                v =>
                {
                    // The boolean setter takes a ClientControlOverrideConfig, yet it receives the
                    // same DevToolsOverrides.ClientControl object that the numeric setters
                    // receive.
                    if (ApplicationManager.DevToolsOverrides == null)
                        return;

                    setter(ApplicationManager.DevToolsOverrides.ClientControl, v);
                    onOverride();
                },
                description), resolverProperties ?? new[] { propertyName });

        private void OnClientControlResolverChanged(Common.Events.ClientControlResolverChangedEvent e)
        {
            // Refresh has to happen on the UI thread.
            if (!itemsByResolverProperty.TryGetValue(e.PropertyName, out var items))
                return;

            // The lookup runs on the publishing thread and only reads the dictionary, which is no
            // longer changed after Build. The row refreshes themselves are queued to the UI thread
            // instead of running inline.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (FlagItem item in items)
                    item.Refresh();
            });
        }
    }
}
