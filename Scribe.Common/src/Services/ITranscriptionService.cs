using System;
using System.Threading.Tasks;

namespace Scribe.Common.Services;

/// <summary>
/// The identifier for transcription service phases
/// </summary>
public enum TranscriptionAPIState
{
  /// <summary>
  /// No transcription is active.
  /// </summary>
  Idle,
  /// <summary>
  /// A connection is being set up before audio is sent.
  /// </summary>
  Initializing,
  /// <summary>
  /// Microphone audio is being streamed for transcription.
  /// </summary>
  Recording,
  Stopping,
  /// <summary>
  /// The connection failed; RestartTranscription can resume with a new connection.
  /// </summary>
  Errored,
  /// <summary>
  /// Recording has stopped and the final transcript is being completed.
  /// </summary>
  Finalizing
}

/// <summary>
/// Service for managing microphone audio capture and transcription.
/// </summary>
public interface ITranscriptionService : IDisposable
{
  /// <summary>
  /// True if there is a connection error, false if there is none, null while unknown after a
  /// restart.
  /// </summary>
  bool? ConnectionErrored { get; }
  
  /// <summary>
  /// The current state of the transcription service.
  /// </summary>
  TranscriptionAPIState State { get; }
  
  /// <summary>
  /// Cancels the transcription.
  /// </summary>
  void Cancel();

  /// <summary>
  /// Resumes audio with a new connection. Used when there is a temporary connection error.
  /// </summary>
  Task RestartTranscription();

  /// <summary>
  /// Starts audio recording.
  /// </summary>
  Task StartTranscription(Guid audioSessionID);

  /// <summary>
  /// Stops audio recording.
  /// </summary>
  Task StopTranscription(bool isImmediate = false);
}
