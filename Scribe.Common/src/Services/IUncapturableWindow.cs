namespace Scribe.Common.Services;

/// <summary>
/// Interface for windows we want to keep hidden from capture.
/// </summary>
public interface IUncapturableWindow
{
  /// <summary>
  /// True if the window has open menus, false otherwise.
  /// </summary>
  bool HasOpenMenus { get; }
}
