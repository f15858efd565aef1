using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Providers;
using Scribe.Common.Services;
using Scribe.Common.Services.Products;

namespace Scribe.Common;

/// <summary>
/// Holds the app's services. The platform start sets the platform services, then calls Run,
/// which creates the shared ones and starts the user interface.
/// </summary>
public static class ApplicationManager
{
    internal const string InstanceLockFilename = "Scribe-Instance.lock";

    private static TaskCompletionSource uiStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static IAgenticCaptureService? AgenticCaptureService { get; set; }
    public static IAgenticCaptureUploadService? AgenticCaptureUploadService { get; set; }
    public static IApplicationUpdateService? ApplicationUpdateService { get; set; }

    /// <summary>
    /// The command-line arguments of this run.
    /// </summary>
    public static string[] Arguments { get; private set; } = [];

    public static IAudioCaptureService? AudioCaptureService { get; set; }
    public static IBackgroundScribeCaptureService? BackgroundScribeCaptureService { get; set; }
    public static IControlCaptureService? ControlCaptureService { get; set; }
    public static IDevToolsOverrides? DevToolsOverrides { get; set; }
    public static IDevToolsService? DevToolsService { get; set; }
    public static IDialogService? DialogService { get; set; }
    public static IEnterpriseSettingsService? EnterpriseSettingsService { get; set; }
    public static IExternalCommandService? ExternalCommandService { get; set; }
    public static IFlagManagerService? FlagManagerService { get; set; }

    /// <summary>
    /// The platform's global mouse and keyboard hook, which the capture services share.
    /// </summary>
    public static IInputHookService? InputHookService { get; set; }

    public static IKeepAliveService? KeepAliveService { get; set; }

    /// <summary>
    /// The flag manager when it is the LaunchDarkly one.
    /// </summary>
    public static LaunchDarklyFlagManagerService? LaunchDarklyFlagManagerService => FlagManagerService as LaunchDarklyFlagManagerService;

    public static IManualScribeCaptureService? ManualScribeCaptureService { get; set; }
    public static IPlatformSystemService? PlatformSystemService { get; set; }
    public static IProcessCommunicationService? ProcessCommunicationService { get; set; }
    public static IScreenCaptureService? ScreenCaptureService { get; set; }
    public static IScribeAgenticCaptureWebAPIService? ScribeAgenticCaptureWebAPIService { get; set; }
    public static IScribeAuthenticationService? ScribeAuthenticationService { get; set; }
    public static IScribeWebAPIService? ScribeWebAPIService { get; set; }
    public static ISessionLoggingService? SessionLoggingService { get; set; }
    public static IStartupService? StartupService { get; set; }
    public static ITelemetryService? TelemetryService { get; set; }
    public static ITranscriptionService? TranscriptionService { get; set; }

    /// <summary>
    /// Completes once the user interface runs its dispatcher loop.
    /// </summary>
    public static Task UIStarted => uiStarted.Task;

    /// <summary>
    /// Runs the app: a second copy hands its arguments ("activate" when it has none) to the
    /// running one and returns; the first creates the shared services, runs the Avalonia app
    /// until it shuts down, then disposes them.
    /// </summary>
    public static void Run(Func<AppBuilder> buildApplication, string[] args)
    {
        Arguments = args ?? [];

        if (StartupService?.ShouldRefuseLaunch(Arguments) == true)
        {
            return;
        }

        ProcessCommunicationService ??= new ProcessCommunicationService();

        if (!AcquireInstanceLock().Evaluate(out var instanceLock, out var detail))
        {
            LoggingService.Instance.Information($"{detail} Handing over to it.");

            // A keep-alive launch only makes sure the app runs; it must not bring it forward.
            if (KeepAliveService?.IsKeepAliveLaunch(Arguments) != true)
            {
                ProcessCommunicationService.Send(Arguments.Length == 0 ? IProcessCommunicationService.ActivateMessage : string.Join(" ", Arguments));
            }

            return;
        }

        try
        {
            CreateServices();
            buildApplication()
                .AfterSetup(_ => Dispatcher.UIThread.Post(() => uiStarted.TrySetResult()))
                .StartWithClassicDesktopLifetime(Arguments);
        }
        finally
        {
            DisposeServices();
            instanceLock?.Dispose();
        }
    }

    /// <summary>
    /// Claims the lock file in the local application data folder, which one running copy holds.
    /// </summary>
    internal static InstanceLockAttempt<FileStream> AcquireInstanceLock()
    {
        const string description = "single-instance lock file";

        try
        {
            Directory.CreateDirectory(SystemService.Instance.LocalApplicationDataPath);
            var path = Path.Combine(SystemService.Instance.LocalApplicationDataPath, InstanceLockFilename);

            return InstanceLockAttempt<FileStream>.Acquired(description, new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (UnauthorizedAccessException exception)
        {
            return InstanceLockAttempt<FileStream>.Inaccessible(description, exception);
        }
        catch (IOException exception) when (exception is not DirectoryNotFoundException and not PathTooLongException)
        {
            return InstanceLockAttempt<FileStream>.Held(description);
        }
        catch (Exception exception)
        {
            return InstanceLockAttempt<FileStream>.Failed(description, exception);
        }
    }

    /// <summary>
    /// Creates the shared services that the platform start has not set.
    /// </summary>
    internal static void CreateServices()
    {
        SessionLoggingService ??= new SessionLoggingService();
        LoggingService.Instance.SessionLoggingService = SessionLoggingService;
        LoggingService.Instance.MinimumLevel = Settings.Instance.LogLevel;
        EventAggregator.Instance.Subscribe<SettingChangedEvent>(OnSettingChanged);
        TelemetryService ??= new TelemetryService();
        SessionLoggingService.Add($"Session started {DateTime.Now:O}: {SystemService.Instance.ApplicationCodeName} {SystemService.Instance.ApplicationVersion} on {SystemService.Instance.System}; arguments: {TelemetryService.FormatCommandLineArguments(Arguments)}");

        if (EnterpriseSettingsService == null)
        {
            EnterpriseSettingsService = new EnterpriseSettingsService();
            EnterpriseSettingsService.Load();
            EnterpriseSettingsService.Start();
        }

        EventAggregator.Instance.Publish(new TelemetryLogEvent("managed_settings_loaded", ManagedSettingsTelemetry.BuildSnapshot(EnterpriseSettingsService, "startup")));
        DevToolsOverrides ??= (DevToolsOverrideStore.IsAutoLoadEnabled() ? DevToolsOverrideStore.TryLoad()?.Overrides : null) ?? new DevToolsOverrides();
        FlagManagerService ??= new LaunchDarklyFlagManagerService();
        ScribeWebAPIService ??= new ScribeWebAPIService();
        ScribeAgenticCaptureWebAPIService ??= new ScribeAgenticCaptureWebAPIService();
        ScribeAuthenticationService ??= new ScribeAuthenticationService();
        ExternalCommandService ??= new ExternalCommandService();
        AgenticCaptureUploadService ??= new AgenticCaptureUploadService();
        ManualScribeCaptureService ??= new ManualScribeCaptureService();
        BackgroundScribeCaptureService ??= new BackgroundScribeCaptureService(InputHookService);
        TranscriptionService ??= new TranscriptionService(() => new WebSocketClient(Configuration.TranscriptionUrl));
        ApplicationState.Initialize();
        DiagnosticsLoggingService.Instance.FollowClientControl();
        FlagManagerService.Refresh();
        SessionLogReportService.Instance.InitializeAsync();
    }

    private static void DisposeServices()
    {
        EventAggregator.Instance.Unsubscribe<SettingChangedEvent>(OnSettingChanged);
        DiagnosticsLoggingService.Instance.Stop();

        foreach (var service in new object?[] { TranscriptionService, ExternalCommandService, ScribeAuthenticationService, ScribeAgenticCaptureWebAPIService, ScribeWebAPIService, EnterpriseSettingsService, TelemetryService, ProcessCommunicationService, AgenticCaptureUploadService, ManualScribeCaptureService, BackgroundScribeCaptureService, InputHookService })
        {
            try
            {
                (service as IDisposable)?.Dispose();
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Warning($"Could not dispose {service!.GetType().Name}.", exception);
            }
        }
    }

    private static void OnSettingChanged(SettingChangedEvent e)
    {
        if (e.Name == nameof(Settings.LogLevel))
        {
            LoggingService.Instance.MinimumLevel = Settings.Instance.LogLevel;
        }
        else if (e.Name == nameof(Settings.SingleTenantUrls))
        {
            // Other servers are checked now rather than at the next five-minute check.
            ScribeWebAPIService?.CheckAvailability();
        }
    }
}
