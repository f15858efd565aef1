using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// Offers to continue the Scribe the web app asked to continue.
/// </summary>
public partial class ContinueCaptureView : UserControl
{
    public ContinueCaptureView()
    {
        InitializeComponent();
    }
}
