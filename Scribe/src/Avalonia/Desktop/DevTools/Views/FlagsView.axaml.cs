using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class FlagsView : UserControl
{
    public FlagsView() => InitializeComponent();
}
