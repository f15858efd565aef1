/*
 * Avalonia user control whose code-behind only builds its markup-defined content.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Scribe.Avalonia.Desktop.DevTools.Views;

public partial class WorkflowMappingView : UserControl
{
    /// <summary>
    /// InitializeComponent must run first, before the control's named elements exist.
    /// </summary>
    public WorkflowMappingView() => this.InitializeComponent();
}
