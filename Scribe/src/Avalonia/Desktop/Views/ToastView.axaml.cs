using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views;

/// <summary>
/// One toast: icon, title, message, actions, footer and its dismiss button.
/// </summary>
public partial class ToastView : UserControl
{
    public ToastView()
    {
        InitializeComponent();
    }
}
