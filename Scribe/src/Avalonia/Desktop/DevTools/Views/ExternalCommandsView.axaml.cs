/*
 * Code-behind for a user control whose content is defined in XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class ExternalCommandsView : UserControl
{
  /// <summary>
  /// Populates this control from its matching XAML markup when constructed.
  /// </summary>
  public ExternalCommandsView() => AvaloniaXamlLoader.Load(this);
}
