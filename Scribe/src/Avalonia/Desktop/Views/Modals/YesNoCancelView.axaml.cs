using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Views.Modals;

/// <summary>
/// A question with Yes, No and, when asked for, Cancel.
/// </summary>
public partial class YesNoCancelView : UserControl
{
    public YesNoCancelView()
    {
        InitializeComponent();
    }
}
