/*
 * Backs a developer diagnostics panel. It samples this process's resources into display strings
 * and two rolling sparklines, samples system-wide usage off the UI thread on a five-second timer,
 * and updates uptime every second. It also fronts the diagnostics logging service: switching
 * logging on turns the five checkbox flags and the chosen cadence into the arguments for Start,
 * and service state-change events re-raise the derived logging properties on the UI thread.
 * Telemetry events about diagnostics reports become a per-launch outcome line appended to the
 * report status. Dispose stops both timers and removes both event subscriptions made in the
 * constructor.
 */
using System.Collections.Generic;
using Avalonia;
using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Services;
using Scribe.Common.Utilities;
using Point = Avalonia.Point;

namespace Scribe.Avalonia.Desktop.DevTools.Diagnostics;

public class DiagnosticsViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Upper bound on each sparkline buffer; PushSpark drops the oldest samples beyond it. It also
    /// fixes the horizontal spacing, so the x step is 420 / (60 - 1) ≈ 7.12 px whether or not the
    /// buffer is full.
    /// </summary>
    const int SparkSampleCount = 60;

    /// <summary>Sparkline canvas dimensions; must match the view.</summary>
    const double SparkWidth = 420;
    const double SparkHeight = 60;

    /// <summary>
    /// Cadence choices in seconds. The selected one is passed to the logging service's Start as the
    /// interval; the default of 2 comes from the field initializer further down.
    /// </summary>
    public IReadOnlyList<int> DiagnosticsCadenceOptions { get; } = [1, 2, 5, 10, 15, 30, 60];

    /// <summary>Prior diagnostics logs: the ledger's sessions in this profile.</summary>
    public DiagnosticsSessionsViewModel DiagnosticsSessions { get; } = new();

    public ReactiveCommand<Unit, Unit> CopyDiagnosticsDigestCommand { get; }
    public ReactiveCommand<Unit, Unit> ForceGCCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenDiagnosticsFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> PreviewDiagnosticsDigestCommand { get; }
    public ReactiveCommand<Unit, Unit> RequestDiagnosticsReportCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetResourcePeakCommand { get; }
    public ReactiveCommand<Unit, Unit> SendTestCrashCommand { get; }

    public string ResourceCpuText { get => resourceCpuText; private set => this.RaiseAndSetIfChanged(ref resourceCpuText, value); }
    public string ResourceWorkingSetText { get => resourceWorkingSetText; private set => this.RaiseAndSetIfChanged(ref resourceWorkingSetText, value); }
    public string ResourcePeakWorkingSetText { get => resourcePeakWorkingSetText; private set => this.RaiseAndSetIfChanged(ref resourcePeakWorkingSetText, value); }
    public string ResourcePrivateText { get => resourcePrivateText; private set => this.RaiseAndSetIfChanged(ref resourcePrivateText, value); }
    public string ResourceGcHeapText { get => resourceGcHeapText; private set => this.RaiseAndSetIfChanged(ref resourceGcHeapText, value); }
    public string ResourceGcCountsText { get => resourceGcCountsText; private set => this.RaiseAndSetIfChanged(ref resourceGcCountsText, value); }
    public string ResourceThreadCountText { get => resourceThreadCountText; private set => this.RaiseAndSetIfChanged(ref resourceThreadCountText, value); }
    public string ResourceHandleCountText { get => resourceHandleCountText; private set => this.RaiseAndSetIfChanged(ref resourceHandleCountText, value); }
    public string ResourceUptimeText { get => resourceUptimeText; private set => this.RaiseAndSetIfChanged(ref resourceUptimeText, value); }
    /// <summary>
    /// Read from the service on every get and never raised as changed in this class, so it only
    /// shows a new value when the binding re-reads it.
    /// </summary>
    public string CrashReportingIsInitializedText => CrashReportingService.Instance.IsInitialized.ToString();
    public string CrashReportingStatusText { get => crashReportingStatusText; private set => this.RaiseAndSetIfChanged(ref crashReportingStatusText, value); }

    public string CpuSparkMaxText { get => cpuSparkMaxText; private set => this.RaiseAndSetIfChanged(ref cpuSparkMaxText, value); }
    public string MemorySparkMaxText { get => memorySparkMaxText; private set => this.RaiseAndSetIfChanged(ref memorySparkMaxText, value); }
    public IList<Point> CpuSparkPoints { get => cpuSparkPoints; private set => this.RaiseAndSetIfChanged(ref cpuSparkPoints, value); }
    public IList<Point> MemorySparkPoints { get => memorySparkPoints; private set => this.RaiseAndSetIfChanged(ref memorySparkPoints, value); }

    public string DiagnosticsDigestSizeText { get => diagnosticsDigestSizeText; private set => this.RaiseAndSetIfChanged(ref diagnosticsDigestSizeText, value); }
    public string DiagnosticsDigestText { get => diagnosticsDigestText; private set => this.RaiseAndSetIfChanged(ref diagnosticsDigestText, value); }
    public bool DiagnosticsLogApiStats { get => diagnosticsLogApiStats; set => this.RaiseAndSetIfChanged(ref diagnosticsLogApiStats, value); }
    public bool DiagnosticsLogCapture { get => diagnosticsLogCapture; set => this.RaiseAndSetIfChanged(ref diagnosticsLogCapture, value); }
    public bool DiagnosticsLogResources { get => diagnosticsLogResources; set => this.RaiseAndSetIfChanged(ref diagnosticsLogResources, value); }
    public bool DiagnosticsLogStateTransitions { get => diagnosticsLogStateTransitions; set => this.RaiseAndSetIfChanged(ref diagnosticsLogStateTransitions, value); }
    public bool DiagnosticsLogSystem { get => diagnosticsLogSystem; set => this.RaiseAndSetIfChanged(ref diagnosticsLogSystem, value); }
    public string DiagnosticsReportStatusText { get => diagnosticsReportStatusText; private set => this.RaiseAndSetIfChanged(ref diagnosticsReportStatusText, value); }
    /// <summary>
    /// Has no backing field. It picks one of three lines: logging now, stopped with a previous
    /// session directory, or no session at all. RefreshDiagnosticsState raises its change
    /// notification.
    /// </summary>
    public string DiagnosticsStatusText => DiagnosticsLoggingService.Instance.IsLogging
        ? $"Logging every {DiagnosticsLoggingService.Instance.AppliedCadenceSeconds}s to {DiagnosticsLoggingService.Instance.SessionDirectory}"
        : string.IsNullOrEmpty(DiagnosticsLoggingService.Instance.SessionDirectory)
            ? "Not logging."
            : $"Stopped. Last session: {DiagnosticsLoggingService.Instance.SessionDirectory}";
    public bool IsDiagnosticsConfigurable => !DiagnosticsLoggingService.Instance.IsLogging;
    /// <summary>
    /// Reads straight through to the logging service; the setter starts or stops that service
    /// instead of storing a value.
    /// </summary>
    public bool IsDiagnosticsLogging
    {
        get => DiagnosticsLoggingService.Instance.IsLogging;
        set
        {
            // Nothing to do when the request already matches the service, such as a binding
            // writing back the value it just read.
            if (value == DiagnosticsLoggingService.Instance.IsLogging)
                return;

            if (value)
            {
                // Each checked box adds its flag. With every box cleared, None is passed to Start.
                var options = DiagnosticsLoggingOptions.None;
                if (DiagnosticsLogResources)
                    options |= DiagnosticsLoggingOptions.Resources;
                if (DiagnosticsLogStateTransitions)
                    options |= DiagnosticsLoggingOptions.StateTransitions;
                if (DiagnosticsLogApiStats)
                    options |= DiagnosticsLoggingOptions.ApiStats;
                if (DiagnosticsLogCapture)
                    options |= DiagnosticsLoggingOptions.Capture;
                if (DiagnosticsLogSystem)
                    options |= DiagnosticsLoggingOptions.System;

                DiagnosticsLoggingService.Instance.Start(options, SelectedDiagnosticsCadenceSeconds);
            }
            else
            {
                DiagnosticsLoggingService.Instance.Stop();
            }

            // If the service did not end up in the requested state, re-raise the properties so the
            // bound toggle snaps back to what the service reports.
            if (value != DiagnosticsLoggingService.Instance.IsLogging)
                RefreshDiagnosticsState();
        }
    }
    public int SelectedDiagnosticsCadenceSeconds { get => selectedDiagnosticsCadenceSeconds; set => this.RaiseAndSetIfChanged(ref selectedDiagnosticsCadenceSeconds, value); }

    public string SystemMemoryText { get => systemMemoryText; private set => this.RaiseAndSetIfChanged(ref systemMemoryText, value); }
    public string SystemSampleText { get => systemSampleText; private set => this.RaiseAndSetIfChanged(ref systemSampleText, value); }
    public string SystemTopCpuText { get => systemTopCpuText; private set => this.RaiseAndSetIfChanged(ref systemTopCpuText, value); }
    public string SystemTopMemoryText { get => systemTopMemoryText; private set => this.RaiseAndSetIfChanged(ref systemTopMemoryText, value); }

    /// <summary>
    /// Supplied by the owner and invoked only after RequestDiagnosticsReport has written the report
    /// request into the overrides.
    /// </summary>
    readonly Action _onOverride;
    readonly SystemUsageSampler _systemSampler = new();
    readonly DispatcherTimer _systemTimer, _uptimeTimer;
    readonly Queue<double> cpuSamples = new(), memorySamples = new();
    /// <summary>
    /// Reentrancy guard for RefreshSystemUsage: a tick that arrives while a sample is still running
    /// returns at once instead of starting a second one.
    /// </summary>
    bool isSamplingSystem;
    string systemMemoryText = "—", systemSampleText = "—", systemTopCpuText = "—", systemTopMemoryText = "—";

    // Resource snapshot
    string resourceCpuText = "—", resourceWorkingSetText = "—", resourcePeakWorkingSetText = "—",
        resourcePrivateText = "—", resourceGcHeapText = "—", resourceGcCountsText = "—",
        resourceThreadCountText = "—", resourceHandleCountText = "—", resourceUptimeText = "—";

    // Crash reporting test button
    string crashReportingStatusText = "—";

    // Sparklines
    string cpuSparkMaxText = "100 %", memorySparkMaxText = "—";
    IList<Point> cpuSparkPoints = Array.Empty<Point>(), memorySparkPoints = Array.Empty<Point>();

    // Diagnostics logging
    string diagnosticsDigestSizeText = "—", diagnosticsDigestText = string.Empty,
        diagnosticsReportOutcomeText = string.Empty, diagnosticsReportStatusText = "—";
    /// <summary>
    /// All logging categories start enabled, so switching logging on without touching the
    /// checkboxes logs every category.
    /// </summary>
    bool diagnosticsLogApiStats = true, diagnosticsLogCapture = true, diagnosticsLogResources = true,
        diagnosticsLogStateTransitions = true, diagnosticsLogSystem = true;
    int selectedDiagnosticsCadenceSeconds = 2;

    /// <summary>
    /// The fields are filled before either timer starts, so the view never binds to an empty panel.
    /// The final RefreshSystemUsage call is not awaited, so the system figures appear without
    /// waiting for the first five-second tick.
    /// </summary>
    public DiagnosticsViewModel(Action onOverride)
    {
        _onOverride = onOverride;

        // Copy is enabled only while the digest text is non-empty, which means only after a
        // preview has produced a digest.
        CopyDiagnosticsDigestCommand = ReactiveCommand.Create(
            CopyDiagnosticsDigest,
            this.WhenAnyValue(v => v.DiagnosticsDigestText, text => !string.IsNullOrEmpty(text)));
        ForceGCCommand = ReactiveCommand.Create(ForceGc);
        OpenDiagnosticsFolderCommand = ReactiveCommand.Create(OpenDiagnosticsFolder);
        PreviewDiagnosticsDigestCommand = ReactiveCommand.CreateFromTask(PreviewDiagnosticsDigest);
        RequestDiagnosticsReportCommand = ReactiveCommand.Create(RequestDiagnosticsReport);
        ResetResourcePeakCommand = ReactiveCommand.Create(ResetResourcePeak);
        SendTestCrashCommand = ReactiveCommand.Create(SendTestCrash);

        EventAggregator.Instance.Subscribe<DiagnosticsLoggingStateChangedEvent>(OnDiagnosticsLoggingStateChanged);
        EventAggregator.Instance.Subscribe<TelemetryLogEvent>(OnTelemetryLogged);

        Refresh();
        RefreshUptime();
        RefreshDiagnosticsReportStatus();

        _uptimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _uptimeTimer.Tick += (_, _) => RefreshUptime();
        _uptimeTimer.Start();

        _systemTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Any exception from sampling is caught inside RefreshSystemUsage, so this async handler
        // does not fault.
        _systemTimer.Tick += async (_, _) => await RefreshSystemUsage();
        _systemTimer.Start();

        _ = RefreshSystemUsage();
    }

    public void Dispose()
    {
        _systemTimer.Stop();
        _uptimeTimer.Stop();
        EventAggregator.Instance.Unsubscribe<DiagnosticsLoggingStateChangedEvent>(OnDiagnosticsLoggingStateChanged);
        EventAggregator.Instance.Unsubscribe<TelemetryLogEvent>(OnTelemetryLogged);
    }

    /// <summary>
    /// Each call takes one resource sample and pushes it onto both sparklines. The sparkline time
    /// step is therefore set by how often Refresh runs: the constructor, ForceGc,
    /// ResetResourcePeak, and any outside caller. Byte counts are divided by 1024 twice, so
    /// 52,428,800 bytes shows as "50 MB".
    /// </summary>
    public void Refresh()
    {
        var snapshot = ResourceMonitorService.Instance.Sample();
        var isWindows = SystemService.Instance.IsWindows;
        ResourceCpuText = $"{snapshot.CpuPercent:0.0} %";
        ResourceWorkingSetText = $"{snapshot.WorkingSetBytes / 1024d / 1024d:0} MB";
        ResourcePeakWorkingSetText = $"{snapshot.PeakWorkingSetBytes / 1024d / 1024d:0} MB";
        // Private memory is shown only on Windows; other platforms get "n/a".
        ResourcePrivateText = isWindows ? $"{snapshot.PrivateMemoryBytes / 1024d / 1024d:0} MB" : "n/a";
        ResourceGcHeapText = $"{snapshot.GcHeapBytes / 1024d / 1024d:0.0} MB";
        ResourceGcCountsText = $"Gen0 {snapshot.Gen0Collections}  ·  Gen1 {snapshot.Gen1Collections}  ·  Gen2 {snapshot.Gen2Collections}";
        ResourceThreadCountText = snapshot.ThreadCount.ToString();
        // On Windows a handle count of zero is also shown as "n/a" rather than 0.
        ResourceHandleCountText = isWindows && snapshot.HandleCount > 0 ? snapshot.HandleCount.ToString() : "n/a";

        PushSpark(cpuSamples, snapshot.CpuPercent);
        PushSpark(memorySamples, snapshot.WorkingSetBytes / 1024d / 1024d);

        // CPU uses a fixed ceiling of 100; BuildSparkPoints clamps any sample above it to the top
        // of the canvas.
        CpuSparkPoints = BuildSparkPoints(cpuSamples, 100d);
        CpuSparkMaxText = "100 %";

        // Hard to give memory a meaningful absolute ceiling, so scale by the largest sample seen in the window.
        var memoryMax = memorySamples.Count > 0 ? Math.Max(memorySamples.Max(), 1d) : 1d;
        // The ceiling is floored at 1 MB so the normalizer cannot approach zero. For samples 180,
        // 210 and 195 the ceiling is 210, the label reads "210 MB", and the 210 sample touches the
        // top edge.
        MemorySparkPoints = BuildSparkPoints(memorySamples, memoryMax);
        MemorySparkMaxText = $"{memoryMax:0} MB";
    }

    /// <summary>
    /// Maps buffered samples to canvas coordinates with the newest sample on the right edge at x =
    /// SparkWidth. Fewer than two samples return no points, since one point draws no line. With
    /// three samples, startX = 420 − 2 × 7.12 ≈ 405.8, giving points at x ≈ 405.8, 412.9 and 420.
    /// The y axis grows downward, so a value of 50 against a ceiling of 100 sits at 60 − 0.5 × 60 =
    /// 30.
    /// </summary>
    static IList<Point> BuildSparkPoints(Queue<double> buffer, double fixedMax)
    {
        if (buffer.Count < 2)
            return Array.Empty<Point>();

        var samples = buffer.ToArray();
        var points = new Point[samples.Length];
        var step = SparkWidth / Math.Max(1, SparkSampleCount - 1);
        // Guards the division below against a zero or negative ceiling.
        var normalizer = Math.Max(fixedMax, 0.0001);
        var startX = SparkWidth - (samples.Length - 1) * step;
        for (var i = 0; i < samples.Length; i++)
        {
            var clamped = Math.Min(samples[i], normalizer);
            var y = SparkHeight - (clamped / normalizer) * SparkHeight;
            points[i] = new Point(startX + i * step, y);
        }
        return points;
    }

    /// <summary>
    /// Copies the last previewed digest, not a freshly built one. Nothing happens when no platform
    /// service is set.
    /// </summary>
    void CopyDiagnosticsDigest() =>
        ApplicationManager.PlatformSystemService?.SetClipboardText(DiagnosticsDigestText);

    /// <summary>
    /// The second collection reclaims objects whose finalizers ran during the wait, so the Refresh
    /// that follows reports the reduced heap.
    /// </summary>
    void ForceGc()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Refresh();
    }

    /// <summary>
    /// Returns null when the event has no data or lacks the key, which lets the callers' ??
    /// fallback text apply.
    /// </summary>
    static object GetTelemetryValue(TelemetryLogEvent e, string key) =>
        e.Data is not null && e.Data.TryGetValue(key, out var value) ? value : null!;

    /// <summary>
    /// The event can arrive on any thread, so the property notifications are posted to the UI
    /// thread.
    /// </summary>
    void OnDiagnosticsLoggingStateChanged(DiagnosticsLoggingStateChangedEvent e) =>
        Dispatcher.UIThread.Post(() =>
        {
            RefreshDiagnosticsState();

            // A session has just ended, which is the moment it appears in the ledger.
            if (!e.IsLogging)
                DiagnosticsSessions.BeginRefresh();
        });

    /// <summary>
    /// Only the three report messages are handled; any other message returns early without posting
    /// a refresh. Each handled message replaces the previous outcome. The field is written on the
    /// publishing thread and read later by the posted RefreshDiagnosticsReportStatus.
    /// </summary>
    void OnTelemetryLogged(TelemetryLogEvent e)
    {
        switch (e.Message)
        {
            case "diagnostics_report_sent":
                diagnosticsReportOutcomeText = "Sent.";
                break;
            case "diagnostics_report_failed":
                diagnosticsReportOutcomeText = $"Send failed: {GetTelemetryValue(e, "error") ?? "no detail"}.";
                break;
            case "diagnostics_report_deferred":
                diagnosticsReportOutcomeText = $"Deferred: {GetTelemetryValue(e, "reason") ?? "no reason given"}.";
                break;
            default:
                return;
        }

        Dispatcher.UIThread.Post(RefreshDiagnosticsReportStatus);
    }

    /// <summary>
    /// Opens the current or most recent session directory, or the diagnostics root when no session
    /// has been recorded.
    /// </summary>
    void OpenDiagnosticsFolder()
    {
        var logging = DiagnosticsLoggingService.Instance;
        DevToolsPaths.OpenDirectory(string.IsNullOrEmpty(logging.SessionDirectory)
            ? logging.DiagnosticsRootDirectory
            : logging.SessionDirectory);
    }

    /// <summary>
    /// What the clipboard would receive: the digest of the diagnostics session. Built on a background thread.
    /// </summary>
    async Task PreviewDiagnosticsDigest()
    {
        // Runs on a thread-pool thread so that building the digest does not block the caller; the
        // properties are set once the await completes.
        var digest = await Task.Run(() => DiagnosticsLoggingService.Instance.BuildDigest());

        if (string.IsNullOrEmpty(digest))
        {
            DiagnosticsDigestText = string.Empty;
            DiagnosticsDigestSizeText = "No session to summarize.";
            return;
        }

        DiagnosticsDigestText = digest;
        // Bytes and characters are counted separately: 3,000 ASCII characters show as "2.9 KB —
        // 3,000 chars", while multi-byte characters make the KB figure grow faster than the
        // character count.
        DiagnosticsDigestSizeText = $"{System.Text.Encoding.UTF8.GetByteCount(digest) / 1024d:0.0} KB — {digest.Length:N0} chars";
    }

    /// <summary>
    /// First in, first out, capped at SparkSampleCount: once the buffer holds 60 samples, each new
    /// one evicts the oldest.
    /// </summary>
    static void PushSpark(Queue<double> buffer, double value)
    {
        buffer.Enqueue(value);
        while (buffer.Count > SparkSampleCount)
            buffer.Dequeue();
    }

    /// <summary>
    /// A null LastHonored means the banked request could not be read, zero or less means nothing
    /// was ever honored, and any other value is Unix seconds formatted as a timestamp. The outcome
    /// of this launch, if any, is appended after that line.
    /// </summary>
    void RefreshDiagnosticsReportStatus()
    {
        var honored = SessionLogReportService.Instance.LastHonored;
        var statusText = honored is null
            ? "The banked request could not be read, so nothing will be sent until it can."
            : honored <= 0
                ? "No request honored on this device."
                : "Last honored " + UnixTimeSecondsExtensions.ToTimestampDescription(honored.Value) + ".";

        // An outcome describes this launch and follows the generic line.
        DiagnosticsReportStatusText = string.IsNullOrEmpty(diagnosticsReportOutcomeText)
            ? statusText
            : statusText + " " + diagnosticsReportOutcomeText;
    }

    /// <summary>
    /// All three properties are computed from the service, so their changes have to be raised by
    /// hand.
    /// </summary>
    void RefreshDiagnosticsState()
    {
        this.RaisePropertyChanged(nameof(IsDiagnosticsLogging));
        this.RaisePropertyChanged(nameof(IsDiagnosticsConfigurable));
        this.RaisePropertyChanged(nameof(DiagnosticsStatusText));
    }

    /// <summary>
    /// The finally block clears the guard even when sampling throws, so later ticks keep sampling.
    /// </summary>
    async Task RefreshSystemUsage()
    {
        if (isSamplingSystem)
            return;

        isSamplingSystem = true;
        try
        {
            // Off the UI thread: climbing a container costs real syscalls and must not ride the 5-second tick.
            var sample = await Task.Run(_systemSampler.Sample);

            // Shows "n/a" unless both totals are positive. For example, 8 GiB used of 16 GiB reads
            // "8.0 / 16.0 GB (50 %)".
            SystemMemoryText = sample.MemoryTotalBytes > 0 && sample.MemoryUsedBytes > 0
                ? $"{sample.MemoryUsedBytes / 1024d / 1024d / 1024d:0.0} / {sample.MemoryTotalBytes / 1024d / 1024d / 1024d:0.0} GB ({100d * sample.MemoryUsedBytes / sample.MemoryTotalBytes:0} %)"
                : "n/a";
            // An empty CPU list shows "Measuring…", while an empty memory list below yields an
            // empty string.
            SystemTopCpuText = sample.TopCpu.Count > 0
                ? string.Join(Environment.NewLine, sample.TopCpu.Select(static (ProcessUsage p) => $"{p.Value,6:0.0} %  {p.Name}"))
                : "Measuring…";
            SystemTopMemoryText = string.Join(Environment.NewLine, sample.TopMemory
                .Select(static (ProcessUsage p) => $"{p.Value / 1024d / 1024d,6:0} MB  {p.Name}"));
            SystemSampleText = $"{sample.SampleMilliseconds:0} ms";
        }
        catch (Exception ex)
        {
            // Take the display rather than the timer down with it.
            LoggingService.Instance.Warning("Dev Tools could not sample system usage.", ex);
        }
        finally
        {
            isSamplingSystem = false;
        }
    }

    /// <summary>
    /// How long the app has been alive. Recomputed on a one-second timer rather than once at open so the figure
    /// is the one an issue report about a hang or a leak needs, not the moment the window happened to appear.
    /// </summary>
    void RefreshUptime()
    {
        // Days appear only from 24 hours up, so 93,784 s reads "1d 02:03:04" and 5,025 s reads
        // "01:23:45".
        var uptime = DateTime.UtcNow - ResourceMonitorService.Instance.ProcessStartUtc;
        ResourceUptimeText = uptime.TotalDays >= 1
            ? $"{(int)uptime.TotalDays}d {uptime.Hours:00}:{uptime.Minutes:00}:{uptime.Seconds:00}"
            : $"{(int)uptime.TotalHours:00}:{uptime.Minutes:00}:{uptime.Seconds:00}";
    }

    /// <summary>
    /// Does nothing when no overrides are loaded. Otherwise it stamps the current Unix seconds as
    /// the report request and calls the owner's callback so the override takes effect.
    /// </summary>
    void RequestDiagnosticsReport()
    {
        if (ApplicationManager.DevToolsOverrides is null)
            return;

        ApplicationManager.DevToolsOverrides.ClientControl.Diagnostics.ReportRequestedAt =
            DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _onOverride();
    }

    void ResetResourcePeak()
    {
        ResourceMonitorService.Instance.ResetPeak();
        Refresh();
    }

    /// <summary>
    /// Throws and catches a real exception so it carries a stack trace. The same "u"-formatted
    /// timestamp goes into the message and the status line so the captured event can be matched,
    /// and Capture's result decides between the queued and failed wording.
    /// </summary>
    void SendTestCrash()
    {
        if (!CrashReportingService.Instance.IsInitialized)
        {
            CrashReportingStatusText = "Not sent — crash reporting is not initialized.";
            return;
        }

        var markedAt = DateTime.UtcNow;
        bool queued;
        try
        {
            throw new InvalidOperationException($"Dev Tools test crash at {markedAt:u}.");
        }
        catch (Exception ex)
        {
            queued = CrashReportingService.Instance.Capture(ex);
        }
        CrashReportingStatusText = queued
            ? $"Queued at {markedAt:u} — search Sentry for this timestamp."
            : $"Capture failed at {markedAt:u} — see the log.";
    }
}
