using Scribe.Avalonia.Desktop.Resources;
using System.Windows.Input;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// One button on a toast. The role flags (IsPrimary / IsSecondary / IsDanger / IsGhost)
/// are derived from <see cref="Style"/>.
/// </summary>
public class ToastAction
{
    public ButtonStyle Style { get; init; } = ButtonStyle.Secondary;

    public string Label { get; init; } = null!;
    public ICommand? Command { get; init; }

    public bool IsDanger => this.Style == ButtonStyle.Danger;
    public bool IsGhost => this.Style == ButtonStyle.Ghost;
    public bool IsPrimary => this.Style == ButtonStyle.Primary;
    public bool IsSecondary => this.Style == ButtonStyle.Secondary;
}
