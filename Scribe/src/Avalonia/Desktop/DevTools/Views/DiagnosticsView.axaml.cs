using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView() => InitializeComponent();
}
