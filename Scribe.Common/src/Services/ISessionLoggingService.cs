namespace Scribe.Common.Services;

/// <summary>
/// Service for writing the current Scribe version info and arguments to a file.
/// </summary>
public interface ISessionLoggingService
{
  /// <summary>
  /// The name of the folder for session logs.
  /// </summary>
  public const string SessionsFolder = "session-logs";
  
  /// <summary>
  /// Flag to indicates if logging should happen.
  /// </summary>
  bool IsEnabled { get; set; }

  /// <summary>
  /// Append text to the current session log, if any.
  /// </summary>
  void Add(string message);

  /// <summary>
  /// Deletes the current session log.
  /// </summary>
  void DeleteSessionLog();

  /// <summary>
  /// Attempts to read the current session log.
  /// </summary>
  bool TryGetSessionLog(out string log);
}
