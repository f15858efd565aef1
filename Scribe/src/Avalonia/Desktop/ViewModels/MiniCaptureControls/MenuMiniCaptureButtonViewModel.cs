using System.Collections.Generic;
using ReactiveUI;

namespace Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

/// <summary>
/// A button of the mini capture controls that opens a menu of the given items.
/// </summary>
public class MenuMiniCaptureButtonViewModel : MiniCaptureButtonViewModel
{
    public MenuMiniCaptureButtonViewModel(IconDisplay iconDisplay, List<MenuItemViewModel> menuItems)
    {
        IconDisplay = iconDisplay;
        MenuItems = menuItems;
        // The bar opens the menu when the button is clicked; a command keeps the button enabled.
        Command = ReactiveCommand.Create(() => { });
    }

    public override IconDisplay IconDisplay { get; }

    public IReadOnlyList<MenuItemViewModel> MenuItems { get; }
}
