namespace Scribe.Common.Services;

/// <summary>
/// Service for registering Scribe to launch at user login.
/// </summary>
public interface IStartupService
{
  /// <summary>
  /// The startup identifier for the app.
  /// </summary>
  public const string LoginLaunchArgument = "--launched-at-login";

  /// <summary>
  /// True for greencheck users: Flag stored in the persistent configuration for whether to launch Scribe
  /// at startup.
  ///
  /// True for checkmark users: Read-only flag the app uses to represent whether Scribe is subscribed to
  /// receive login events.
  /// </summary>
  bool IsEnabled { get; set; }

  /// <summary>
  /// Removes a duplicate login item on macOS.
  /// </summary>
  void RemoveDuplicateLoginItem();

  /// <summary>
  /// True if the startup service is asking Scribe to not launch, false otherwise.
  /// </summary>
  bool ShouldRefuseLaunch(string[] arguments);
}
