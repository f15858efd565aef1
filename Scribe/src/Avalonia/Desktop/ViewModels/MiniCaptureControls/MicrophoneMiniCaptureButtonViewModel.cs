using System;
using Scribe.Common.Events;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;

/// <summary>
/// The microphone button: toggled on while the microphone is heard, when a press mutes it. It
/// also follows mutes made elsewhere, such as from the tray.
/// </summary>
public class MicrophoneMiniCaptureButtonViewModel : ToggleableMiniCaptureButtonViewModel
{
    public MicrophoneMiniCaptureButtonViewModel(
        Func<bool> executeWhenOn,
        Func<bool> executeWhenOff,
        bool isToggledOn,
        string? telemetryEventWhenOn = null,
        string? telemetryEventWhenOff = null)
        : base(executeWhenOn, executeWhenOff, IconDisplay.MicrophoneOnIcon, IconDisplay.MicrophoneOffIcon, isToggledOn, true, telemetryEventWhenOn, telemetryEventWhenOff)
    {
        EventAggregator.Instance.Subscribe<AudioMutedChangedEvent>(OnAudioMutedChanged);
    }

    public override void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<AudioMutedChangedEvent>(OnAudioMutedChanged);
        base.Dispose();
    }

    private void OnAudioMutedChanged(AudioMutedChangedEvent args) =>
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => IsToggledOn = !args.IsMuted);
}
