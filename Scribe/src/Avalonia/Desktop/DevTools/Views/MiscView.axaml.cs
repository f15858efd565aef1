using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class MiscView : UserControl
{
    public MiscView() => InitializeComponent();
}
