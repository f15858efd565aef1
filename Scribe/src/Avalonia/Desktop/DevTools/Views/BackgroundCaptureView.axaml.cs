using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class BackgroundCaptureView : UserControl
{
    public BackgroundCaptureView() => InitializeComponent();
}
