using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Scribe.Common.Services;

/// <summary>
/// The interface for the dialog service.
/// </summary>
public interface IDialogService
{
  /// <summary>
  /// The total number of windows.
  /// </summary>
  int WindowCount { get; }
  
  /// <summary>
  /// The windows that are currently open.
  /// </summary>
  IReadOnlyList<Window> Windows { get; }
  
  /// <summary>
  /// Shows a window that is not modal.
  /// </summary>
  /// <returns>True if the window needed to be created (was not shown)</returns>
  bool Show(IWindow window);

  /// <summary>
  /// Shows a modal window.
  /// </summary>
  /// <param name="isNonBlocking">When this is true, show the modal but return immediately</param>
  /// <returns>True if the modal closed with a successful outcome, or false if it closed otherwise</returns>
  Task<bool> ShowModal(IModal modal, bool isNonBlocking = false, bool isCenteredOnScreen = false);

  /// <summary>
  /// Shows a modal window with a configurable size.
  /// </summary>
  /// <param name="width">Optional window width hint; when null, the modal's natural width is used</param>
  /// <param name="height">Optional window height hint; when null, the modal's natural height is used</param>
  /// <param name="isNonBlocking">When this is true, show the modal but return immediately</param>
  /// <returns>True if the modal closed with a successful outcome, or false if it closed otherwise</returns>
  Task<bool> ShowResizeableModal(IModal modal, int? width = null, int? height = null, bool isNonBlocking = false, bool isCenteredOnScreen = false);
}
