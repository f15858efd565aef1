namespace Scribe.Common.Services;

/// <summary>
/// The available log levels
/// </summary>
public enum LogLevel
{
  /// <summary>
  /// Declared in order from least to most severe.
  /// </summary>
  Debug,
  Information,
  Warning,
  Error
}
