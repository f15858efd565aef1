using System.Reflection;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.ClientConfig;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;

namespace Scribe.Common;

/// <summary>
/// The resolved values ApplicationState publishes ApplicationStateChangedEvent for, by name.
/// </summary>
public interface IApplicationState
{
    /// <summary>
    /// The background-capture kill switch from client control.
    /// </summary>
    bool IsEnabled { get; }
    bool IsDeploymentCentralized { get; }
    bool IsDesktopWhitescreenFixEnabled { get; }
    bool IsDxgiScreenCaptureEnabled { get; }
    bool IsIgnoreWindowsFallbackEnabled { get; }
    bool IsInputHookDedicatedThreadEnabled { get; }
    bool IsKeepAliveEnabled { get; }
    bool IsMultiLingualVoiceTranscriptionEnabled { get; }
    bool IsPaused { get; }
    bool IsShownInTaskbar { get; }
    bool IsUserEnabled { get; }
    bool IsUserInformed { get; }
    bool IsVisible { get; }
    VisibilityMode VisibilityMode { get; }
}

/// <summary>
/// The values in force, resolved from the Dev Tools overrides first, then the enterprise settings
/// or the server (flags, client control, the user's preferences), then the defaults. Refresh
/// publishes ApplicationStateChangedEvent and ClientControlResolverChangedEvent for what changed.
/// </summary>
public static class ApplicationState
{
    public static readonly double[] DefaultPauseHours = [1, 24, 0];

    private static readonly object SyncObject = new();
    private static Dictionary<string, object?> lastValues = [];

    public static bool IsDeploymentCentralized => ResolveDeploymentCentralized(Overrides?.IsDeploymentCentralized, Enterprise.IsEnabled, Enterprise.IsDeploymentCentralized);

    public static bool IsDesktopWhitescreenFixEnabled => Overrides?.IsDesktopWhitescreenFixEnabled ?? Flags?.IsDesktopWhitescreenFixEnabled ?? false;

    public static bool IsDxgiScreenCaptureEnabled => Overrides?.IsDxgiScreenCaptureEnabled ?? Flags?.IsDxgiScreenCaptureEnabled ?? false;

    public static bool IsIgnoreWindowsFallbackEnabled => Overrides?.IsIgnoreWindowsFallbackEnabled ?? Flags?.IsIgnoreWindowsFallbackEnabled ?? false;

    public static bool IsInputHookDedicatedThreadEnabled => Overrides?.IsInputHookDedicatedThreadEnabled ?? Flags?.IsInputHookDedicatedThreadEnabled ?? false;

    public static bool IsKeepAliveEnabled => ResolveKeepAliveEnabled(Overrides?.IsKeepAliveEnabled, Enterprise.IsEnabled, Enterprise.IsKeepAliveEnabled);

    public static bool IsMultiLingualVoiceTranscriptionEnabled => Overrides?.IsMultiLingualVoiceTranscriptionEnabled ?? Flags?.IsMultiLingualVoiceTranscriptionEnabled ?? false;

    /// <summary>
    /// False for a launch at login or by keep-alive, which start in the background.
    /// </summary>
    public static bool IsShownInTaskbar =>
        !ApplicationManager.Arguments.Contains(IStartupService.LoginLaunchArgument) &&
        !ApplicationManager.Arguments.Contains(IKeepAliveService.LaunchArgument);

    /// <summary>
    /// The pause durations offered, in hours; 0 offers turning capture off.
    /// </summary>
    public static double[] PauseHours => ResolvePauseHours(Enterprise.IsEnabled ? Enterprise.PauseHours : null);

    public static VisibilityMode VisibilityMode => ResolveVisibilityMode(Overrides?.VisibilityMode, Enterprise.IsEnabled, Enterprise.VisibilityMode);

    private static EnterpriseSettings Enterprise => ApplicationManager.EnterpriseSettingsService?.Settings ?? new EnterpriseSettings();

    private static IFlagManagerService? Flags => ApplicationManager.FlagManagerService;

    private static IDevToolsOverrides? Overrides => ApplicationManager.DevToolsOverrides;

    /// <summary>
    /// The current value of an IApplicationState property, by name.
    /// </summary>
    internal static object? GetValue(string property) => typeof(IApplicationState).GetProperty(property)?.GetValue(Snapshot.Instance);

    /// <summary>
    /// Starts following the sources, so changes to them are published.
    /// </summary>
    public static void Initialize()
    {
        EventAggregator.Instance.Subscribe<AgenticCaptureSettingChangedEvent>(_ => Refresh());
        EventAggregator.Instance.Subscribe<EnterpriseSettingsChangedEvent>(_ => Refresh());
        EventAggregator.Instance.Subscribe<FlagChangedEvent>(_ => Refresh());
        EventAggregator.Instance.Subscribe<SettingChangedEvent>(e =>
        {
            if (e.Name is nameof(Settings.Token) or nameof(Settings.User))
            {
                Refresh();
            }
        });
        Refresh();
    }

    /// <summary>
    /// Resolves every value again and publishes an event for each that differs from the last
    /// resolution.
    /// </summary>
    public static void Refresh()
    {
        var values = new Dictionary<string, object?>();

        foreach (var property in typeof(IApplicationState).GetProperties())
        {
            values["state:" + property.Name] = property.GetValue(Snapshot.Instance);
        }

        foreach (var property in typeof(ClientControl).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            values["control:" + property.Name] = property.GetValue(null);
        }

        List<string> changed;

        lock (SyncObject)
        {
            var previous = lastValues;
            lastValues = values;
            changed = previous.Count == 0 ? [] : values.Where(i => !Equals(i.Value, previous.GetValueOrDefault(i.Key))).Select(i => i.Key).ToList();
        }

        foreach (var key in changed)
        {
            var name = key[(key.IndexOf(':') + 1)..];

            if (key.StartsWith("state:", StringComparison.Ordinal))
            {
                EventAggregator.Instance.Publish(new ApplicationStateChangedEvent(name));
            }
            else
            {
                EventAggregator.Instance.Publish(new ClientControlResolverChangedEvent(name));
            }
        }
    }

    public static bool ResolveDeploymentCentralized(bool? overrideValue, bool isEnabled, bool? value) =>
        overrideValue ?? (isEnabled ? value : null) ?? false;

    public static bool ResolveKeepAliveEnabled(bool? overrideValue, bool isEnabled, bool? value) =>
        overrideValue ?? (isEnabled ? value : null) ?? false;

    /// <summary>
    /// The managed list when there is one, else the default of one hour, one day and off.
    /// </summary>
    public static double[] ResolvePauseHours(double[]? pauseHours) => pauseHours ?? DefaultPauseHours;

    public static VisibilityMode ResolveVisibilityMode(VisibilityMode? overrideValue, bool isEnabled, VisibilityMode? value) =>
        overrideValue ?? (isEnabled ? value : null) ?? VisibilityMode.Normal;

    /// <summary>
    /// Workflow mapping (background capture) for the signed-in user.
    /// </summary>
    public static class BackgroundCapture
    {
        /// <summary>
        /// The entitlement and the server's feature switch allow it.
        /// </summary>
        public static bool IsAvailable =>
            !(Overrides?.IsAgenticCaptureNotAvailable ??
              !((ApplicationManager.ScribeAuthenticationService?.HasBackgroundCaptureEntitlement ?? false) && UserPreferences?.IsFeatureActive == true));

        /// <summary>
        /// The organization's consent was given.
        /// </summary>
        public static bool IsOptedIn => !(Overrides?.IsAgenticCaptureNotOptedIn ?? UserPreferences?.IsConsentAcquired != true);

        /// <summary>
        /// Paused for a while, by the user or on the server.
        /// </summary>
        public static bool IsPaused => Settings.Instance.AgenticCaptureSettings.PausedUntil > DateTime.Now || UserPreferences?.IsPaused == true;

        public static bool IsPausedOrDisabled => IsPaused || !IsUserEnabled;

        public static bool IsUserEnabled => Overrides?.IsAgenticCaptureUserEnabled ?? Settings.Instance.AgenticCaptureSettings.IsUserEnabled;

        public static bool IsUserInformed => Overrides?.IsAgenticCaptureUserInformed ?? Settings.Instance.AgenticCaptureSettings.IsUserInformed;

        /// <summary>
        /// Workflow mapping shows in the app: it is switched on, available and opted in.
        /// </summary>
        public static bool IsVisible => Overrides?.IsAgenticCaptureVisible ?? (ClientControl.IsBackgroundCaptureEnabled && IsAvailable && IsOptedIn);

        /// <summary>
        /// The user's Discover Workflows preferences as last fetched from the server.
        /// </summary>
        public static DiscoverWorkflowsUserPreferences? UserPreferences { get; set; }
    }

    /// <summary>
    /// Client-control values: the Dev Tools override, else the control plane, else the default.
    /// </summary>
    public static class ClientControl
    {
        public static long ActionCapturingBufferingTime => Int(c => c.ActionCapturingBufferingTime, 1000);
        public static long ActionRetainmentPeriod => Int(c => c.ActionRetainmentPeriod, 24 * 60 * 60 * 1000);
        public static int AddressBarSearchDepth => Int(c => c.AddressBarSearchDepth, 8);
        public static TimeSpan AgenticCaptureHeartbeatFrequency => TimeSpan.FromMinutes(Int(c => c.AgenticCaptureHeartbeatFrequency, 15));
        public static TimeSpan AgenticCaptureUploadBackoffInitialDelay => TimeSpan.FromSeconds(Int(c => c.AgenticCaptureUploadBackoffInitialDelay, 5));
        public static TimeSpan AgenticCaptureUploadBackoffMaxDelay => TimeSpan.FromSeconds(Int(c => c.AgenticCaptureUploadBackoffMaxDelay, 300));
        public static int AgenticCaptureUploadMaxActionsPerBundle => Int(c => c.AgenticCaptureUploadMaxActionsPerBundle, 100);
        public static int AgenticCaptureUploadMaxActionsPerPayload => Int(c => c.AgenticCaptureUploadMaxActionsPerPayload, 25);
        public static int AgenticCaptureUploadMaxDiskQueueSize => Int(c => c.AgenticCaptureUploadMaxDiskQueueSize, 5000);
        public static TimeSpan AgenticCaptureUploadMaxQueueAge => TimeSpan.FromMinutes(Int(c => c.AgenticCaptureUploadMaxQueueAge, 60));
        public static int AgenticCaptureUploadMaxQueueSize => Int(c => c.AgenticCaptureUploadMaxQueueSize, 500);
        public static TimeSpan AgenticCaptureUploadUserPreferencesFrequency => TimeSpan.FromMinutes(Int(c => c.AgenticCaptureUploadUserPreferencesFrequency, 30));
        public static int CoveredWindowCaptureTimeout => Int(c => c.CoveredWindowCaptureTimeout, 200);
        public static TimeSpan DiagnosticsCadence => TimeSpan.FromSeconds(Int(c => c.Diagnostics?.CadenceSeconds, 0));
        public static long DiagnosticsMaxSessionBytes => Value(c => c.Diagnostics?.MaxSessionBytes, 50L * 1024 * 1024);
        public static long DiagnosticsReportRequestedAt => Value(c => c.Diagnostics?.ReportRequestedAt, 0L);
        public static DiagnosticsLoggingOptions DiagnosticsStreams => Value(c => c.Diagnostics?.Streams, DiagnosticsLoggingOptions.All);
        public static int DownscaledHeight => Int(c => c.DownscaledHeight, 1080);
        public static int DownscaledWidth => Int(c => c.DownscaledWidth, 1920);
        public static bool IsAgenticCaptureHeartbeatEnabled => Value(c => c.IsAgenticCaptureHeartbeatEnabled, true);
        public static bool IsAgenticCaptureUploadBundlingEnabled => AgenticCaptureUploadMaxActionsPerBundle > 0;
        public static bool IsAssetInformationEnabled => Value(c => c.IsAssetInformationEnabled, true);
        public static bool IsBackgroundCaptureEnabled => Value(c => c.IsBackgroundCaptureEnabled, true);
        public static bool IsCappedAddressBarSearchEnabled => Value(c => c.IsCappedAddressBarSearchEnabled, true);
        public static bool IsCoveredWindowCaptureEnabled => Value(c => c.IsCoveredWindowCaptureEnabled, true);
        public static bool IsDiagnosticsLoggingEnabled => DiagnosticsCadence > TimeSpan.Zero && DiagnosticsStreams != DiagnosticsLoggingOptions.None;
        public static bool IsMouseMoveActionEnabled => Value(c => c.IsMouseMoveActionEnabled, false);
        public static bool IsScrollActionEnabled => Value(c => c.IsScrollActionEnabled, true);
        public static bool IsUserPreferenceFrequencyCheckEnabled => Value(c => c.IsUserPreferenceFrequencyCheckEnabled, true);
        public static int MouseMoveActionThrottle => Int(c => c.MouseMoveActionThrottle, 500);
        public static int ScreenshotQuality => Int(c => c.ScreenshotQuality, 75);
        public static int ScrollActionThrottle => Int(c => c.ScrollActionThrottle, 500);
        public static TimeSpan TokenRefreshInterval => TimeSpan.FromMinutes(Int(c => c.TokenRefreshInterval, 15));

        private static int Int(Func<ClientControlOverrideConfig, int?> read, int defaultValue) => Value(read, defaultValue);

        private static T Value<T>(Func<ClientControlOverrideConfig, T?> read, T defaultValue) where T : struct
        {
            var overrides = Overrides?.ClientControl;
            var server = Flags?.ClientControl;

            return (overrides == null ? null : read(overrides)) ?? (server == null ? null : read(server)) ?? defaultValue;
        }
    }

    /// <summary>
    /// The resolved values as an IApplicationState, for comparing them by name.
    /// </summary>
    private sealed class Snapshot : IApplicationState
    {
        public static readonly Snapshot Instance = new();

        public bool IsEnabled => ClientControl.IsBackgroundCaptureEnabled;
        public bool IsDeploymentCentralized => ApplicationState.IsDeploymentCentralized;
        public bool IsDesktopWhitescreenFixEnabled => ApplicationState.IsDesktopWhitescreenFixEnabled;
        public bool IsDxgiScreenCaptureEnabled => ApplicationState.IsDxgiScreenCaptureEnabled;
        public bool IsIgnoreWindowsFallbackEnabled => ApplicationState.IsIgnoreWindowsFallbackEnabled;
        public bool IsInputHookDedicatedThreadEnabled => ApplicationState.IsInputHookDedicatedThreadEnabled;
        public bool IsKeepAliveEnabled => ApplicationState.IsKeepAliveEnabled;
        public bool IsMultiLingualVoiceTranscriptionEnabled => ApplicationState.IsMultiLingualVoiceTranscriptionEnabled;
        public bool IsPaused => BackgroundCapture.IsPaused;
        public bool IsShownInTaskbar => ApplicationState.IsShownInTaskbar;
        public bool IsUserEnabled => BackgroundCapture.IsUserEnabled;
        public bool IsUserInformed => BackgroundCapture.IsUserInformed;
        public bool IsVisible => BackgroundCapture.IsVisible;
        public VisibilityMode VisibilityMode => ApplicationState.VisibilityMode;
    }
}
