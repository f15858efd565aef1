/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop;

public partial class AgenticCaptureSettingsView : UserControl
{
    public AgenticCaptureSettingsView()
    {
        InitializeComponent();
    }
}
