using Avalonia;
using Avalonia.Controls;
using Scribe.Avalonia.Desktop.ViewModels;

namespace Scribe.Avalonia.Desktop;

/// <summary>
/// The main window: sign-in or home, with the toasts. Closing it hides it while the tray icon
/// can bring it back, and otherwise quits.
/// </summary>
public partial class Shell : Window
{
    public Shell()
    {
        InitializeComponent();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        if (e.IsProgrammatic || e.CloseReason != WindowCloseReason.WindowClosing || DataContext is not ShellViewModel viewModel || viewModel.IsQuitting)
        {
            return;
        }

        e.Cancel = true;

        if (Application.Current is { } application && TrayIcon.GetIcons(application)?.Count > 0 &&
            application.DataContext is ApplicationViewModel { SystemTray.IsTrayVisible: true })
        {
            viewModel.HideWindow();
        }
        else
        {
            viewModel.RequestQuit(this);
        }
    }
}
