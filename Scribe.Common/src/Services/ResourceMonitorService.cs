/*
 * Samples the current process's resource use through a single shared instance and returns a
 * snapshot of CPU, memory, GC, thread and handle figures. CPU is measured from the change in
 * processor time since the previous Sample call, so the first call reports 0 and the spacing
 * between calls sets the averaging window. The peak working set is likewise carried across calls
 * until ResetPeak restarts it.
 */
using Scribe.Common.Models;

namespace Scribe.Common.Services
{
    public class ResourceMonitorService
    {
        public static ResourceMonitorService Instance { get; } = new();

        public DateTime ProcessStartUtc { get; }

        private readonly object syncObject = new();

        private TimeSpan lastProcessorTime;
        private DateTime lastSampleUtc;
        private long peakWorkingSetBytes;

        private ResourceMonitorService()
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            ProcessStartUtc = process.StartTime.ToUniversalTime();
        }

        public ResourceSnapshot Sample()
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            process.Refresh();

            var now = DateTime.UtcNow;
            var processorTime = process.TotalProcessorTime;

            double cpuPercent;
            lock (syncObject)
            {
                if (lastSampleUtc != default)
                {
                    var elapsedMilliseconds = (now - lastSampleUtc).TotalMilliseconds;
                    var consumedMilliseconds = (processorTime - lastProcessorTime).TotalMilliseconds;
                    // Divides processor time by wall time, then by core count. For example, 500 ms
                    // consumed over 1000 ms on 4 cores gives 500 / 1000 / 4 * 100 = 12.5. A zero
                    // or negative interval yields 0.
                    cpuPercent = elapsedMilliseconds > 0
                        ? consumedMilliseconds / elapsedMilliseconds / Math.Max(1, Environment.ProcessorCount) * 100
                        : 0;
                }
                else
                {
                    cpuPercent = 0;
                }

                // The baseline is replaced inside the lock, so concurrent callers each measure
                // against one consistent previous sample.
                lastSampleUtc = now;
                lastProcessorTime = processorTime;

                if (process.WorkingSet64 > peakWorkingSetBytes)
                {
                    peakWorkingSetBytes = process.WorkingSet64;
                }
            }

            var handleCount = 0;
            try
            {
                handleCount = process.HandleCount;
            }
            catch
            {
                // HandleCount is unavailable on some platforms.
            }

            return new ResourceSnapshot
            {
                CpuPercent = Math.Max(0, Math.Min(cpuPercent, Environment.ProcessorCount * 100)),
                WorkingSetBytes = process.WorkingSet64,
                PrivateMemoryBytes = process.PrivateMemorySize64,
                PeakWorkingSetBytes = peakWorkingSetBytes,
                GcHeapBytes = GC.GetTotalMemory(false),
                Gen0Collections = GC.CollectionCount(0),
                Gen1Collections = GC.CollectionCount(1),
                Gen2Collections = GC.CollectionCount(2),
                ThreadCount = process.Threads.Count,
                HandleCount = handleCount,
                Uptime = now - process.StartTime.ToUniversalTime()
            };
        }

        public void ResetPeak()
        {
            lock (syncObject)
            {
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                process.Refresh();
                // Restarts peak tracking from the current working set rather than from zero, so
                // the next Sample reports a peak of at least this value.
                peakWorkingSetBytes = process.WorkingSet64;
            }
        }
    }
}
