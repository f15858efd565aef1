using System.Reflection;
using System.Text.Json.Nodes;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.AssemblyAi.Responses;
using Scribe.Common.Models.Capture;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;
using ScribeModel = Scribe.Common.Models.WebAPI.Scribe.Scribe;

namespace Scribe.Common.Tests;

/// <summary>
/// The guide recorder fed through its own entry points, with the platform's screenshots and
/// control labels faked and the stand-in behind the web API. Controls left of x = 1000 are in
/// Notepad; the Scribe app's own windows are right of x = 1800.
/// </summary>
public class ManualCaptureTests : TestBase
{
    /// <summary>
    /// Kept as fields because the tests change what they report (the focused field, the paused
    /// flag) after the service has been started with them.
    /// </summary>
    private readonly Controls controls = new();
    private readonly Microphone microphone = new();
    /// <summary>
    /// Every helper advances this clock, so input timestamps only ever increase; the gap passed in
    /// decides whether two inputs can merge into one step.
    /// </summary>
    private long clock = 1_000_000;

    public ManualCaptureTests()
    {
        // Installed before any Start so the capture service picks up these fakes and not the
        // platform ones.
        ApplicationManager.ControlCaptureService = controls;
        ApplicationManager.AudioCaptureService = microphone;
        ApplicationManager.ScreenCaptureService = new Screenshots();
    }

    [Fact]
    public async Task InputBecomesStepsWithNarrationAndIsPostedWithItsScreenshots()
    {
        await SignInAsync();
        var service = Start(isTranscribingAudio: true);

        // Published before the first click, with the session ID the service gave the microphone;
        // only the final word "open" ends up on that click, while "the" is not final and is
        // dropped.
        EventAggregator.Instance.Publish(new TranscriptionReceivedEvent(new TranscriptionResponse { Words = [Word("open", 0, true), Word("the", 300, false)] }, 5000, microphone.SessionID));
        await Click(service, 100, 100);
        // Only 200 ms and a couple of pixels after the previous click, so both are asserted as one
        // step with a click count of 2.
        await Click(service, 102, 101, later: 200);
        controls.Focus("Name", isPassword: false);
        await Type(service, "ab");
        // Typed into the same field as "ab", so it joins the same sequence and is asserted as
        // "abc".
        await Type(service, "c");
        controls.Focus("Password", isPassword: true);
        // The password field gets its own sequence, and its text is shown and posted only as "••".
        await Type(service, "pw");
        // Asserted below as "Ctrl+S", a combination step rather than part of the typing.
        await service.OnKeyPressed(new KeyboardEvent { Key = "S", Modifiers = KeyboardEventModifiers.WindowsModifiers(false, true, false, false), Timestamp = clock += 1000 });
        await service.OnMouseScrolled(new MouseEvent(300, 300, MouseButton.Middle, clock += 1000), -1);
        // Same point and 300 ms after the first scroll, so the two merge into one step: -1 + -2
        // gives (0, -3).
        await service.OnMouseScrolled(new MouseEvent(300, 300, MouseButton.Middle, clock += 300), -2);
        // x = 1900 lies in the Scribe app's own window, so this step carries the Scribe label.
        await Click(service, 1900, 10);

        var scribe = service.Scribe;
        Assert.Equal([ActionKind.MouseClickAction, ActionKind.KeyboardSequenceAction, ActionKind.KeyboardSequenceAction, ActionKind.KeyboardCombinationAction, ActionKind.ScrollAction, ActionKind.MouseClickAction], scribe.Actions.Select(i => i.Kind));
        var click = (MouseAction)scribe.Actions[0];
        Assert.Equal((2u, "Button 100", "Notepad"), (click.ClickCount, click.TargetText, click.ApplicationName));
        Assert.Equal(["open"], click.Words.Select(i => i.Text));
        Assert.Equal("abc", string.Concat(((KeyboardSequenceAction)scribe.Actions[1]).KeyboardEvents.Select(i => i.AsText)));
        Assert.Equal("••", string.Concat(((KeyboardSequenceAction)scribe.Actions[2]).KeyboardEvents.Select(i => i.AsText)));
        Assert.Equal("Ctrl+S", ((KeyboardCombinationAction)scribe.Actions[3]).KeyboardEvents[0].AsText);
        Assert.Equal(new Point(0, -3), ((ScrollAction)scribe.Actions[4]).ScrollPosition);
        Assert.True(scribe.Actions[5].ContainsScribeLabel);

        // The click on the app's own stop button is the last step; Stop drops it.
        await service.Stop();

        Assert.Equal(ScribeCaptureState.Idle, service.State);
        // The temporary folder for the guide is gone once it has been posted.
        Assert.False(Directory.Exists(ManualScribeCaptureService.TemporaryStoragePath + "/" + scribe.ID));
        var posted = Backend.State.Received["scribes"].Single(i => (string)i["id"]! == scribe.ID.ToString());
        var actions = posted["actions"]!.AsArray();
        // Six steps were recorded and the click on the app's own button is dropped, leaving 5.
        Assert.Equal(5, actions.Count);
        // Notepad is the only outside app used, so the guide is named after it.
        Assert.Equal("Notepad Workflow", (string)posted["name"]!);
        Assert.Equal("••", string.Concat(actions[2]!["keyboard_events"]!.AsArray().Select(i => (string)i!["text"]!)));
        var screenshot = (string)actions[0]!["screenshot"]!;
        Assert.StartsWith(Backend.Url + "api/screenshots/", screenshot);
        // The stored upload must hold the same bytes the fake screenshot produced at (100, 100).
        Assert.Equal(Screenshots.Png(100, 100), Backend.State.Storage["screenshots/" + screenshot.Split('/')[^1]]);
    }

    [Fact]
    public async Task TheStepLimitPausesTheRecordingWithACutoff()
    {
        var service = Start();

        // One click more than the limit. The coordinates change with i and each click is 1000 ms
        // apart, so no two clicks merge into one step.
        for (var i = 0; i < IScribeCaptureService.MaximumScreenshots + 1; i++)
        {
            await Click(service, 10 + i * 3 % 900, 10 + i * 7 % 900, later: 1000);
        }

        Assert.Equal(IScribeCaptureService.MaximumScreenshots, service.Scribe.ActionCount);
        Assert.True(service.Scribe.EndedWithCutoff);
        Assert.Equal(ScribeCaptureState.Paused, service.State);
        // Once the cutoff has been reached, Resume leaves the recording paused.
        service.Resume();
        Assert.Equal(ScribeCaptureState.Paused, service.State);
    }

    [Fact]
    public async Task APausedRecordingTakesNoStepsUntilItResumes()
    {
        var states = new List<ScribeCaptureState>();
        EventAggregator.Instance.Subscribe<ManualScribeCaptureStateChangedEvent>(e => states.Add(e.New));
        // Installed before Start so the service subscribes to it; the click after Resume comes
        // through the hook instead of a direct call.
        var hook = new Hook();
        ApplicationManager.InputHookService = hook;
        var service = Start(isTranscribingAudio: true);

        service.Pause();
        // Both of these inputs arrive while paused and must leave no step.
        await Click(service, 10, 10);
        await Type(service, "x");
        Assert.True(microphone.IsPaused);
        service.Resume();
        hook.Press(new MouseEvent(10, 10, MouseButton.Left, clock += 1000));
        // Press returns nothing to await, so the step is waited for by polling.
        await WaitUntil(() => service.Scribe.ActionCount == 1);

        Assert.False(microphone.IsPaused);
        Assert.Equal([ScribeCaptureState.Recording, ScribeCaptureState.Paused, ScribeCaptureState.Recording], states);
        // Pausing and resuming must not start the hook a second time; Cancel then stops it once,
        // bringing the count to 0.
        Assert.Equal(1, hook.Starts);
        service.Cancel();
        Assert.Equal(0, hook.Starts);
    }

    [Fact]
    public async Task AnUnfinishedGuideIsKeptOnDiskAndContinuedAfterARestart()
    {
        var first = Start();
        await Click(first, 100, 100);
        await Type(first, "hi");
        var id = first.Scribe.ID;
        // Disposed without Stop, so the guide stays on disk as unfinished.
        first.Dispose();
        await SignInAsync();

        // A new service instance, so the guide can only come from temporary storage.
        var service = new ManualScribeCaptureService { UploadTimeout = TimeSpan.FromSeconds(5) };
        ApplicationManager.ManualScribeCaptureService = service;
        var saved = service.GetIncompleteScribeFromTemporaryStorage();

        Assert.Equal(id, saved.ID);
        // The two typed letters were merged into a single sequence step.
        Assert.Equal([ActionKind.MouseClickAction, ActionKind.KeyboardSequenceAction], saved.Actions.Select(i => i.Kind));
        Assert.Equal(Screenshots.Png(100, 100), saved.Actions[0].RawScreenshot);
        // Continuing keeps the saved ID; the post holds the two saved steps plus the new click,
        // while the click on the app's own button is dropped.
        service.Start(new ScribeBuilderOptions { CaptureSource = new ScreenCaptureSource(null), RecoveredScribe = saved });
        await Click(service, 200, 200);
        await Click(service, 1900, 10);
        await service.Stop();

        var posted = Backend.State.Received["scribes"].Single(i => (string)i["id"]! == id.ToString());
        Assert.Equal(3, posted["actions"]!.AsArray().Count);
        // Screenshots of the saved steps are uploaded on posting as well.
        Assert.All(posted["actions"]!.AsArray(), i => Assert.StartsWith(Backend.Url, (string)i!["screenshot"]!));
        Assert.Null(service.GetIncompleteScribeFromTemporaryStorage());
    }

    [Fact]
    public async Task APostThatFailsOnceIsSentAgain()
    {
        await SignInAsync();
        // Only the first post fails; Single shows the retry posted the guide exactly once.
        ApplicationManager.ScribeWebAPIService = FlakyWebAPI.Wrap(ApplicationManager.ScribeWebAPIService!, failures: 1);
        var service = Start();
        await Click(service, 100, 100);
        await Click(service, 1900, 10);

        await service.Stop();

        Assert.Equal(ScribeCaptureState.Idle, service.State);
        Assert.Single(Backend.State.Received["scribes"], i => (string)i["id"]! == service.Scribe.ID.ToString());
    }

    [Fact]
    public async Task APostThatKeepsFailingLeavesTheGuideOnDiskUntilItIsRetried()
    {
        await SignInAsync();
        var api = ApplicationManager.ScribeWebAPIService!;
        // Never succeeds in practice, so Posts shows the service gives up after three attempts.
        ApplicationManager.ScribeWebAPIService = FlakyWebAPI.Wrap(api, failures: int.MaxValue);
        var service = Start();
        await Click(service, 100, 100);
        await Click(service, 1900, 10);

        await service.Stop();

        Assert.Equal(ScribeCaptureState.Errored, service.State);
        Assert.Equal(3, FlakyWebAPI.Posts);
        Assert.Equal(service.Scribe.ID, service.GetIncompleteScribeFromTemporaryStorage().ID);

        // With the real web API back in place, a retry posts the guide and clears it from disk.
        ApplicationManager.ScribeWebAPIService = api;
        await service.RetryPost();

        Assert.Equal(ScribeCaptureState.Idle, service.State);
        Assert.Contains(Backend.State.Received["scribes"], i => (string)i["id"]! == service.Scribe.ID.ToString());
        Assert.Null(service.GetIncompleteScribeFromTemporaryStorage());
    }

    [Fact]
    public async Task AScreenshotThatCannotUploadKeepsTheGuideFromBeingPosted()
    {
        var service = Start();
        await Click(service, 100, 100);
        await Click(service, 1900, 10);

        await service.Stop();

        Assert.Equal(ScribeCaptureState.Errored, service.State);
        Assert.Equal(ScreenshotUploadStatus.Error, service.Scribe.Actions[0].ScreenshotUploadStatus);
        Assert.NotNull(service.Scribe.Actions[0].RawScreenshot);
    }

    [Fact]
    public async Task InputOutsideTheApplicationIsIgnoredAndDiscardingForgetsTheGuide()
    {
        // Only points inside the 500 × 500 window are captured; the click at x = 700 falls outside
        // it.
        var service = Start(new ApplicationCaptureSource(new Window(new Rectangle(0, 0, 500, 500))));
        await Click(service, 100, 100);
        await Click(service, 700, 100);
        Assert.Single(service.Scribe.Actions);

        service.Cancel();

        Assert.Equal(ScribeCaptureState.Idle, service.State);
        Assert.Null(service.GetIncompleteScribeFromTemporaryStorage());
        // Stop after Cancel must post nothing; the ContainsKey check covers the case where nothing
        // has been posted at all.
        await service.Stop();
        Assert.False(Backend.State.Received.ContainsKey("scribes") && Backend.State.Received["scribes"].Any(i => (string)i["id"]! == service.Scribe.ID.ToString()));
    }

    private ManualScribeCaptureService Start(CaptureSource? source = null, bool isTranscribingAudio = false)
    {
        // A short retry delay keeps the failing-post tests fast.
        var service = new ManualScribeCaptureService { RetryDelay = TimeSpan.FromMilliseconds(10), UploadTimeout = TimeSpan.FromSeconds(5) };
        ApplicationManager.ManualScribeCaptureService = service;
        service.Start(new ScribeBuilderOptions { CaptureSource = source ?? new ScreenCaptureSource(null), IsTranscribingAudio = isTranscribingAudio });

        return service;
    }

    /// <summary>
    /// The 1000 ms default keeps clicks far enough apart that they never merge into a double click.
    /// </summary>
    private Task Click(ManualScribeCaptureService service, int x, int y, int later = 1000) =>
        service.OnMouseClicked(new MouseEvent(x, y, MouseButton.Left, clock += later));

    private async Task Type(ManualScribeCaptureService service, string text)
    {
        foreach (var character in text)
        {
            // Key is the upper-case letter and Text the character typed, 100 ms apart.
            await service.OnKeyPressed(new KeyboardEvent { Key = character.ToString().ToUpperInvariant(), Text = character.ToString(), Timestamp = clock += 100 });
        }
    }

    private static TranscriptionWord Word(string text, int start, bool isFinal) => new() { Text = text, Start = start, End = start + 200, WordIsFinal = isFinal };

    /// <summary>
    /// Controls under a point and the focused field: Notepad left of x = 1000, the Scribe app's
    /// window right of x = 1800.
    /// </summary>
    private sealed class Controls : IControlCaptureService
    {
        public ControlContext FocusedControlContext { get; private set; } = new();

        public void BeginClick(long clickTimestamp) { }

        /// <summary>
        /// The label carries x, so a test can tell which click a step came from.
        /// </summary>
        public ControlContext CaptureControlContext(CaptureSource captureSource, Point point, bool captureLabel) => new()
        {
            ApplicationBundle = point.X > 1800 ? "scribe" : "notepad",
            ApplicationName = point.X > 1800 ? "Scribe" : "Notepad",
            Label = $"Button {point.X}",
            WindowName = "Notes"
        };

        public void Dispose() { }

        public void Focus(string field, bool isPassword) => FocusedControlContext = new ControlContext
        {
            ApplicationBundle = "notepad",
            ApplicationName = "Notepad",
            ControlBounds = new Rectangle(100, 200, 300, 20),
            IsPassword = isPassword,
            Label = field,
            WindowName = "Notes"
        };

        public void InvalidateFocusedControlContext() { }

        public bool IsBrowser(string applicationBundle) => false;

        public string ResolveWindowNameForCapture(CaptureSource captureSource, Point point) => "Notes";

        public Task StartFocusTracking(CaptureSource captureSource, Func<string, bool> isApplicationCaptured = null) => Task.CompletedTask;

        public void StopFocusTracking() { }
    }

    /// <summary>
    /// Fails the first posts of guides with an error that may be retried; everything else goes to
    /// the real web API.
    /// </summary>
    public class FlakyWebAPI : DispatchProxy
    {
        private IScribeWebAPIService inner;
        private int failures;

        public static int Posts { get; private set; }

        public static IScribeWebAPIService Wrap(IScribeWebAPIService inner, int failures)
        {
            var proxy = Create<IScribeWebAPIService, FlakyWebAPI>();
            ((FlakyWebAPI)(object)proxy).inner = inner;
            ((FlakyWebAPI)(object)proxy).failures = failures;
            // Posts is static, so it is reset for every new wrap.
            Posts = 0;

            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Only guide posts are counted and can fail; every other call goes to the inner
            // service.
            if (method!.Name == nameof(IScribeWebAPIService.PostScribe))
            {
                Posts++;

                // Post-decrement: with failures = 1 only the first call fails.
                if (failures-- > 0)
                {
                    return Task.FromResult(Result<bool>.Failure(Error.FromString("The connection was reset.")));
                }
            }

            return method.Invoke(inner, args);
        }
    }

    private sealed class Hook : IInputHookService
    {
        /// <summary>
        /// Only MousePressed keeps subscribers; the other events ignore them.
        /// </summary>
        public event Action<KeyboardEvent>? KeyPressed { add { } remove { } }
        public event Action<MouseEvent>? MouseMoved { add { } remove { } }
        public event Action<MouseEvent>? MousePressed;
        public event Action<MouseEvent, int>? MouseScrolled { add { } remove { } }
        public int Starts { get; private set; }
        public void Dispose() { }
        public void Press(MouseEvent mouseEvent) => MousePressed?.Invoke(mouseEvent);
        /// <summary>
        /// Starts counts net starts, so it is back to 0 after a matching Stop.
        /// </summary>
        public void Start() => Starts++;
        public void Stop() => Starts--;
    }

    private sealed class Microphone : IAudioCaptureService
    {
        public bool IsCapturing { get; private set; }
        public bool IsMuted => false;
        public bool IsPaused { get; private set; }
        public Guid SessionID { get; private set; }
        public void Mute() { }
        public void Pause() => IsPaused = true;
        public void Resume() => IsPaused = false;
        public void Start(Guid sessionID) => (SessionID, IsCapturing) = (sessionID, true);
        public void Stop() => IsCapturing = false;
        public void Unmute() { }
    }

    /// <summary>
    /// A screenshot whose bytes name the point it was taken at.
    /// </summary>
    private sealed class Screenshots : IScreenCaptureService
    {
        /// <summary>
        /// Only x % 256 and y % 256 are kept, so points 256 apart give the same bytes.
        /// </summary>
        public static byte[] Png(int x, int y) => [0x89, (byte)'P', (byte)'N', (byte)'G', (byte)(x % 256), (byte)(y % 256)];

        public (byte[] Screenshot, Rectangle Bounds) GetImmediateScreenshot(Point point, CaptureSource captureSource, long timestamp, bool isDownscaled) =>
            (Png(point.X, point.Y), new Rectangle(0, 0, 1920, 1080));
    }

    private sealed class Window(Rectangle bounds) : IApplicationAbstraction
    {
        public Rectangle Bounds => bounds;
        public byte[] Icon => [];
        public bool IsMaximized => false;
        public bool IsMinimized => false;
        public string Name => "Notepad";
        public void Dispose() { }
        public bool IsInBounds(Point point) => bounds.Contains(point);
    }
}
