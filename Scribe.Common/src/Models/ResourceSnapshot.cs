namespace Scribe.Common.Models;

/// <summary>
/// One reading of this process's own resource use.
/// </summary>
public class ResourceSnapshot
{
    public double CpuPercent { get; init; }
    public long GcHeapBytes { get; init; }
    public int Gen0Collections { get; init; }
    public int Gen1Collections { get; init; }
    public int Gen2Collections { get; init; }
    public int HandleCount { get; init; }
    public long PeakWorkingSetBytes { get; init; }
    public long PrivateMemoryBytes { get; init; }
    public int ThreadCount { get; init; }
    public TimeSpan Uptime { get; init; }
    public long WorkingSetBytes { get; init; }
}
