using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// What to capture: the screens and the application windows, each with a preview, a filter over
/// the windows and the button that starts the capture.
/// </summary>
public partial class CaptureOptionsView : UserControl
{
    public CaptureOptionsView()
    {
        InitializeComponent();
    }
}
