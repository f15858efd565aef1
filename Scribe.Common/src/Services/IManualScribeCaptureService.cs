using System;
using System.Threading.Tasks;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Scribe;

namespace Scribe.Common.Services;

/// <summary>
/// Service for managing the recording of Scribes using direct manual input
/// from the user to create steps.
/// </summary>
public interface IManualScribeCaptureService : IScribeCaptureService, IDisposable
{
  /// <summary>
  /// Set to true when the Scribe is being saved to persistent storage..
  /// </summary>
  bool IsPersistingToStorage { get; set; }
  
  /// <summary>
  /// True if there is an audio transcription currently in progress.
  /// </summary>
  bool IsTranscribingAudio { get; }
  
  /// <summary>
  /// Time the user was last active. Null if no Scribe is recording.
  /// </summary>
  long? LastActive { get; }
  
  /// <summary>
  /// An instance of the Scribe being captured.
  /// </summary>
  Models.WebAPI.Scribe.Scribe Scribe { get; set; }
  
  /// <summary>
  /// Adds a new instruction to the Scribe from the user's next actions.
  /// </summary>
  void AddInstructionAction();

  /// <summary>
  /// Gets the most recent incomplete Scribe from temporary storage.
  /// </summary>
  Models.WebAPI.Scribe.Scribe GetIncompleteScribeFromTemporaryStorage();

  /// <summary>
  /// Removes the temporary scribe instance from temporary storage. 
  /// </summary>
  void PurgeTemporaryScribe(Models.WebAPI.Scribe.Scribe scribe);

  /// <summary>
  /// Removes the Scribe from any temporary storage.
  /// </summary>
  void PurgeTemporaryStorage();
  
  /// <summary>
  /// Retries uploading the screenshots captured.
  /// </summary>
  Task RetryPost();

  /// <summary>
  /// Saves an in-progress capture to temporary storage in the form of a databse.
  /// </summary>
  void SaveScribeToTemporaryStorage();

  /// <summary>
  /// Starts a recording with the provided configuration.
  /// </summary>
  void Start(ScribeBuilderOptions options);

  /// <summary>
  /// Updates the time the user was last active.
  /// </summary>
  void UpdateLastActive();
}
