/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class ExternalCommandHistoryView : UserControl
{
    /// <summary>
    /// Builds the control's visual tree from that markup during construction.
    /// </summary>
    public ExternalCommandHistoryView() => AvaloniaXamlLoader.Load(this);
}
