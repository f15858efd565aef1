using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.DevTools;

/// <summary>
/// The Dev Tools window, one at a time: opening it again brings the open one forward. Closing it
/// disposes its pages.
/// </summary>
public partial class DevToolsWindow : Window
{
    public DevToolsWindow()
    {
        InitializeComponent();
    }

    public static DevToolsWindow? Instance { get; private set; }

    /// <summary>
    /// Opens the window; the main window binds it to its keyboard shortcut.
    /// </summary>
    public static ICommand OpenCommand { get; } = ReactiveCommand.Create(() => { Open(); });

    public static DevToolsWindow Open()
    {
        if (Instance == null)
        {
            var viewModel = new DevToolsViewModel((global::Avalonia.Application.Current as App)?.ApplicationStateService);
            Instance = new DevToolsWindow { DataContext = viewModel };
            Instance.Closed += (_, _) =>
            {
                Instance = null;
                viewModel.Dispose();
            };
            Instance.Show();
        }

        Instance.Activate();

        return Instance;
    }
}
