/*
 * Snapshot, set only at initialization, of system memory, this process's CPU and working set, and
 * process lists pairing each name with one measured value.
 */
using System;
using System.Collections.Generic;

namespace Scribe.Common.Models;

public class SystemUsageSnapshot
{
    public double? ScribeCpuPercent { get; init; }
    public double SampleMilliseconds { get; init; }
    public long MemoryTotalBytes { get; init; }
    public long MemoryUsedBytes { get; init; }
    public long ScribeWorkingSetBytes { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so a snapshot built without them enumerates as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<ProcessUsage> TopCpu { get; init; } = Array.Empty<ProcessUsage>();
    public IReadOnlyList<ProcessUsage> TopMemory { get; init; } = Array.Empty<ProcessUsage>();
}

public class ProcessUsage
{
    public ProcessUsage(string name, double value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public double Value { get; }
}
