using Avalonia.Controls;

namespace Scribe.Common.Services;

/// <summary>
/// Interface for modal windows.
/// </summary>
public interface IModal
{
  /// <summary>
  /// The parent window of the modal.
  /// </summary>
  Window Owner { get; }
}
