using System.Text.Json.Nodes;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.Capture;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;

namespace Scribe.Common.Tests;

/// <summary>
/// Workflow mapping's capture fed through the platform contracts: the input hook, the control and
/// the screenshot services, with the upload service and the stand-in behind it. Points left of
/// x = 1000 are in Chrome (approved), the others in Notepad.
/// </summary>
public class BackgroundCaptureTests : TestBase
{
    private readonly FakeInputHook hook = new(false);

    [Fact]
    public async Task ApprovedInputIsBundledAndUploadedWhileOtherAppsAreOnlyCounted()
    {
        var (service, uploader) = await StartAsync();
        var screenshots = 0;
        EventAggregator.Instance.Subscribe<AgenticScreenshotCapturedEvent>(_ => Interlocked.Increment(ref screenshots));
        Assert.Equal(ScribeCaptureState.Recording, service.State);
        Assert.True(hook.IsRunning);

        hook.Click(10, 20);
        hook.Type("h", null);
        hook.Type("i", null);
        hook.Type("C", KeyboardEventModifiers.WindowsModifiers(false, true, false, false));
        hook.Scroll(10, 20, -2);
        hook.Click(1500, 20);
        await WaitUntil(() => service.GetStats().IgnoredActions == 1);

        var stats = service.GetStats();
        Assert.Equal(4, stats.CapturedActions);
        Assert.Equal(["notepad"], stats.IgnoredBundles);
        Assert.Equal(4, screenshots);
        Assert.Equal("notepad", SystemService.Instance.ApplicationCaptureSnapshot!.ApplicationBundle);

        var before = Backend.State.Storage.Keys.ToList();
        Assert.True(await uploader.FlushAsync());
        var actions = JsonNode.Parse(Backend.State.Storage[Assert.Single(Backend.State.Storage.Keys.Except(before))])!["actions"]!.AsArray().Select(i => i!["action_data"]!).ToList();
        Assert.Equal(["MouseClickAction", "KeyboardSequenceAction", "KeyboardCombinationAction", "ScrollAction"], actions.Select(i => (string)i["kind"]!));
        Assert.Equal("Search", (string)actions[0]["target_text"]!);
        Assert.Equal(["h", "i"], actions[1]["keys"]!.AsArray().Select(i => (string)i!));
        Assert.All(actions, i => Assert.Equal(Settings.Instance.AgenticCaptureSettings.AppTags[0].ID.ToString(), (string)i["app_tag_uuid"]!));
        Assert.All(actions, i => Assert.NotNull(i["screenshot_data_base64"]));
    }

    [Fact]
    public async Task UserAndServerPausesHoldTheCaptureUntilResumed()
    {
        var (service, uploader) = await StartAsync();

        Settings.Instance.AgenticCaptureSettings.PausedUntil = DateTime.Now.AddHours(1);
        Assert.Equal(ScribeCaptureState.Paused, service.State);
        Assert.False(hook.IsRunning);
        hook.Click(10, 20);

        Settings.Instance.AgenticCaptureSettings.PausedUntil = null;
        Assert.Equal(ScribeCaptureState.Recording, service.State);
        Assert.Equal(0, service.GetStats().CapturedActions);

        // A pause without end kept by the server, lifted when the user accepts again.
        Assert.True((await ApplicationManager.ScribeWebAPIService!.PauseDiscoverWorkflows(-1)).IsSuccessful);
        await uploader.RefreshAsync();
        Assert.True(ApplicationState.BackgroundCapture.IsPaused);
        Assert.Equal(ScribeCaptureState.Paused, service.State);

        Assert.True((await ApplicationManager.ScribeWebAPIService.UpdateDiscoverWorkflowsConsent(true)).IsSuccessful);
        await uploader.RefreshAsync();
        Assert.Equal(ScribeCaptureState.Recording, service.State);

        Settings.Instance.AgenticCaptureSettings.IsUserEnabled = false;
        Assert.Equal(ScribeCaptureState.Paused, service.State);
        Settings.Instance.AgenticCaptureSettings.IsUserEnabled = true;

        // Process discovery alone takes no actions.
        Backend.State.Users.Values.Single(i => i.Email == Settings.Instance.User!.Email).Preferences["discovery_mode"] = 10;
        await uploader.RefreshAsync();
        Assert.Equal(ScribeCaptureState.Idle, service.State);
        Assert.False(hook.IsRunning);
    }

    [Fact]
    public async Task HeartbeatReportsAndResetsTheCountersAndRegistersTheApplicationsSeen()
    {
        var (service, uploader) = await StartAsync();
        var heartbeats = new List<TelemetryLogEvent>();
        EventAggregator.Instance.Subscribe<TelemetryLogEvent>(e =>
        {
            if (e.Message == "agentic_capture_heartbeat")
            {
                heartbeats.Add(e);
            }
        });
        hook.Click(10, 20);
        hook.Click(1500, 20);
        await WaitUntil(() => service.GetStats().IgnoredActions == 1);

        await service.SendHeartbeat();

        var data = Assert.Single(heartbeats).Data!;
        Assert.Equal((1, 1, 1, 0), ((int)data["captured_actions"], (int)data["ignored_actions"], (int)data["ready_actions"], (int)data["discarded_actions"]));
        Assert.Equal(1, (int)data["pending_actions"]);
        Assert.Equal((0, 0, 0), (service.GetStats().CapturedActions, service.GetStats().IgnoredActions, service.GetStats().IgnoredBundles.Count));
        Assert.Equal((0, 0), uploader.GetAndResetHeartbeatCounters());
        var registered = Backend.State.Received["registered_applications"].Last()!;
        Assert.Equal(["Google LLC__chrome", "notepad"], registered["applications"]!.AsArray().Select(i => (string)i!["bundle"]!).Order());
        Assert.Equal("desktop", (string)registered["source"]!);

        // A refresh-entitlements request older than this heartbeat sends none; a newer one does.
        var sent = service.LastHeartbeatSentAt!.Value;
        var handler = new RefreshEntitlementsCommandHandler(() => Task.FromResult(true), () => true);
        ApplicationManager.BackgroundScribeCaptureService = service;
        await handler.ExecuteAsync(new Models.ExternalCommands.ExternalCommand("refresh-entitlements", sent.AddMinutes(-1)));
        Assert.Equal(sent, service.LastHeartbeatSentAt);
        await handler.ExecuteAsync(new Models.ExternalCommands.ExternalCommand("refresh-entitlements", DateTime.UtcNow.AddSeconds(1)));
        Assert.True(service.LastHeartbeatSentAt > sent);
        Assert.Equal(2, heartbeats.Count);
    }

    [Fact]
    public async Task RefusedHookLeavesTheCaptureErroredAndAUserWithoutEntitlementIdle()
    {
        var refusing = new FakeInputHook(true);
        var (service, _) = await StartAsync(refusing);
        Assert.Equal(ScribeCaptureState.Errored, service.State);
        refusing.Click(10, 20);
        Assert.Equal(ScribeCaptureState.Errored, service.State);
        Assert.Equal(0, service.GetStats().CapturedActions);

        using var withoutHook = new BackgroundScribeCaptureService(null);
        Assert.Equal(ScribeCaptureState.Errored, withoutHook.State);

        await SignInAsync();
        await ((AgenticCaptureUploadService)ApplicationManager.AgenticCaptureUploadService!).RefreshAsync();
        service.UpdateState();
        Assert.Equal(ScribeCaptureState.Idle, service.State);
    }

    [Fact]
    public async Task OverridesShowWorkflowMappingButWithoutTheEntitlementNothingIsCaptured()
    {
        ApplicationManager.DevToolsOverrides = new DevToolsOverrides { IsAgenticCaptureVisible = true, IsAgenticCaptureNotAvailable = false };
        var (service, uploader) = await StartAsync(isEntitled: false);

        Assert.True(ApplicationState.BackgroundCapture.IsVisible);
        Assert.Equal(ScribeCaptureState.Idle, service.State);
        Assert.False(hook.IsRunning);
        uploader.Add(new MouseAction { ApplicationBundle = "Google LLC__chrome", EndTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        Assert.Equal(0, uploader.PendingUploadActionCount);
    }

    /// <summary>
    /// Signs in a user, with the entitlement unless told, whose preferences capture actions in Chrome.
    /// </summary>
    private async Task<(BackgroundScribeCaptureService Service, AgenticCaptureUploadService Uploader)> StartAsync(FakeInputHook? inputHook = null, bool isEntitled = true)
    {
        var user = await SignInAsync(isEntitled ? AddUser("workflow-mapping") : AddUser());
        Backend.State.Users[user.ID].Preferences = JsonNode.Parse($$$"""
            {"consent_status":10,"discovery_mode":20,"is_feature_active_for_user":true,"is_paused":false,
             "allowed_items":[{"app_tag":{"id":"{{{Guid.NewGuid()}}}","name":"Chrome","desktop_patterns":["google llc__chrome"]}}]}
            """)!.AsObject();
        ApplicationManager.ScribeAgenticCaptureWebAPIService = new ScribeAgenticCaptureWebAPIService();
        ApplicationManager.ControlCaptureService = new FakeControls();
        ApplicationManager.ScreenCaptureService = new FakeScreens();
        var uploader = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = uploader;
        ApplicationState.Refresh();
        await uploader.RefreshAsync();
        var service = new BackgroundScribeCaptureService(inputHook ?? hook);
        ApplicationManager.BackgroundScribeCaptureService = service;

        return (service, uploader);
    }

    private sealed class FakeInputHook(bool isRefused) : IInputHookService
    {
        public event Action<KeyboardEvent>? KeyPressed;
        public event Action<MouseEvent>? MouseMoved { add { } remove { } }
        public event Action<MouseEvent>? MousePressed;
        public event Action<MouseEvent, int>? MouseScrolled;

        public bool IsRunning { get; private set; }

        public void Click(int x, int y) => MousePressed?.Invoke(new MouseEvent(x, y, MouseButton.Left, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

        public void Dispose() => Stop();

        public void Start() => IsRunning = !isRefused ? true : throw new UnauthorizedAccessException("hooks are not allowed");

        public void Scroll(int x, int y, int notches) => MouseScrolled?.Invoke(new MouseEvent(x, y, MouseButton.Middle, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), notches);

        public void Stop() => IsRunning = false;

        public void Type(string key, KeyboardEventModifiers? modifiers) =>
            KeyPressed?.Invoke(new KeyboardEvent { Key = key.ToUpperInvariant(), Modifiers = modifiers, Text = modifiers == null ? key : null, Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    private sealed class FakeControls : IControlCaptureService
    {
        private Point focused;

        public ControlContext FocusedControlContext => ContextAt(focused);

        public void BeginClick(long clickTimestamp)
        {
        }

        public ControlContext CaptureControlContext(CaptureSource captureSource, Point point, bool captureLabel) => ContextAt(focused = point);

        public void Dispose()
        {
        }

        public void InvalidateFocusedControlContext()
        {
        }

        public bool IsBrowser(string applicationBundle) => false;

        public string ResolveWindowNameForCapture(CaptureSource captureSource, Point point) => ContextAt(point).WindowName!;

        public Task StartFocusTracking(CaptureSource captureSource, Func<string, bool>? isApplicationCaptured = null) => Task.CompletedTask;

        public void StopFocusTracking()
        {
        }

        private static ControlContext ContextAt(Point point) => point.X < 1000
            ? new ControlContext { ApplicationBundle = "Google LLC__chrome", ApplicationName = "Google Chrome", WindowName = "Search - Chrome", Label = "Search" }
            : new ControlContext { ApplicationBundle = "notepad", ApplicationName = "Notepad", WindowName = "notes.txt" };
    }

    private sealed class FakeScreens : IScreenCaptureService
    {
        public (byte[] Screenshot, Rectangle Bounds) GetImmediateScreenshot(Point point, CaptureSource captureSource, long timestamp, bool isDownscaled) =>
            ([0x89, 0x50, 0x4E, 0x47, (byte)point.X], new Rectangle(0, 0, 1920, 1080));
    }
}
