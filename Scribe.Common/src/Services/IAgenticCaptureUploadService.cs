using Scribe.Common.Models.WebAPI.Scribe.Actions;
using System;

namespace Scribe.Common.Services;

/// <summary>
/// Disposable, so the owner must dispose it to release whatever the capture and upload hold.
/// </summary>
public interface IAgenticCaptureUploadService : IDisposable
{
    /// <summary>
    /// Folder name under which capture session data is kept.
    /// </summary>
    public const string AgenticCaptureFolder = "optimize";

    int DiscardedActions { get; }
    bool IsActive { get; }
    bool IsCapturingActions { get; }
    bool IsCapturingProcesses { get; }
    bool IsSPSEnabled { get; }
    DateTime LastUserPreferencesSync { get; set; }
    /// <summary>
    /// Counts actions held in memory; the on-disk count below is tracked separately.
    /// </summary>
    int PendingUploadActionCount { get; }
    /// <remarks>
    /// Note the lack of clarity with the name, the "pending upload" part.
    /// This just means that the definition hasn't been uploaded to the backend
    /// yet. It doesn't mean it isn't available on disk still or that it is
    /// being uploaded right now. So we want to clear this when we are done
    /// uploading the Agentic Capture Session and are waiting to upload the
    /// next one later.
    /// </remarks>
    int PendingUploadDiskActionCount { get; }
    /// <summary>
    /// When true, the periodic preference sync driven by UserPreferenceFrequencyCheck is expected
    /// to be skipped.
    /// </summary>
    bool SuppressPreferencesSync { get; set; }
    /// <summary>
    /// Kept alongside DiscardedActions as a running total.
    /// </summary>
    int TotalDiscardedActions { get; }
    TimeSpan UserPreferenceFrequencyCheck { get; }

    void Add(ScribeAction action);
    (int DiscardedSinceHeartbeat, int ReadySinceHeartbeat) GetAndResetHeartbeatCounters();
    void Refresh();
    void Reset();
}
