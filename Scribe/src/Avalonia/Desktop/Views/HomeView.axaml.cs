using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views;

/// <summary>
/// The signed-in home screen: what keeps the user from recording, the actions and the warnings.
/// </summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
