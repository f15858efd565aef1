using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

public partial class TranscriptionServiceReconnectView : UserControl
{
    public TranscriptionServiceReconnectView()
    {
        InitializeComponent();
    }
}
