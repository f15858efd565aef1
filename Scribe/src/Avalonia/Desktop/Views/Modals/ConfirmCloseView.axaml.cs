using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// Asks whether to quit while a recording runs.
/// </summary>
public partial class ConfirmCloseView : UserControl
{
    public ConfirmCloseView()
    {
        InitializeComponent();
    }
}
