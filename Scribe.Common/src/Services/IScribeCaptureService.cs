using System.Threading.Tasks;

namespace Scribe.Common.Services;

/// <summary>
/// The identifier for an individual phase of a capture service
/// </summary>
public enum ScribeCaptureState
{
  /// <summary>
  /// The capture has not been started.
  /// </summary>
  Idle,
  /// <summary>
  /// Steps are being captured.
  /// </summary>
  Recording,
  /// <summary>
  /// Stop was requested and the capture is finishing.
  /// </summary>
  Stopping,
  /// <summary>
  /// The capture failed.
  /// </summary>
  Errored,
  /// <summary>
  /// The capture is paused and can be resumed.
  /// </summary>
  Paused
}

/// <summary>
/// Service for managing how screenshots and steps are captured for Scribes.
/// </summary>
public interface IScribeCaptureService : System.IDisposable
{
  /// <summary>
  /// Upper limit on screenshots in one capture, shared by all capture services.
  /// </summary>
  public const int MaximumScreenshots = 200;
  
  /// <summary>
  /// The source of screenshot driven actions.
  /// Default is "capture", but other capture services inherit from this.
  /// </summary>
  CaptureSource CaptureSource { get; }

  /// <summary>
  /// True of the service is recording individual steps, false otherwise.
  /// </summary>
  bool IsCapturingLabels { get; }
  
  /// <summary>
  /// True if the capture has not been started, false otherwise.
  /// </summary>
  bool IsIdle { get; }
  
  /// <summary>
  /// True if the capture has been started, false otherwise.
  /// </summary>
  bool IsRunning { get; }
  
  /// <summary>
  /// Epoch in milliseconds for when the capture service was started.
  /// </summary>
  long StartTimestamp { get; }

  /// <summary>
  /// Current state of the capture service.
  /// </summary>
  ScribeCaptureState State { get; }

  /// <summary>
  /// Cancels a capture.
  /// </summary>
  void Cancel();

  /// <summary>
  /// Pauses a capture.
  /// </summary>
  void Pause();

  /// <summary>
  /// Resumes a capture.
  /// </summary>
  void Resume();

  /// <summary>
  /// Stops a capture.
  /// </summary>
  Task Stop();
}
