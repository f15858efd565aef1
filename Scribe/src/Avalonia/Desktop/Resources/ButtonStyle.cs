namespace Scribe.Avalonia.Desktop.Resources;

/// <summary>
/// The role of a button, which picks its style class.
/// </summary>
public enum ButtonStyle
{
    Primary,
    Secondary,
    Danger,
    Ghost
}
