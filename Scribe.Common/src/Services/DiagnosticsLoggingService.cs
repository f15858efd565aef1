using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Utilities;

namespace Scribe.Common.Services;

/// <summary>
/// Samples the chosen streams into CSV files of one session folder (session-yyyyMMdd-HHmmss-fff
/// under diagnostics), and builds the text digest sent with support reports. Client control can
/// switch logging on remotely.
/// </summary>
public class DiagnosticsLoggingService
{
    private const int MaximumTransitions = 20;

    private static readonly (DiagnosticsLoggingOptions Option, string Name, string Header)[] Streams =
    [
        (DiagnosticsLoggingOptions.Resources, "resources", "cpu_percent,working_set_bytes,private_bytes,peak_working_set_bytes,gc_heap_bytes,gen0,gen1,gen2,threads,handles"),
        (DiagnosticsLoggingOptions.StateTransitions, "state", "signed_in,visibility_mode,background_capture_visible,background_capture_paused,capture_state,transcription_state"),
        (DiagnosticsLoggingOptions.ApiStats, "api", "requests,failures,average_ms"),
        (DiagnosticsLoggingOptions.Capture, "capture", "captured_actions,ignored_actions,pending_upload_actions"),
        (DiagnosticsLoggingOptions.System, "system", "memory_used_bytes,memory_total_bytes,scribe_cpu_percent,top_cpu_percent,top_memory_bytes")
    ];

    private readonly ConcurrentDictionary<string, ApiStatistics> apiStatistics = new();
    private readonly object syncObject = new();
    private readonly ConcurrentQueue<string> transitions = new();
    private readonly SystemUsageSampler systemUsageSampler = new();
    private (int Requests, int Failures, double Milliseconds) apiSinceSample;
    private long bytesWritten;
    private bool isStartedByClientControl;
    private DiagnosticsLoggingOptions options;
    private Timer? timer;

    public static DiagnosticsLoggingService Instance { get; } = new();

    private DiagnosticsLoggingService()
    {
        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(e => AddTransition($"{e.Property} is now {ApplicationState.GetValue(e.Property)}"));
        EventAggregator.Instance.Subscribe<ManualScribeCaptureStateChangedEvent>(e => AddTransition($"Capture {e.Old} to {e.New}"));
    }

    public int AppliedCadenceSeconds { get; private set; }

    public string DiagnosticsRootDirectory => Path.Combine(SystemService.Instance.LocalApplicationDataPath, "diagnostics");

    public bool IsLogging => timer != null;

    /// <summary>
    /// The folder of the running session, or of the last one.
    /// </summary>
    public string? SessionDirectory { get; private set; }

    /// <summary>
    /// The text summary of resources, system use, API calls, state and recent transitions.
    /// </summary>
    public string BuildDigest()
    {
        var resources = ResourceMonitorService.Instance.Sample();
        var system = systemUsageSampler.Sample();
        var digest = new StringBuilder();

        digest.AppendLine($"=== Diagnostics digest {DateTime.UtcNow:O} ===");
        digest.AppendLine($"App: {SystemService.Instance.ApplicationCodeName} {SystemService.Instance.ApplicationVersion}; {SystemService.Instance.System}");
        digest.AppendLine($"Resources: uptime {resources.Uptime:g}, working set {resources.WorkingSetBytes / 1048576} MB (peak {resources.PeakWorkingSetBytes / 1048576} MB), GC heap {resources.GcHeapBytes / 1048576} MB, {resources.ThreadCount} threads, {resources.HandleCount} handles");
        digest.AppendLine($"System: memory {system.MemoryUsedBytes / 1048576} of {system.MemoryTotalBytes / 1048576} MB; top memory {string.Join(", ", system.TopMemory.Select(i => $"{i.Name} {i.Value / 1048576:0} MB"))}");
        digest.AppendLine($"State: signed in {Settings.Instance.User != null}, visibility {ApplicationState.VisibilityMode}, capture {ApplicationManager.ManualScribeCaptureService?.State.ToString() ?? "none"}, transcription {ApplicationManager.TranscriptionService?.State.ToString() ?? "none"}, availability {Describe(ApplicationManager.ScribeWebAPIService?.Availability)}");
        digest.AppendLine($"Diagnostics logging: {(IsLogging ? $"every {AppliedCadenceSeconds}s to {SessionDirectory}" : "off")}");

        foreach (var item in apiStatistics.OrderBy(i => i.Key, StringComparer.Ordinal))
        {
            digest.AppendLine($"API {item.Key}: {item.Value.Requests} requests, {item.Value.Failures} failed, {item.Value.Milliseconds / Math.Max(1, item.Value.Requests):0} ms average");
        }

        foreach (var transition in transitions)
        {
            digest.AppendLine($"Transition: {transition}");
        }

        return digest.ToString();
    }

    /// <summary>
    /// Starts or stops logging as client control asks, now and whenever it changes. Logging that
    /// was started by hand is left alone.
    /// </summary>
    public void FollowClientControl()
    {
        EventAggregator.Instance.Unsubscribe<ClientControlResolverChangedEvent>(OnClientControlResolverChanged);
        EventAggregator.Instance.Subscribe<ClientControlResolverChangedEvent>(OnClientControlResolverChanged);
        ApplyClientControl();
    }

    /// <summary>
    /// Counts a web API call; status 0 is a call that got no answer.
    /// </summary>
    public void RecordApiCall(string name, int statusCode, TimeSpan elapsed)
    {
        var isFailure = statusCode is 0 or >= 400;
        var statistics = apiStatistics.GetOrAdd(name, _ => new ApiStatistics());

        lock (syncObject)
        {
            statistics.Requests++;
            statistics.Failures += isFailure ? 1 : 0;
            statistics.Milliseconds += elapsed.TotalMilliseconds;
            apiSinceSample = (apiSinceSample.Requests + 1, apiSinceSample.Failures + (isFailure ? 1 : 0), apiSinceSample.Milliseconds + elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Starts a new session that samples the chosen streams every cadence.
    /// </summary>
    public void Start(DiagnosticsLoggingOptions options, int cadenceSeconds)
    {
        lock (syncObject)
        {
            StopTimer();
            this.options = options;
            AppliedCadenceSeconds = Math.Max(1, cadenceSeconds);
            bytesWritten = 0;
            SessionDirectory = Path.Combine(DiagnosticsRootDirectory, DateTime.Now.ToString("'session-'yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(SessionDirectory);

            foreach (var stream in Streams.Where(i => options.HasFlag(i.Option)))
            {
                Append(stream.Name, "timestamp," + stream.Header);
            }

            timer = new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(AppliedCadenceSeconds));
        }

        EventAggregator.Instance.Publish(new DiagnosticsLoggingStateChangedEvent(true));
    }

    public void Stop()
    {
        bool wasLogging;

        lock (syncObject)
        {
            wasLogging = IsLogging;
            StopTimer();
            isStartedByClientControl = false;
        }

        if (wasLogging)
        {
            EventAggregator.Instance.Publish(new DiagnosticsLoggingStateChangedEvent(false));
        }
    }

    private static string Describe(Models.WebAPI.WebServiceAvailability? availability) =>
        availability is { } value ? $"internet {value.InternetAvailable}, API {value.IsAPIAvailable}, storage {value.IsS3Available}" : "unknown";

    private void AddTransition(string transition)
    {
        transitions.Enqueue($"{DateTime.UtcNow:O} {transition}");

        while (transitions.Count > MaximumTransitions)
        {
            transitions.TryDequeue(out _);
        }
    }

    private void Append(string stream, string line)
    {
        var text = line + Environment.NewLine;
        bytesWritten += Encoding.UTF8.GetByteCount(text);
        File.AppendAllText(Path.Combine(SessionDirectory!, stream + ".csv"), text);
    }

    private void ApplyClientControl()
    {
        var control = ApplicationState.ClientControl.IsDiagnosticsLoggingEnabled;

        if (control && (!IsLogging || isStartedByClientControl))
        {
            Start(ApplicationState.ClientControl.DiagnosticsStreams, (int)ApplicationState.ClientControl.DiagnosticsCadence.TotalSeconds);
            isStartedByClientControl = true;
        }
        else if (!control && isStartedByClientControl)
        {
            Stop();
        }
    }

    private void OnClientControlResolverChanged(ClientControlResolverChangedEvent e)
    {
        if (e.PropertyName is nameof(ApplicationState.ClientControl.DiagnosticsCadence) or nameof(ApplicationState.ClientControl.DiagnosticsStreams))
        {
            ApplyClientControl();
        }
    }

    private void Sample()
    {
        try
        {
            var rows = new List<(string Stream, string Row)>();
            var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

            if (options.HasFlag(DiagnosticsLoggingOptions.Resources))
            {
                var r = ResourceMonitorService.Instance.Sample();
                rows.Add(("resources", Csv(r.CpuPercent, r.WorkingSetBytes, r.PrivateMemoryBytes, r.PeakWorkingSetBytes, r.GcHeapBytes, r.Gen0Collections, r.Gen1Collections, r.Gen2Collections, r.ThreadCount, r.HandleCount)));
            }

            if (options.HasFlag(DiagnosticsLoggingOptions.StateTransitions))
            {
                rows.Add(("state", Csv(Settings.Instance.User != null, (int)ApplicationState.VisibilityMode, ApplicationState.BackgroundCapture.IsVisible, ApplicationState.BackgroundCapture.IsPaused,
                    (int?)ApplicationManager.ManualScribeCaptureService?.State ?? -1, (int?)ApplicationManager.TranscriptionService?.State ?? -1)));
            }

            if (options.HasFlag(DiagnosticsLoggingOptions.ApiStats))
            {
                (int Requests, int Failures, double Milliseconds) api;

                lock (syncObject)
                {
                    api = apiSinceSample;
                    apiSinceSample = default;
                }

                rows.Add(("api", Csv(api.Requests, api.Failures, api.Requests == 0 ? 0 : api.Milliseconds / api.Requests)));
            }

            if (options.HasFlag(DiagnosticsLoggingOptions.Capture))
            {
                var stats = ApplicationManager.BackgroundScribeCaptureService?.GetStats();
                rows.Add(("capture", Csv(stats?.CapturedActions ?? 0, stats?.IgnoredActions ?? 0, ApplicationManager.AgenticCaptureUploadService?.PendingUploadActionCount ?? 0)));
            }

            if (options.HasFlag(DiagnosticsLoggingOptions.System))
            {
                var s = systemUsageSampler.Sample();
                rows.Add(("system", Csv(s.MemoryUsedBytes, s.MemoryTotalBytes, s.ScribeCpuPercent ?? double.NaN, s.TopCpu.FirstOrDefault()?.Value ?? 0, s.TopMemory.FirstOrDefault()?.Value ?? 0)));
            }

            lock (syncObject)
            {
                // A session stops growing at the client-control limit.
                if (!IsLogging || bytesWritten >= ApplicationState.ClientControl.DiagnosticsMaxSessionBytes)
                {
                    return;
                }

                foreach (var (stream, row) in rows)
                {
                    Append(stream, now + "," + row);
                }
            }
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("A diagnostics sample failed.", exception);
        }
    }

    private static string Csv(params object[] values) =>
        string.Join(",", values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));

    private void StopTimer()
    {
        timer?.Dispose();
        timer = null;
    }

    private sealed class ApiStatistics
    {
        public int Failures;
        public double Milliseconds;
        public int Requests;
    }
}
