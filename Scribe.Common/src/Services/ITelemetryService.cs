using System.Collections.Generic;

namespace Scribe.Common.Services;

/// <summary>
/// Service for providing session tracking and identification telemetry for users.
/// </summary>
public interface ITelemetryService
{
  /// <summary>
  /// Gets the string representation of the current command line arguments.
  /// </summary>
  string FormatCommandLineArguments(string[] args);

  /// <summary>
  /// Logs a message to the console and to any receivers available.
  /// </summary>
  /// <param name="data">Dictionary of keys and values to label telemetry properties.</param>
  /// <param name="dataContract">Object with named public properties to be labeled as telemetry properties.</param>
  void Log(string message, Dictionary<string, object> data = null, object dataContract = null);
  
  /// <summary>
  /// Logs an analytical interaction.
  /// </summary>
  void LogInteraction(string interaction, Dictionary<string, string> data = null);

  /// <summary>
  /// Sets a variable to be passed as a property with each Log and LogInteraction call.
  /// </summary>
  void SetGlobalVariable(string key, object value);
}
