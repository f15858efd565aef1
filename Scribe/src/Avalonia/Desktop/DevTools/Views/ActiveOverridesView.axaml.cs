using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class ActiveOverridesView : UserControl
{
    public ActiveOverridesView() => InitializeComponent();
}
