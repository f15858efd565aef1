using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

public partial class StepLimitReachedView : UserControl
{
    public StepLimitReachedView()
    {
        InitializeComponent();
    }
}
