using Avalonia.Controls;

namespace Scribe.Avalonia.Desktop.Windows;

/// <summary>
/// The frame of a dialog: its title, its content and its toasts.
/// </summary>
public partial class ModalWindow : Window
{
    public ModalWindow()
    {
        InitializeComponent();
    }

    public bool IsResizeable
    {
        get => CanResize;
        set => CanResize = value;
    }

    public Control? ModalContent
    {
        get => Body.Content as Control;
        set => Body.Content = value;
    }
}
