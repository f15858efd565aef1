using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// Asks whether the new recording belongs to the linked task.
/// </summary>
public partial class ConfirmTaskView : UserControl
{
    public ConfirmTaskView()
    {
        InitializeComponent();
    }
}
