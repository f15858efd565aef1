using Avalonia.Controls;
using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Avalonia.Desktop.ViewModels.MiniCaptureControls;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Avalonia.Desktop.ViewModels.Windows;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.Capture;
using Scribe.Common.Services;

namespace Scribe.Tests;

/// <summary>
/// Recording a guide from the main window as the user does it, with the capture service of
/// Scribe.Common behind it, two application windows (Notepad left, Chrome right) and fake
/// screenshots, control labels and microphone; the guide goes to the stand-in.
/// </summary>
public class RecordingTests : TestBase
{
    private readonly Microphone microphone = new();

    public RecordingTests()
    {
        ApplicationManager.PlatformSystemService = new Platform();
        ApplicationManager.ScreenCaptureService = new Screenshots();
        ApplicationManager.ControlCaptureService = new Controls();
        ApplicationManager.ManualScribeCaptureService = new ManualScribeCaptureService();
    }

    [Fact]
    public void ANewRecordingGoesFromTheOptionsThroughTheTaskAndTheBarToThePostedGuide()
    {
        Ui(async () =>
        {
            StartShell();
            await SignInAsync(AddUser());
            Settings.Instance.TaskID = "task-9";
            ViewModel.RecordingControls!.NewRecordingCommand.Execute(null);

            var options = await ModalAsync<CaptureOptionsViewModel>();
            Assert.True(Assert.Single(options.ScreenSources).IsSelected);
            Assert.Equal(["Notepad", "Chrome"], options.ApplicationSources.Select(i => i.Title));
            options.FilterText = "  note";
            var notepad = Assert.Single(options.FilteredApplicationSources);
            notepad.IsSelected = true;
            Assert.False(options.ScreenSources[0].IsSelected);
            notepad.IsSelected = false;
            Assert.True(notepad.IsSelected);
            options.StartCaptureCommand.Execute(null);
            (await ModalAsync<ConfirmTaskViewModel>()).UseTaskCommand.Execute(null);

            var service = (ManualScribeCaptureService)ApplicationManager.ManualScribeCaptureService!;
            await WaitUntil(() => ViewModel.RecordingControls.MiniCaptureControls?.IsVisible == true);
            var bar = ViewModel.RecordingControls.MiniCaptureControls!;
            var boundary = ViewModel.RecordingControls.RecordingBoundary!;
            Assert.Equal(ScribeCaptureState.Recording, service.State);
            Assert.Equal("Notepad", service.CaptureSource.GetName());
            Assert.False(ViewModel.Shell!.IsVisible);
            await WaitUntil(() => boundary.Caption == "Capturing Notepad" && boundary.Window != null && bar.IsShowingLivePreview);

            await service.OnMouseClicked(new MouseEvent(100, 100, MouseButton.Left, SystemService.Instance.CurrentTimestamp));
            await service.OnMouseClicked(new MouseEvent(700, 100, MouseButton.Left, SystemService.Instance.CurrentTimestamp + 1000));
            await service.OnMouseClicked(new MouseEvent(200, 200, MouseButton.Left, SystemService.Instance.CurrentTimestamp + 2000));
            await WaitUntil(() => service.Scribe.ActionCount == 2);
            bar.HideLivePreview();
            Assert.False(bar.IsShowingLivePreview);

            Button(bar, "floating-stop").Execute(null);
            await WaitUntil(() => ViewModel.Shell.IsVisible && ViewModel.Toasts.Any(i => i.Title == "Your Scribe was uploaded."), 10000);
            Assert.Null(ViewModel.RecordingControls.MiniCaptureControls);
            Assert.Null(ViewModel.RecordingControls.RecordingBoundary);
            var posted = Backend.State.Received["scribes"].Single(i => (string)i!["id"]! == service.Scribe.ID.ToString())!;
            Assert.Equal("task-9", (string)posted["task_id"]!);
            Assert.Equal("Button 100", (string)Assert.Single(posted["actions"]!.AsArray())!["target_text"]!);
        });
    }

    [Fact]
    public void TheBarAndTheBoundaryFollowPauseMuteAndDiscard()
    {
        Ui(async () =>
        {
            ApplicationManager.AudioCaptureService = microphone;
            ApplicationManager.TranscriptionService = new Transcription();
            var (service, bar, boundary) = await StartRecordingAsync();
            var pause = (ToggleableMiniCaptureButtonViewModel)bar.MiniCaptureButtons[1];
            var microphoneButton = bar.MiniCaptureButtons.OfType<MicrophoneMiniCaptureButtonViewModel>().Single();
            Assert.True(microphone.IsMuted);
            Assert.Equal(IconDisplay.MicrophoneOffIcon, microphoneButton.IconDisplay);

            pause.Command!.Execute(null);
            await WaitUntil(() => boundary.Caption == "Paused");
            Assert.Equal((ScribeCaptureState.Paused, IconDisplay.ResumeIcon), (service.State, pause.IconDisplay));
            Assert.True(bar.IsPaused);
            pause.Command.Execute(null);
            await WaitUntil(() => boundary.Caption == "Capturing Notepad" && pause.IconDisplay == IconDisplay.PauseIcon);

            // Unmuted with a broken transcription connection: the reconnect question comes up.
            microphoneButton.Command!.Execute(null);
            Assert.Equal(IconDisplay.MicrophoneOnIcon, microphoneButton.IconDisplay);
            (await ModalAsync<TranscriptionServiceReconnectViewModel>()).MuteCommand.Execute(null);
            await WaitUntil(() => microphone.IsMuted && microphoneButton.IconDisplay == IconDisplay.MicrophoneOffIcon);

            bar.DiscardCapture();
            (await ModalAsync<DiscardCaptureViewModel>()).CancelCommand.Execute(null);
            await WaitUntil(() => !ApplicationManager.DialogService.Windows.Any(i => i.DataContext is DiscardCaptureViewModel));
            Assert.Equal(ScribeCaptureState.Recording, service.State);
            bar.DiscardCapture();
            (await ModalAsync<DiscardCaptureViewModel>()).ConfirmCommand.Execute(null);
            await WaitUntil(() => service.State == ScribeCaptureState.Idle && ViewModel.RecordingControls.MiniCaptureControls == null && ViewModel.RecordingControls.RecordingBoundary == null);
            Assert.True(bar.IsWindowClosed && boundary.IsWindowClosed);
            Assert.Null(service.GetIncompleteScribeFromTemporaryStorage());
            Assert.True(ViewModel.Shell!.IsVisible);
        });
    }

    [Fact]
    public void TheStepLimitFinishesTheRecording()
    {
        Ui(async () =>
        {
            var (service, _, _) = await StartRecordingAsync();

            for (var i = 0; i < IScribeCaptureService.MaximumScreenshots; i++)
            {
                await service.OnMouseClicked(new MouseEvent(10 + i, 10 + i, MouseButton.Left, SystemService.Instance.CurrentTimestamp + i * 1000));
            }

            (await ModalAsync<StepLimitReachedViewModel>()).ConfirmCommand.Execute(null);
            await WaitUntil(() => service.State is ScribeCaptureState.Errored && ViewModel.RecordingControls!.MiniCaptureControls == null, 10000);
            Assert.True(service.Scribe.EndedWithCutoff);
        });
    }

    [Fact]
    public void AGuideThatCouldNotBeUploadedIsSentAgainFromTheToast()
    {
        Ui(async () =>
        {
            var (service, bar, _) = await StartRecordingAsync();
            await service.OnMouseClicked(new MouseEvent(100, 100, MouseButton.Left, SystemService.Instance.CurrentTimestamp));
            await service.OnMouseClicked(new MouseEvent(110, 300, MouseButton.Left, SystemService.Instance.CurrentTimestamp + 1000));

            bar.StopCapturing();
            await WaitUntil(() => ViewModel.Toasts.Any(i => i.HasActions), 10000);
            Assert.Equal(ScribeCaptureState.Errored, service.State);

            await SignInAsync(AddUser());
            ViewModel.Toasts.Single(i => i.HasActions).Actions[0].Command!.Execute(null);
            await WaitUntil(() => ViewModel.Toasts.Any(i => i.Title == "Your Scribe was uploaded."), 10000);
            Assert.Contains(Backend.State.Received["scribes"], i => (string)i!["id"]! == service.Scribe.ID.ToString());
        });
    }

    [Fact]
    public void AContinueRecordingLinkRecordsIntoTheWebAppsScribe()
    {
        Ui(async () =>
        {
            StartShell();
            await SignInAsync(AddUser());
            var scribeID = Guid.NewGuid();
            var beforeID = Guid.NewGuid();
            var command = RunCommandAsync($"selvorio://continue-recording?scribeId={scribeID}&recordBeforeActionId={beforeID}&backendurl={Uri.EscapeDataString(Backend.Url + "api/")}&frontendurl={Uri.EscapeDataString(Backend.Url)}&authurl={Uri.EscapeDataString(Backend.Url + "auth/")}");

            (await ModalAsync<ContinueCaptureViewModel>()).StartCaptureCommand.Execute(null);
            (await ModalAsync<CaptureOptionsViewModel>()).StartCaptureCommand.Execute(null);
            await command;
            await WaitUntil(() => ApplicationManager.ManualScribeCaptureService!.State == ScribeCaptureState.Recording);

            var scribe = ApplicationManager.ManualScribeCaptureService!.Scribe;
            Assert.Equal((scribeID, beforeID, false), (scribe.ID, scribe.InsertBeforeActionID, scribe.CreateWithId));
            Assert.Equal(ScribeCaptureState.Recording, ApplicationManager.ManualScribeCaptureService.State);
        });
    }

    private static System.Windows.Input.ICommand Button(MiniCaptureControlsViewModel bar, string automationId) =>
        bar.MiniCaptureButtons.OfType<MiniCaptureButtonViewModel>().Single(i => i.AutomationId == automationId).Command!;

    /// <summary>
    /// Starts recording Notepad from the main window, with no one signed in.
    /// </summary>
    private async Task<(ManualScribeCaptureService Service, MiniCaptureControlsViewModel Bar, RecordingBoundaryViewModel Boundary)> StartRecordingAsync()
    {
        StartShell();
        ViewModel.RecordingControls!.NewRecordingCommand.Execute(null);
        var options = await ModalAsync<CaptureOptionsViewModel>();
        options.ApplicationSources[0].IsSelected = true;
        options.StartCaptureCommand.Execute(null);
        await WaitUntil(() => ApplicationManager.ManualScribeCaptureService!.State == ScribeCaptureState.Recording && ViewModel.RecordingControls.MiniCaptureControls?.IsVisible == true);

        return ((ManualScribeCaptureService)ApplicationManager.ManualScribeCaptureService!, ViewModel.RecordingControls.MiniCaptureControls!, ViewModel.RecordingControls.RecordingBoundary!);
    }

    private sealed class Application(string name, Rectangle bounds) : IApplicationAbstraction
    {
        public Rectangle Bounds => bounds;
        public byte[] Icon => Png;
        public bool IsMaximized => false;
        public bool IsMinimized => false;
        public string Name => name;
        public void Dispose() { }
        public bool IsInBounds(Point point) => bounds.Contains(point);
    }

    private sealed class Controls : IControlCaptureService
    {
        public ControlContext FocusedControlContext => new();
        public void BeginClick(long clickTimestamp) { }
        public ControlContext CaptureControlContext(CaptureSource captureSource, Point point, bool captureLabel) => new() { ApplicationName = "Notepad", Label = $"Button {point.X}", WindowName = "Notes" };
        public void Dispose() { }
        public void InvalidateFocusedControlContext() { }
        public bool IsBrowser(string applicationBundle) => false;
        public string ResolveWindowNameForCapture(CaptureSource captureSource, Point point) => "Notes";
        public Task StartFocusTracking(CaptureSource captureSource, Func<string, bool> isApplicationCaptured = null) => Task.CompletedTask;
        public void StopFocusTracking() { }
    }

    private sealed class Microphone : IAudioCaptureService
    {
        public bool IsCapturing { get; private set; }
        public bool IsMuted { get; private set; }
        public bool IsPaused { get; private set; }
        public void Mute() => SetMuted(true);
        public void Pause() => IsPaused = true;
        public void Resume() => IsPaused = false;
        public void Start(Guid sessionID) => IsCapturing = true;
        public void Stop() => IsCapturing = false;
        public void Unmute() => SetMuted(false);

        private void SetMuted(bool isMuted)
        {
            IsMuted = isMuted;
            EventAggregator.Instance.Publish(new AudioMutedChangedEvent(isMuted));
        }
    }

    private sealed class Platform : IPlatformSystemService
    {
        public Guid? MachineId => null;
        public List<IApplicationAbstraction> GetApplications() => [new Application("Notepad", new Rectangle(0, 0, 600, 400)), new Application("Chrome", new Rectangle(600, 0, 600, 400))];
        public TaskbarPosition GetTaskbarPosition() => default;
        public void SetClipboardText(string text) { }
        public void ShowTrayNotification(string title, string text) { }
    }

    private sealed class Screenshots : IScreenCaptureService
    {
        public (byte[] Screenshot, Rectangle Bounds) GetImmediateScreenshot(Point point, CaptureSource captureSource, long timestamp, bool isDownscaled) =>
            (Png, captureSource.GetBounds());
    }

    /// <summary>
    /// A transcription whose connection failed.
    /// </summary>
    private sealed class Transcription : ITranscriptionService
    {
        public bool? ConnectionErrored => true;
        public TranscriptionAPIState State => TranscriptionAPIState.Idle;
        public void Cancel() { }
        public void Dispose() { }
        public Task RestartTranscription() => Task.CompletedTask;
        public Task StartTranscription(Guid audioSessionID) => Task.CompletedTask;
        public Task StopTranscription(bool isImmediate = false) => Task.CompletedTask;
    }
}
