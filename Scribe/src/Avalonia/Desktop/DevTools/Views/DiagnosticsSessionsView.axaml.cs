using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class DiagnosticsSessionsView : UserControl
{
    public DiagnosticsSessionsView() => InitializeComponent();
}
