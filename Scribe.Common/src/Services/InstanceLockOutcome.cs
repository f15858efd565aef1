namespace Scribe.Common.Services;

/// <summary>
/// The outcome of an attempt to take the single instance lock.
/// </summary>
public enum InstanceLockOutcome
{
  /// <summary>
  /// This process now holds the single instance lock.
  /// </summary>
  Acquired,
  /// <summary>
  /// Another process already holds the lock.
  /// </summary>
  Held,
  /// <summary>
  /// The lock could not be reached or opened.
  /// </summary>
  Inaccessible,
  /// <summary>
  /// The attempt to take the lock failed.
  /// </summary>
  Failed
}
