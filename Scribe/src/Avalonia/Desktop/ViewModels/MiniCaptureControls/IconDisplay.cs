namespace Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

/// <summary>
/// The icon a button of the mini capture controls shows.
/// </summary>
public enum IconDisplay
{
    CompleteIcon,
    PauseIcon,
    ResumeIcon,
    DeleteIcon,
    LivePreviewIcon,
    MicrophoneOnIcon,
    MicrophoneOffIcon
}
