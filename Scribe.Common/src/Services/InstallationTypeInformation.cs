namespace Scribe.Common.Services;

/// <summary>
/// The installation type of the runtime environment.
/// </summary>
public enum InstallationTypeInformation
{
  /// <summary>
  /// Installed for the current user only.
  /// </summary>
  User,
  /// <summary>
  /// Installed for all users by an administrator.
  /// </summary>
  Administrator
}
