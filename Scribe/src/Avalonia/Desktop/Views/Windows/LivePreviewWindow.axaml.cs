using Avalonia.Controls;
using Avalonia.Input;

namespace Scribe.Avalonia.Desktop.Views.Windows;

/// <summary>
/// The live preview of the Scribe being recorded; dragged by its header.
/// </summary>
public partial class LivePreviewWindow : Window
{
    public LivePreviewWindow()
    {
        InitializeComponent();
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
