/*
 * Lists diagnostics session folders found under the diagnostics root and parses each session's CSV
 * streams into timestamped numeric columns. It then turns two chosen metrics from a primary
 * session and an optional comparison session into chart polylines and a correlation figure. A
 * refresh scans and parses on a worker thread, then seats the sessions. Seating session A rebuilds
 * the metric list, and seating a metric or session B recomputes every series. Parsed sessions are
 * cached by folder path, and sessions not parsed during a refresh are parsed on first use; a
 * generation counter lets only the latest refresh apply its results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using ReactiveUI;
using Scribe.Common.Services;
namespace Scribe.Avalonia.Desktop.DevTools.Diagnostics;
public class DiagnosticsSessionsViewModel : ReactiveObject
{
    public ObservableCollection<DiagnosticsMetric> Metrics { get; } = new();
    public ObservableCollection<DiagnosticsSessionInfo> Sessions { get; } = new();

    /// <summary>
    /// Every point produced by BuildPoints lies in a canvas of this width and height: the highest
    /// value lands at y 0 and the lowest at y 200.
    /// </summary>
    public const double ChartHeight = 200.0;
    public const double ChartWidth = 600.0;

    /// <summary>
    /// Selections captured just before a refresh reseats the sessions. RebuildMetrics prefers these
    /// over the live fields, which the setters reassign during the reseat; they are null outside a
    /// refresh.
    /// </summary>
    private DiagnosticsMetric? _pendingMetric1;
    private DiagnosticsMetric? _pendingMetric2;
    /// <summary>
    /// Incremented by each RefreshAsync call, so a refresh whose number is no longer the latest
    /// when its scan finishes discards its results.
    /// </summary>
    private int _refreshGeneration;
    private DiagnosticsMetric? _selectedMetric1;
    private DiagnosticsMetric? _selectedMetric2;
    private DiagnosticsSessionInfo? _selectedSessionA;
    private DiagnosticsSessionInfo? _selectedSessionB;

    public DiagnosticsSessionsViewModel()
    {
        // Dropping session B hides the comparison lines, because its setter recomputes the charts
        // and raises HasSessionB.
        ClearComparisonCommand = ReactiveCommand.Create(() => { SelectedSessionB = null; });
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
    }

    /// <summary>
    /// Keyed by session folder path, then by stream name. A refresh replaces it with just the
    /// sessions it parsed, and LoadSession fills in others on demand.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ParsedStream>> _cache = new();
    private string _correlationText = "—";
    private string _metric1RangeText = string.Empty;
    private string _metric2RangeText = string.Empty;
    private IList<Point> _seriesA1Points = Array.Empty<Point>();
    private IList<Point> _seriesA2Points = Array.Empty<Point>();
    private IList<Point> _seriesB1Points = Array.Empty<Point>();
    private IList<Point> _seriesB2Points = Array.Empty<Point>();

    /// <summary>
    /// Starts loading without blocking the caller: a fault becomes a warning.
    /// </summary>
    public void BeginRefresh()
        => RefreshAsync().ContinueWith(
            t => LoggingService.Instance.Warning(
                "Failed to load the diagnostics sessions.",
                exception: t.Exception),
            TaskContinuationOptions.OnlyOnFaulted);

    public string CorrelationText
    {
        get => _correlationText;
        private set => this.RaiseAndSetIfChanged(ref _correlationText, value);
    }

    /// <summary>
    /// Derived from session B, so the SelectedSessionB setter raises its change by hand.
    /// </summary>
    public bool HasSessionB => _selectedSessionB != null;

    public string Metric1RangeText
    {
        get => _metric1RangeText;
        private set => this.RaiseAndSetIfChanged(ref _metric1RangeText, value);
    }

    public string Metric2RangeText
    {
        get => _metric2RangeText;
        private set => this.RaiseAndSetIfChanged(ref _metric2RangeText, value);
    }

    public DiagnosticsMetric? SelectedMetric1
    {
        get => _selectedMetric1;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedMetric1, value);
            // Recompute runs even when the value is unchanged, so reassigning the same metric
            // still redraws.
            Recompute();
        }
    }

    public DiagnosticsMetric? SelectedMetric2
    {
        get => _selectedMetric2;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedMetric2, value);
            Recompute();
        }
    }

    public DiagnosticsSessionInfo? SelectedSessionA
    {
        get => _selectedSessionA;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSessionA, value);
            // Session A decides which metrics exist, so its change rebuilds the list, and the
            // metric setters called from there recompute the charts.
            RebuildMetrics();
        }
    }

    public DiagnosticsSessionInfo? SelectedSessionB
    {
        get => _selectedSessionB;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSessionB, value);
            this.RaisePropertyChanged(nameof(HasSessionB));
            Recompute();
        }
    }

    public IList<Point> SeriesA1Points
    {
        get => _seriesA1Points;
        private set => this.RaiseAndSetIfChanged(ref _seriesA1Points, value);
    }

    public IList<Point> SeriesA2Points
    {
        get => _seriesA2Points;
        private set => this.RaiseAndSetIfChanged(ref _seriesA2Points, value);
    }

    public IList<Point> SeriesB1Points
    {
        get => _seriesB1Points;
        private set => this.RaiseAndSetIfChanged(ref _seriesB1Points, value);
    }

    public IList<Point> SeriesB2Points
    {
        get => _seriesB2Points;
        private set => this.RaiseAndSetIfChanged(ref _seriesB2Points, value);
    }

    public ReactiveCommand<Unit, Unit> ClearComparisonCommand { get; }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    /// <summary>
    /// Rescans the disk to find every session now present and seats the
    /// two selections, keeping the previous ones where they still exist.
    /// </summary>
    public async Task RefreshAsync()
    {
        int generation = Interlocked.Increment(ref _refreshGeneration);
        // Paths rather than objects are handed to the worker, so the scan can match them against
        // the session objects it creates.
        string? previousSessionAPath = _selectedSessionA?.Path;
        string? previousSessionBPath = _selectedSessionB?.Path;
        (List<DiagnosticsSessionInfo> scanned, Dictionary<string, Dictionary<string, ParsedStream>> parsed,
            DiagnosticsSessionInfo? preferredA, DiagnosticsSessionInfo? preferredB) = await Task.Run(() =>
            ScanDiagnosticsRoot(previousSessionAPath, previousSessionBPath));

        // A later refresh owns the picker.
        if (generation != Volatile.Read(ref _refreshGeneration))
        {
            return;
        }

        // Session A's setter ends in RebuildMetrics, whose metric setters overwrite the selected
        // fields; these copies let it restore the choices made before the refresh.
        _pendingMetric1 = _selectedMetric1;
        _pendingMetric2 = _selectedMetric2;
        try
        {
            // Holds only the freshly parsed sessions afterwards, so parses from before the refresh
            // are dropped and reread on demand.
            _cache.Clear();
            foreach (KeyValuePair<string, Dictionary<string, ParsedStream>> entry in parsed)
            {
                _cache[entry.Key] = entry.Value;
            }

            SyncSessions(scanned);
            // B is seated before A so that the recomputes triggered by the metric setters inside
            // RebuildMetrics already see the new comparison session. A previous B that the scan no
            // longer finds leaves B null.
            SelectedSessionB = Sessions.FirstOrDefault(s => s.Path == preferredB?.Path);
            // Falls back to the first listed session when the previous A is gone or none was
            // chosen, so A is null only when no sessions exist.
            SelectedSessionA = Sessions.FirstOrDefault(s => s.Path == preferredA?.Path)
                               ?? Sessions.FirstOrDefault();
        }
        finally
        {
            // Cleared even if seating throws, so a later manual metric change is not overridden by
            // old choices.
            _pendingMetric1 = null;
            _pendingMetric2 = null;
        }
    }

    internal static IList<Point> BuildPoints((double[] X, double[] Y) series, double min, double max, double maxElapsed)
    {
        // A polyline needs two points, so a single sample or none draws nothing.
        if (series.Y.Length < 2)
        {
            return Array.Empty<Point>();
        }

        // The floors stop a division by zero: a flat series with min equal to max puts every point
        // on the bottom edge (y 200), and a zero elapsed time maps every x to 0.
        double span = Math.Max(max - min, 0.0001);
        double scale = ChartWidth / Math.Max(maxElapsed, 0.0001);
        var points = new Point[series.Y.Length];
        for (int i = 0; i < series.Y.Length; i++)
        {
            // Example: maxElapsed 30 s gives scale 20, so a sample at 15 s sits at x 300; with min
            // 100 and max 200, a value of 150 gives y = 200 - 0.5 * 200 = 100. Y is inverted so
            // larger values draw higher.
            double x = series.X[i] * scale;
            double y = ChartHeight - (series.Y[i] - min) / span * ChartHeight;
            points[i] = new Point(x, y);
        }

        return points;
    }

    /// <summary>
    /// An empty series counts as zero elapsed time, so it does not stretch the shared axis.
    /// </summary>
    internal static double LastOrZero(double[] values)
        => values.Length == 0 ? 0 : values[^1];

    internal static double Max4(double a, double b, double c, double d)
        => Math.Max(Math.Max(a, b), Math.Max(c, d));

    /// <summary>
    /// A row whose field count differs from the header or whose timestamp
    /// does not parse is skipped, so a trailing partial line is dropped
    /// rather than rejecting the whole file.
    /// </summary>
    internal static ParsedStream? ParseFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        string[] lines;
        try
        {
            // FileShare.ReadWrite lets the file be opened while another handle still has it open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var all = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                all.Add(line);
            }

            lines = all.ToArray();
        }
        catch
        {
            // A read failure means no stream for this file, not a failed session.
            return null;
        }

        // A header line alone has no data rows.
        if (lines.Length < 2)
        {
            return null;
        }

        string[] header = SplitCsv(lines[0]);
        var parsed = new ParsedStream();
        // Index 0 is the timestamp column and stays null; every loop over columns starts at 1.
        var columnValues = new List<double>[header.Length];
        for (int c = 1; c < header.Length; c++)
        {
            columnValues[c] = new List<double>();
        }

        for (int r = 1; r < lines.Length; r++)
        {
            string[] fields = SplitCsv(lines[r]);
            // Example: with header Time,A,B, a row holding only a time and one value has two
            // fields and is skipped.
            if (fields.Length != header.Length || !DateTime.TryParse(
                    fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var timestamp))
            {
                continue;
            }

            // Every kept row adds one value to every column, so each column array stays
            // index-aligned with Timestamps.
            parsed.Timestamps.Add(timestamp);
            for (int c = 1; c < header.Length; c++)
            {
                columnValues[c].Add(ToValue(fields[c]));
            }
        }

        for (int c = 1; c < header.Length; c++)
        {
            // A column with no parseable cell at all is left out of the metric list. A repeated
            // header name keeps the later column.
            if (columnValues[c].Any(v => !double.IsNaN(v)))
            {
                parsed.Columns[header[c]] = columnValues[c].ToArray();
            }
        }

        // A file whose rows were all skipped yields null, so no stream ever reaches callers with
        // zero timestamps.
        return parsed.Timestamps.Count > 0 ? parsed : null;
    }

    /// <summary>
    /// Correlation only over ticks both series observed, so a span one stream
    /// skipped (a pause) cannot be scored as though it were zero.
    /// </summary>
    internal static double? Pearson(
        ParsedStream? s1, string col1, ParsedStream? s2, string col2)
    {
        if (s1 == null || s2 == null)
        {
            return null;
        }

        if (!s1.Columns.TryGetValue(col1, out double[]? a) || !s2.Columns.TryGetValue(col2, out double[]? b))
        {
            return null;
        }

        // Keyed by exact timestamp; if s1 repeats a timestamp, its later value wins.
        var byTime = new Dictionary<DateTime, double>();
        for (int i = 0; i < s1.Timestamps.Count; i++)
        {
            if (!double.IsNaN(a[i]))
            {
                byTime[s1.Timestamps[i]] = a[i];
            }
        }

        var pairedX = new List<double>();
        var pairedY = new List<double>();
        for (int i = 0; i < s2.Timestamps.Count; i++)
        {
            if (double.IsNaN(b[i]))
            {
                continue;
            }

            // Only an exact timestamp match forms a pair, so near misses between streams are not
            // paired.
            if (byTime.TryGetValue(s2.Timestamps[i], out double x))
            {
                pairedX.Add(x);
                pairedY.Add(b[i]);
            }
        }

        int n = pairedX.Count;
        if (n < 2)
        {
            return null;
        }

        // One-pass sums. Example: x 1,2,3 with y 2,4,6 gives n*sxy - sx*sy = 84 - 72 = 12 and a
        // denominator sqrt(6 * 24) = 12, so r = 1.
        double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
        for (int i = 0; i < n; i++)
        {
            sx += pairedX[i];
            sy += pairedY[i];
            sxx += pairedX[i] * pairedX[i];
            syy += pairedY[i] * pairedY[i];
            sxy += pairedX[i] * pairedY[i];
        }

        double den = Math.Sqrt((n * sxx - sx * sx) * (n * syy - sy * sy));
        // A zero denominator means one side is constant over the pairs, where correlation is
        // undefined, so null is returned and the text shows a dash.
        return den <= 0 ? null : (n * sxy - sx * sy) / den;
    }

    /// <summary>
    /// Both arrays feed one low and high, so sessions A and B share a vertical scale for a metric.
    /// </summary>
    internal static (double Low, double High) Range(double[] a, double[] b)
    {
        double low = double.PositiveInfinity;
        double high = double.NegativeInfinity;
        foreach (double v in a)
        {
            if (v < low)
            {
                low = v;
            }

            if (v > high)
            {
                high = v;
            }
        }

        foreach (double v in b)
        {
            if (v < low)
            {
                low = v;
            }

            if (v > high)
            {
                high = v;
            }
        }

        // When both arrays are empty the bounds stay infinite, and the 0 to 1 default keeps
        // BuildPoints and the range text finite.
        return double.IsInfinity(low) ? (0, 1) : (low, high);
    }

    /// <summary>
    /// Stops at <c>commas</c> outside quotes and drops the quote marks; a
    /// doubled quote inside a quoted section yields one quote.
    /// </summary>
    internal static string[] SplitCsv(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        // Example: a,"b,""c""",d splits into a, then b,"c", then d.
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            else if (c == '"')
            {
                inQuotes = true;
            }
            else if (c == ',')
            {
                // Each field is trimmed, which also removes edge spaces that sat inside quotes.
                fields.Add(sb.ToString().Trim());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        // The last field has no trailing comma, so it is added after the loop; an empty line
        // yields one empty field.
        fields.Add(sb.ToString().Trim());
        return fields.ToArray();
    }

    /// <summary>
    /// An unparseable cell is absent rather than zero: a BOOL reads through
    /// <see cref="bool.TryParse(string, out bool)"/> because it is written as
    /// the literal word.
    /// </summary>
    internal static double ToValue(string cell)
    {
        // Invariant culture keeps a dot as the decimal separator whatever the machine's locale.
        if (double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return value;
        }

        // bool.TryParse ignores case, so True and false map to 1 and 0; anything else, including
        // an empty cell, becomes NaN.
        return bool.TryParse(cell, out bool flag) ? (flag ? 1.0 : 0.0) : double.NaN;
    }

    private (double[] X, double[] Y) GetSeries(DiagnosticsSessionInfo? session, DiagnosticsMetric? metric)
    {
        if (session == null || metric == null)
        {
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        ParsedStream? parsed = LoadStream(session, metric.Stream);
        if (parsed == null || !parsed.Columns.TryGetValue(metric.Column, out double[]? column) ||
            parsed.Timestamps.Count == 0)
        {
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        // Time is measured from the session's earliest timestamp across all its streams, so
        // sessions A and B both start at 0 and overlay on one axis.
        DateTime epoch = SessionEpoch(session);
        var xs = new List<double>();
        var ys = new List<double>();
        for (int i = 0; i < parsed.Timestamps.Count; i++)
        {
            // Missing cells are dropped from both arrays together, so X and Y stay the same length
            // and the drawn line bridges the gap.
            if (!double.IsNaN(column[i]))
            {
                xs.Add((parsed.Timestamps[i] - epoch).TotalSeconds);
                ys.Add(column[i]);
            }
        }

        return (xs.ToArray(), ys.ToArray());
    }

    private Dictionary<string, ParsedStream> LoadSession(DiagnosticsSessionInfo session)
    {
        if (_cache.TryGetValue(session.Path, out var cached))
        {
            return cached;
        }

        // Parses on the calling thread when the last refresh did not prepare this session. An
        // empty result is cached too, so a session with no readable streams is not reread until
        // the next refresh.
        var loaded = ParseSession(session);
        _cache[session.Path] = loaded;
        return loaded;
    }

    private ParsedStream? LoadStream(DiagnosticsSessionInfo session, string stream)
        => LoadSession(session).TryGetValue(stream, out var parsed) ? parsed : null;

    /// <summary>
    /// The parse itself is static so that a refresh can run it on a worker
    /// thread (see <see cref="RefreshAsync"/>): it reads only its argument and
    /// the constant <see cref="StreamNames"/>, never the instance.
    /// </summary>
    private static Dictionary<string, ParsedStream> ParseSession(DiagnosticsSessionInfo session)
    {
        var result = new Dictionary<string, ParsedStream>();
        foreach (string stream in StreamNames)
        {
            ParsedStream? parsed = ParseFile(Path.Combine(session.Path, stream + ".csv"));
            if (parsed != null)
            {
                result[stream] = parsed;
            }
        }

        return result;
    }

    private void RebuildMetrics()
    {
        // During a refresh the pending copies win; otherwise the current choices are the ones to
        // keep.
        DiagnosticsMetric? previous1 = _pendingMetric1 ?? _selectedMetric1;
        DiagnosticsMetric? previous2 = _pendingMetric2 ?? _selectedMetric2;

        // Metrics follow StreamNames order, then each stream's column order.
        Metrics.Clear();
        if (_selectedSessionA != null)
        {
            foreach (string stream in StreamNames)
            {
                ParsedStream? parsed = LoadStream(_selectedSessionA, stream);
                if (parsed == null)
                {
                    continue;
                }

                foreach (string column in parsed.Columns.Keys)
                {
                    Metrics.Add(new DiagnosticsMetric(stream, column));
                }
            }
        }

        // Prefers the equal metric from before, then WorkSetMB, then the first metric. The
        // value-based Equals overload is what lets a fresh object match the old one.
        DiagnosticsMetric? preferred1 = Metrics.FirstOrDefault(m => m.Equals(previous1))
                                        ?? Metrics.FirstOrDefault(m => m.Column == "WorkSetMB")
                                        ?? Metrics.FirstOrDefault();
        SelectedMetric1 = preferred1;

        // Metric 2 prefers its previous choice, then PendUp, then any metric unlike metric 1. With
        // a single metric both end up the same, and with none both are null.
        DiagnosticsMetric? preferred2 = Metrics.FirstOrDefault(m => m.Equals(previous2))
                                        ?? Metrics.FirstOrDefault(m => m.Column == "PendUp")
                                        ?? Metrics.FirstOrDefault(m => !m.Equals(SelectedMetric1))
                                        ?? SelectedMetric1;
        SelectedMetric2 = preferred2;
    }

    /// <summary>
    /// Each metric's range is scaled over both sessions together, so a line
    /// that merely sits at a different level between them is not flattened
    /// into two identical-looking ones.
    /// </summary>
    private void Recompute()
    {
        (double[] X, double[] Y) a1 = GetSeries(_selectedSessionA, _selectedMetric1);
        (double[] X, double[] Y) a2 = GetSeries(_selectedSessionA, _selectedMetric2);
        (double[] X, double[] Y) b1 = GetSeries(_selectedSessionB, _selectedMetric1);
        (double[] X, double[] Y) b2 = GetSeries(_selectedSessionB, _selectedMetric2);

        // One time axis spans all four series, so equal elapsed times line up across sessions and
        // metrics.
        double maxElapsed = Max4(
            LastOrZero(a1.X), LastOrZero(a2.X), LastOrZero(b1.X), LastOrZero(b2.X));

        (double low1, double high1) = Range(a1.Y, b1.Y);
        (double low2, double high2) = Range(a2.Y, b2.Y);

        SeriesA1Points = BuildPoints(a1, low1, high1, maxElapsed);
        SeriesA2Points = BuildPoints(a2, low2, high2, maxElapsed);
        SeriesB1Points = BuildPoints(b1, low1, high1, maxElapsed);
        SeriesB2Points = BuildPoints(b2, low2, high2, maxElapsed);

        // Example text: resources: WorkSetMB  [120.5 – 180], with at most two decimals.
        Metric1RangeText = _selectedMetric1 == null
            ? string.Empty
            : $"{_selectedMetric1.Display}  [{low1:0.##} – {high1:0.##}]";
        Metric2RangeText = _selectedMetric2 == null
            ? string.Empty
            : $"{_selectedMetric2.Display}  [{low2:0.##} – {high2:0.##}]";

        Dictionary<string, ParsedStream>? sessionA = _selectedSessionA == null
            ? null
            : LoadSession(_selectedSessionA);
        // Correlation is computed within session A only, between the two chosen metrics, even when
        // they come from different streams; session B does not affect it.
        double? correlation = _selectedMetric1 != null && _selectedMetric2 != null && sessionA != null
            ? Pearson(
                sessionA.TryGetValue(_selectedMetric1.Stream, out var s1) ? s1 : null,
                _selectedMetric1.Column,
                sessionA.TryGetValue(_selectedMetric2.Stream, out var s2) ? s2 : null,
                _selectedMetric2.Column)
            : null;
        CorrelationText = correlation.HasValue ? $"r = {correlation.Value:0.00}" : "—";
    }

    private DateTime SessionEpoch(DiagnosticsSessionInfo session)
    {
        // Starts at the largest DateTime so any stream's first timestamp replaces it; only the
        // first timestamp of each stream is compared.
        DateTime epoch = DateTime.MaxValue;
        foreach (ParsedStream parsed in LoadSession(session).Values)
        {
            if (parsed.Timestamps.Count > 0 && parsed.Timestamps[0] < epoch)
            {
                epoch = parsed.Timestamps[0];
            }
        }

        return epoch;
    }

    /// <summary>
    /// A session no longer present is removed rather than the whole list being
    /// replaced, so the same objects survive a refresh when sessions only
    /// accrue and the selection is not clobbered.
    /// </summary>
    private void SyncSessions(List<DiagnosticsSessionInfo> scanned)
    {
        // Walks backwards so RemoveAt does not shift entries not yet checked.
        for (int i = Sessions.Count - 1; i >= 0; i--)
        {
            if (scanned.All(s => s.Path != Sessions[i].Path))
            {
                Sessions.RemoveAt(i);
            }
        }

        // Inserts new sessions in scanned order. Example: Sessions s3, s1 against scanned s4, s3,
        // s2, s1 puts s4 in at 0 and s2 at 2, giving s4, s3, s2, s1 with s3 and s1 the same
        // objects.
        for (int i = 0; i < scanned.Count; i++)
        {
            if (i >= Sessions.Count)
            {
                Sessions.Add(scanned[i]);
            }
            else if (Sessions[i].Path != scanned[i].Path)
            {
                Sessions.Insert(i, scanned[i]);
            }
        }
    }

    internal static (List<DiagnosticsSessionInfo> Scanned,
        Dictionary<string, Dictionary<string, ParsedStream>> Parsed,
        DiagnosticsSessionInfo? PreferredA,
        DiagnosticsSessionInfo? PreferredB) ScanDiagnosticsRoot(
        string? sessionAPath, string? sessionBPath)
    {
        var scanned = new List<DiagnosticsSessionInfo>();
        var parsed = new Dictionary<string, Dictionary<string, ParsedStream>>();
        DiagnosticsSessionInfo? preferredA = null;
        DiagnosticsSessionInfo? preferredB = null;

        try
        {
            string root = DiagnosticsLoggingService.Instance.DiagnosticsRootDirectory;
            if (Directory.Exists(root))
            {
                // Takes folders whose names match session-* and sorts them by full path,
                // descending.
                foreach (string dir in Directory.GetDirectories(root, "session-*")
                             .OrderByDescending(d => d))
                {
                    scanned.Add(new DiagnosticsSessionInfo(dir));
                }
            }

            // Previous selections are matched by path; A falls back to the first folder, while B
            // has no fallback.
            preferredA = scanned.FirstOrDefault(s => s.Path == sessionAPath) ?? scanned.FirstOrDefault();
            preferredB = scanned.FirstOrDefault(s => s.Path == sessionBPath);

            // Only the sessions about to be shown are parsed here on the worker thread; the key
            // check skips a second parse when A and B are the same folder.
            foreach (DiagnosticsSessionInfo? session in new[] { preferredA, preferredB })
            {
                if (session != null && !parsed.ContainsKey(session.Path))
                {
                    parsed[session.Path] = ParseSession(session);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is logged, and whatever was gathered before it is still returned.
            LoggingService.Instance.Warning("Failed to read the diagnostics sessions folder.", exception: ex);
        }

        return (scanned, parsed, preferredA, preferredB);
    }

    /// <summary>
    /// Each name is read from name.csv in the session folder, and the order here also sets the
    /// metric list order.
    /// </summary>
    private static readonly string[] StreamNames = { "resources", "capture", "api", "state" };

    internal sealed class ParsedStream
    {
        /// <summary>
        /// Column arrays are parallel to Timestamps, and NaN marks a cell that did not parse.
        /// </summary>
        public Dictionary<string, double[]> Columns { get; } = new();
        public List<DateTime> Timestamps { get; } = new();
    }
}
