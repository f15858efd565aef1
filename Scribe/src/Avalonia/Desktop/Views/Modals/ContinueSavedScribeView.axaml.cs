using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// Offers to continue the unfinished Scribe saved by an earlier run.
/// </summary>
public partial class ContinueSavedScribeView : UserControl
{
    public ContinueSavedScribeView()
    {
        InitializeComponent();
    }
}
