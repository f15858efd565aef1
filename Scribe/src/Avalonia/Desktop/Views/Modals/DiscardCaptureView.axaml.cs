using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// Asks whether to discard the recording.
/// </summary>
public partial class DiscardCaptureView : UserControl
{
    public DiscardCaptureView()
    {
        InitializeComponent();
    }
}
