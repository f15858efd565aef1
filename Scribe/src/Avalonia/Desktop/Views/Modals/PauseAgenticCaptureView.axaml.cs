/*
 * Code-behind for a user control whose visual tree is loaded from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Scribe.Avalonia.Desktop.Views.Modals;

public partial class PauseAgenticCaptureView : UserControl
{
	public PauseAgenticCaptureView()
	{
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}
}
