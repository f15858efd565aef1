using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals.MacOS;

/// <summary>
/// Asks for the macOS accessibility permission that recording needs.
/// </summary>
public partial class PermissionsView : UserControl
{
    public PermissionsView()
    {
        InitializeComponent();
    }
}
