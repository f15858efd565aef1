/*
 * Icon choices for menu items, with Default as the zero value.
 */
namespace Scribe.Avalonia.Desktop.ViewModels;

public enum MenuItemIcon
{
    Default = 0,

    CheckMark,

    Lock,
}
