namespace Scribe.Common.Services;

/// <summary>
/// Service for managing Scribe's keep alive behavior.
///
/// Where available and supported, keeps the application running in the background even
/// when there is no main window.
/// </summary>
public interface IKeepAliveService
{
  /// <summary>
  /// The argument used for keep alive launches.
  /// </summary>
  public const string LaunchArgument = "--launched-by-keep-alive";

  /// <summary>
  /// True if keep alive behavior is currently registered, false otherwise.
  /// </summary>
  bool IsRegistered { get; }

  /// <summary>
  /// True if ShouldAbandonLaunch was called from a keep alive launch.
  /// </summary>
  bool ShouldAbandonLaunch { get; }

  /// <summary>
  /// Clears the update hold.
  /// </summary>
  void ClearUpdateHold();

  /// <summary>
  /// Delays termination of the app, typically done for an upcoming update.
  /// </summary>
  void HoldForUpdate();
  
  /// <summary>
  /// True if the passed in command line arguments are from a keep alive launch.
  /// </summary>
  bool IsKeepAliveLaunch(string[] arguments);

  /// <summary>
  /// Registers for all the platform specific requirements.
  /// </summary>
  void Register();

  /// <summary>
  /// Removes for all the platform specific requirements.
  /// </summary>
  void Remove();
}
