using System.Windows.Input;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Resources;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Avalonia.Desktop.ViewModels.Windows;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// The recording of a guide from the main window: what to capture, the linked task, then the
/// recording with its mini controls and boundary while the main window steps aside. When the
/// recording ends the main window comes back and tells how the upload went, with a retry when it
/// failed.
/// </summary>
public class RecordingControlsViewModel : ParentViewModel, IDisposable
{
    private bool isStarting;
    private ToastViewModel? uploadToast;

    public RecordingControlsViewModel(ShellViewModel parent) : base(parent)
    {
        NewRecordingCommand = ReactiveCommand.CreateFromTask(() => StartCapturing(default, default, null));
        EventAggregator.Instance.Subscribe<ManualScribeCaptureStateChangedEvent>(OnManualScribeCaptureStateChangedEvent);
    }

    public MiniCaptureControlsViewModel? MiniCaptureControls { get; private set; }

    public ICommand NewRecordingCommand { get; }

    public RecordingBoundaryViewModel? RecordingBoundary { get; private set; }

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<ManualScribeCaptureStateChangedEvent>(OnManualScribeCaptureStateChangedEvent);
        MiniCaptureControls?.Close();
        RecordingBoundary?.Close();
    }

    /// <summary>
    /// Asks what to capture and, when a task is linked, whether to use it, then starts recording:
    /// into the web app's Scribe when scribeId is given (before recordBeforeActionId when that is
    /// given), into the saved Scribe when one is given, else into a new one.
    /// </summary>
    public async Task StartCapturing(Guid scribeId, Guid recordBeforeActionId, Common.Models.WebAPI.Scribe.Scribe? scribe)
    {
        var service = ApplicationManager.ManualScribeCaptureService;

        if (service == null || service.IsRunning || isStarting)
        {
            return;
        }

        isStarting = true;

        try
        {
            using var captureOptions = new CaptureOptionsViewModel(Parent);

            if (!await captureOptions.Show() || captureOptions.SelectedCaptureSource is not { } source)
            {
                return;
            }

            if (!string.IsNullOrEmpty(Settings.Instance.TaskID))
            {
                using var confirmTask = new ConfirmTaskViewModel(Parent);

                if (!await confirmTask.Show())
                {
                    return;
                }
            }

            var isTranscribingAudio = ApplicationManager.AudioCaptureService != null && ApplicationManager.TranscriptionService != null;

            // The bar and the boundary come first, so they follow the recording from its start.
            RemoveUploadToast();
            RecordingBoundary = new RecordingBoundaryViewModel(source);
            RecordingBoundary.WindowClosed += (_, _) => RecordingBoundary = null;
            MiniCaptureControls = new MiniCaptureControlsViewModel(this, source, captureOptions.SelectedCaptureSourceIcon, isTranscribingAudio);
            MiniCaptureControls.WindowClosed += (_, _) => MiniCaptureControls = null;
            RecordingBoundary.Show();
            MiniCaptureControls.Show();
            service.Start(new ScribeBuilderOptions
            {
                CaptureSource = source,
                IsTranscribingAudio = isTranscribingAudio,
                RecordBeforeActionID = recordBeforeActionId == Guid.Empty ? null : recordBeforeActionId,
                RecoveredScribe = scribe,
                ScribeID = scribeId == Guid.Empty ? null : scribeId
            });

            if (service.IsRunning)
            {
                Parent.HideWindow();
            }
            else
            {
                MiniCaptureControls?.Close();
                RecordingBoundary?.Close();
            }
        }
        finally
        {
            isStarting = false;
        }
    }

    /// <summary>
    /// The main window returns once the recording ends: while the guide uploads, then with how it
    /// went. A failed upload offers to try again (the guide stays saved either way).
    /// </summary>
    private void OnManualScribeCaptureStateChangedEvent(ManualScribeCaptureStateChangedEvent args)
    {
        Dispatcher.UIThread.Post(() =>
        {
            MiniCaptureControls?.Revalidate();

            switch (args.New)
            {
                case ScribeCaptureState.Stopping when ApplicationManager.ManualScribeCaptureService?.Scribe?.ActionCount > 0:
                    ShowUploadToast(UserInterfaceType.Info, "Uploading your Scribe…");
                    break;
                case ScribeCaptureState.Idle when args.Old == ScribeCaptureState.Stopping && uploadToast != null:
                    ShowUploadToast(UserInterfaceType.Success, "Your Scribe was uploaded.", TimeSpan.FromSeconds(8));
                    break;
                case ScribeCaptureState.Idle:
                    Parent.Restore();
                    break;
                case ScribeCaptureState.Errored:
                    ShowUploadToast(UserInterfaceType.Error, "Your Scribe could not be uploaded. It is saved on this computer.", null,
                        new ToastAction { Label = TranslationService.Instance.GetTranslatedValue("Try again"), Style = ButtonStyle.Primary, Command = ReactiveCommand.CreateFromTask(() => ApplicationManager.ManualScribeCaptureService!.RetryPost()) });
                    break;
            }
        });
    }

    private void RemoveUploadToast()
    {
        if (uploadToast != null)
        {
            Parent.RemoveToast(uploadToast);
            uploadToast = null;
        }
    }

    private void ShowUploadToast(UserInterfaceType type, string title, TimeSpan? duration = null, params ToastAction[] actions)
    {
        RemoveUploadToast();
        uploadToast = new ToastViewModel(type) { Title = TranslationService.Instance.GetTranslatedValue(title), Actions = actions, Duration = duration };
        Parent.AddToast(uploadToast);
        Parent.Restore();
    }
}
