namespace Scribe.Common.Models;

/// <summary>
/// What a UI-automation hit test found at a point: the control and the window and application
/// around it.
/// </summary>
public class ControlContext
{
    public string? ApplicationBundle { get; init; }
    public string? ApplicationName { get; init; }
    public AssetInformation? AssetInformation { get; init; }
    public BrowserArea BrowserArea { get; init; }
    public string? BrowserUrl { get; init; }
    public Rectangle? ControlBounds { get; init; }
    public string? ControlType { get; init; }
    public bool IsPassword { get; init; }
    public string? Label { get; init; }
    public string? WindowName { get; init; }
}
