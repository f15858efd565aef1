using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Views.Modals;
using Scribe.Common;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

/// <summary>
/// Shown while the microphone is on and the transcription connection failed: reconnect (true),
/// or mute and record without narration (false).
/// </summary>
public class TranscriptionServiceReconnectViewModel : ModalViewModel<TranscriptionServiceReconnectView>
{
    public TranscriptionServiceReconnectViewModel(ShellViewModel? parent, Window? owner = null) : base(parent, owner)
    {
        ReconnectCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            Close(true);
            await (ApplicationManager.TranscriptionService?.RestartTranscription() ?? Task.CompletedTask);
        });
        MuteCommand = ReactiveCommand.Create(() =>
        {
            ApplicationManager.AudioCaptureService?.Mute();
            Close(false);
        });
    }

    public override bool AutoFitHeight => true;

    public ICommand MuteCommand { get; }

    public ICommand ReconnectCommand { get; }
}
