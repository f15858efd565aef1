using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views;

/// <summary>
/// The connectivity and limited-installation banners, each expandable.
/// </summary>
public partial class WarningsView : UserControl
{
    public WarningsView()
    {
        InitializeComponent();
    }
}
