using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;
using Scribe.Avalonia.Desktop.ViewModels.Windows;

namespace Scribe.Avalonia.Desktop.Views.Windows;

/// <summary>
/// The floating bar of a recording: a button for each control, the live-preview menu, and the bar
/// dragged by its background. Closing it from the system (Alt+F4) asks to quit the app.
/// </summary>
public partial class MiniCaptureControlsWindow : Window
{
    private static readonly Dictionary<IconDisplay, string> IconPaths = new()
    {
        [IconDisplay.CompleteIcon] = "M2,0 H10 A2,2 0 0 1 12,2 V10 A2,2 0 0 1 10,12 H2 A2,2 0 0 1 0,10 V2 A2,2 0 0 1 2,0 Z",
        [IconDisplay.PauseIcon] = "M0,0 H4 V12 H0 Z M7,0 H11 V12 H7 Z",
        [IconDisplay.ResumeIcon] = "M0,0 L11,6.5 L0,13 Z",
        [IconDisplay.DeleteIcon] = "M4,0 H8 V1.5 H12 V3 H0 V1.5 H4 Z M1,4 H11 L10,14 H2 Z",
        [IconDisplay.LivePreviewIcon] = "M0,6 C3,0 11,0 14,6 C11,12 3,12 0,6 Z M7,3 A3,3 0 1 0 7.01,3 Z",
        [IconDisplay.MicrophoneOnIcon] = "M3,0 H9 V9 H3 Z M0,7 H1.5 V9 H10.5 V7 H12 V10.5 H6.75 V13 H5.25 V10.5 H0 Z",
        [IconDisplay.MicrophoneOffIcon] = "M3,0 H9 V9 H3 Z M0,7 H1.5 V9 H10.5 V7 H12 V10.5 H6.75 V13 H5.25 V10.5 H0 Z M0,1 L1,0 L13,12 L12,13 Z"
    };

    public MiniCaptureControlsWindow()
    {
        InitializeComponent();
    }

    public static FuncValueConverter<IconDisplay, Geometry?> IconConverter { get; } =
        new(icon => IconPaths.TryGetValue(icon, out var path) ? StreamGeometry.Parse(path) : null);

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        if (!e.IsProgrammatic && DataContext is MiniCaptureControlsViewModel viewModel)
        {
            e.Cancel = true;
            viewModel.RequestApplicationQuit();
        }
    }

    private void OnBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// A menu button opens its menu beside the bar, built from its items as they are now.
    /// </summary>
    private void OnButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: MenuMiniCaptureButtonViewModel menu } button || DataContext is not MiniCaptureControlsViewModel viewModel)
        {
            return;
        }

        var flyout = new MenuFlyout { Placement = PlacementMode.RightEdgeAlignedTop };

        foreach (var item in menu.MenuItems.Where(i => i.IsVisible))
        {
            var menuItem = new MenuItem
            {
                Command = item.Command,
                Header = item.Text,
                Icon = item.IconPath == null ? null : new global::Avalonia.Controls.Shapes.Path { Data = item.IconPath, Fill = Foreground, Width = 10, Height = 10, Stretch = Stretch.Uniform }
            };
            AutomationProperties.SetAutomationId(menuItem, item.AutomationId);
            flyout.Items.Add(menuItem);
        }

        flyout.Opened += (_, _) => viewModel.IsLivePreviewMenuOpen = true;
        flyout.Closed += (_, _) => viewModel.IsLivePreviewMenuOpen = false;
        flyout.ShowAt(button);
    }
}
