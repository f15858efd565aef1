using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// Reports a problem: its description and the address for the reply, checked as typed.
/// </summary>
public partial class EmailLogsView : UserControl
{
    public EmailLogsView()
    {
        InitializeComponent();
    }
}
