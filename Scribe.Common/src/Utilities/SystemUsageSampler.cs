using System.Diagnostics;
using System.Text.RegularExpressions;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Common.Utilities;

/// <summary>
/// Samples the resource usage of every process on the computer – working set and CPU – and
/// keeps track of the previous reading so CPU usage can be calculated as a ratio over time.
///
/// <para>
/// On macOS, process enumeration is done through <c>/bin/ps</c> rather than
/// <see cref="Process.GetProcesses"/>; the .NET enumeration remains the fallback when
/// <c>ps</c> yields nothing.
/// </para>
/// </summary>
public class SystemUsageSampler
{
    // We record the "top three" for each resource, plus Scribe's own number (displayed separately, so
    // users can find its share without needing to scroll through the list).
    public const int TopCount = 3;

    /// <summary>
    /// The command is matched last and greedily, so names with spaces stay whole; lines with fewer
    /// than four fields, such as a blank trailing line, do not match.
    /// </summary>
    private static readonly Regex PsLinePattern = new(
        @"^\s*(?<pid>\d+)\s+(?<rss>\d+)\s+(?<time>\S+)\s+(?<comm>.+)$",
        RegexOptions.Compiled);

    // ps is local and instantaneous, but nothing of ours should hang on one process: if it does not
    // return, there is no reading for this sample, and the running sample is not held up by it.
    private static readonly TimeSpan PsTimeout = TimeSpan.FromSeconds(2);

    private readonly object syncObject = new();
    private readonly Func<List<ProcessReading>> readProcesses;

    private Dictionary<int, ProcessReading> previousReadings = new();
    private DateTime previousSampleUtc;

    public SystemUsageSampler() : this(ReadProcesses)
    {
    }

    /// <remarks>
    /// The source of readings is a seam rather than an implementation detail – it exists so the
    /// sampler can be exercised against a fixed set of readings instead of whatever happens to be
    /// running on the test machine.
    /// </remarks>
    internal SystemUsageSampler(Func<List<ProcessReading>> readProcesses)
    {
        this.readProcesses = readProcesses;
    }

    public SystemUsageSnapshot Sample()
    {
        // One sample at a time: the delta baseline is captured here, so an overlapping sample
        // would compute that baseline twice.
        lock (syncObject)
        {
            // The timing covers only the process read and the memory query, not the snapshot
            // build.
            var stopwatch = Stopwatch.StartNew();
            var now = DateTime.UtcNow;
            var readings = readProcesses();
            var memory = SystemService.Instance.GetSystemMemory();
            stopwatch.Stop();

            // The first sample has no baseline, so elapsed is zero and every CPU figure comes out
            // null.
            var elapsed = previousSampleUtc == default
                ? TimeSpan.Zero
                : now - previousSampleUtc;

            var snapshot = BuildSnapshot(
                readings,
                previousReadings,
                elapsed,
                Environment.ProcessorCount,
                Environment.ProcessId,
                memory,
                stopwatch.Elapsed.TotalMilliseconds);

            // Duplicate pids keep their first reading, since ToDictionary would throw on a
            // repeated key.
            previousReadings = readings
                .GroupBy(reading => reading.Id)
                .ToDictionary(group => group.Key, group => group.First());
            previousSampleUtc = now;

            return snapshot;
        }
    }

    internal static SystemUsageSnapshot BuildSnapshot(
        IReadOnlyList<ProcessReading> readings,
        IReadOnlyDictionary<int, ProcessReading> previousReadings,
        TimeSpan elapsed,
        int processorCount,
        int scribeProcessId,
        (long Total, long Used) memory,
        double sampleMilliseconds)
    {
        // Available CPU time across all cores in the interval, e.g. 2,000 ms elapsed on 8 cores
        // gives 16,000 ms; a process that used 4,000 ms of CPU then reads 25%. A processor count
        // of zero or less counts as one core.
        var capacityMs = elapsed.TotalMilliseconds * Math.Max(1, processorCount);
        var cpuByName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var memoryByName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        double? scribeCpu = null;
        long scribeMemory = 0;

        foreach (var reading in readings)
        {
            // Readings are summed by name, case-insensitively, so several processes of one program
            // (helpers, renderers) count as one entry.
            memoryByName[reading.Name] = memoryByName.GetValueOrDefault(reading.Name) + reading.WorkingSetBytes;

            var cpuPercent = GetCpuPercent(reading, previousReadings, capacityMs);
            if (cpuPercent is not null)
            {
                cpuByName[reading.Name] = cpuByName.GetValueOrDefault(reading.Name) + cpuPercent.Value;
            }

            // Scribe's own figures come from its pid alone, not from the name totals; if the pid
            // is not in the list, CPU stays null and memory zero.
            if (reading.Id == scribeProcessId)
            {
                scribeCpu = cpuPercent;
                scribeMemory = reading.WorkingSetBytes;
            }
        }

        return new SystemUsageSnapshot
        {
            MemoryTotalBytes = memory.Total,
            MemoryUsedBytes = memory.Used,
            SampleMilliseconds = sampleMilliseconds,
            ScribeCpuPercent = scribeCpu,
            ScribeWorkingSetBytes = scribeMemory,
            TopCpu = GetTop(cpuByName),
            TopMemory = GetTop(memoryByName)
        };
    }

    /// <summary>
    /// Parses the output of <c>ps -axo pid=,rss=,time=,comm=</c>: one process per line, pid and rss
    /// (kilobytes) as plain numbers, the cumulative CPU time as [dd-]hh:mm:ss, and the command name –
    /// which can contain spaces (e.g. "Finder Helper (Renderer)") – as the rest of the line.
    /// </summary>
    internal static List<ProcessReading> ParsePsOutput(string output)
    {
        var readings = new List<ProcessReading>();

        foreach (var line in output.Split('\n'))
        {
            var match = PsLinePattern.Match(line);
            if (!match.Success)
            {
                continue;
            }

            // Cannot overflow in practice, but a pid too large for int would throw here; the ps
            // caller turns that into a null result.
            var id = int.Parse(match.Groups["pid"].Value, System.Globalization.CultureInfo.InvariantCulture);

            // Pid 0 and processes without a name are skipped.
            var name = Path.GetFileName(match.Groups["comm"].Value.TrimEnd());
            if (id == 0 || string.IsNullOrEmpty(name))
            {
                continue;
            }

            // ps reports rss in KiB, e.g. 2048 becomes 2,097,152 bytes.
            var workingSetBytes = long.Parse(match.Groups["rss"].Value, System.Globalization.CultureInfo.InvariantCulture) * 1024;
            readings.Add(new ProcessReading(id, name, workingSetBytes, ParsePsTime(match.Groups["time"].Value)));
        }

        return readings;
    }

    /// <summary>
    /// Parses ps's cumulative CPU time field: [dd-]hh:mm:ss, with a standalone seconds field –
    /// macOS prints fractions (0:04.43) under a minute and none above.
    /// </summary>
    internal static TimeSpan? ParsePsTime(string value)
    {
        var days = 0;
        // The day prefix is split off first because its dash would otherwise make the hours field
        // unparseable.
        var dayMarker = value.IndexOf('-');
        if (dayMarker >= 0)
        {
            if (!int.TryParse(value[..dayMarker], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out days))
            {
                return null;
            }
            value = value[(dayMarker + 1)..];
        }

        var fields = value.Split(':');
        // Two fields are mm:ss and three are hh:mm:ss; anything else gives no CPU time rather than
        // a wrong one.
        if (fields.Length is < 2 or > 3)
        {
            return null;
        }

        // Only the seconds field may carry a fraction; NumberStyles.None rejects signs and spaces
        // in the others. For example "1-02:03:04" gives 1 day 2 h 3 min 4 s.
        if (!double.TryParse(fields[^1], System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds) ||
            !int.TryParse(fields[^2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var minutes))
        {
            return null;
        }

        var hours = 0;
        if (fields.Length == 3 && !int.TryParse(fields[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out hours))
        {
            return null;
        }

        return TimeSpan.FromDays(days) + TimeSpan.FromHours(hours) +
               TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Runs a command-line tool and returns its standard output, or null when it produced none –
    /// it timed out (and was killed) or exited non-zero. Standard error is not redirected.
    /// </summary>
    internal static string? RunForOutput(string fileName, string arguments, TimeSpan timeout)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return null;
        }

        // The pipe is drained while ps is still running, so its table cannot exceed the OS pipe
        // buffer and the timeout is real.
        var readTask = process.StandardOutput.ReadToEndAsync();

        if (!process.WaitForExit(timeout))
        {
            LoggingService.Instance.Warning($"{fileName} did not finish within {timeout.TotalSeconds:0}s; killing it.");
            // The whole tree is killed so no child of the tool outlives the timeout.
            process.Kill(entireProcessTree: true);
            return null;
        }

        // The output task is only awaited after a clean exit; on a killed or failed run it is
        // abandoned, and null means "no reading".
        return process.ExitCode == 0 ? readTask.GetAwaiter().GetResult() : null;
    }

    internal static List<ProcessReading>? TryReadProcessesFromPs()
    {
        try
        {
            // -a all users' processes, -x processes without a controlling terminal too, -o only
            // these columns: pid, resident set size (KiB), cumulative CPU time, then the command.
            var output = RunForOutput("/bin/ps", "-axo pid=,rss=,time=,comm=", PsTimeout);
            // An empty but successful output yields an empty list, which the caller treats like
            // failure and falls back on.
            return output is null ? null : ParsePsOutput(output);
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not read processes from ps.", exception: exception);
        }

        return null;
    }

    private static double? GetCpuPercent(
        ProcessReading reading,
        IReadOnlyDictionary<int, ProcessReading> previousReadings,
        double capacityMs)
    {
        // No percentage on the first sample (zero elapsed), for a pid absent last time, when
        // either reading lacks CPU time, or when the total went backwards; such a process is left
        // out of the CPU totals rather than counted as zero.
        if (capacityMs <= 0 ||
            reading.ProcessorTime is null ||
            !previousReadings.TryGetValue(reading.Id, out var previous) ||
            previous.ProcessorTime is null ||
            previous.Name != reading.Name ||  // The pid was reused by a different program.
            reading.ProcessorTime < previous.ProcessorTime)
        {
            return null;
        }

        return (reading.ProcessorTime.Value - previous.ProcessorTime.Value).TotalMilliseconds / capacityMs * 100.0;
    }

    private static IReadOnlyList<ProcessUsage> GetTop(Dictionary<string, double> valuesByName)
    {
        return valuesByName
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(TopCount)
            .Select(kv => new ProcessUsage(kv.Key, kv.Value))
            .ToList();
    }

    private static List<ProcessReading> ReadProcesses()
    {
        if (SystemService.Instance.IsMacOS)
        {
            var readings = TryReadProcessesFromPs();
            // Falls through to Process.GetProcesses when ps failed or listed no processes.
            if (readings?.Count > 0)
            {
                return readings;
            }
        }

        var processes = new List<ProcessReading>();

        // Cross-platform fallback, also used on macOS when ps yields nothing.
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Pid 0 is skipped here as in the ps path, so both sources list the same set.
                if (process.Id == 0)
                {
                    continue;
                }

                processes.Add(new ProcessReading(
                    process.Id,
                    Path.GetFileName(process.ProcessName),
                    process.WorkingSet64,
                    TryGetProcessorTime(process)));
            }
            catch
            {
                // The process exited between enumeration and querying; it has nothing to report.
            }
            finally
            {
                // Each Process is disposed even when it is skipped or throws, since every
                // GetProcesses entry holds a handle.
                process.Dispose();
            }
        }

        return processes;
    }

    private static TimeSpan? TryGetProcessorTime(Process process)
    {
        try
        {
            return process.TotalProcessorTime;
        }
        catch
        {
            // Reading CPU time can fail for processes the app may not inspect; such a process
            // still reports its memory but no CPU share.
            return null;
        }
    }

    internal class ProcessReading
    {
        public int Id { get; }
        public string Name { get; }
        public TimeSpan? ProcessorTime { get; }
        public long WorkingSetBytes { get; }

        public ProcessReading(int id, string name, long workingSetBytes, TimeSpan? processorTime)
        {
            Id = id;
            Name = name;
            ProcessorTime = processorTime;
            WorkingSetBytes = workingSetBytes;
        }
    }
}
