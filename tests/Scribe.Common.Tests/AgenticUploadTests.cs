using System.Text.Json.Nodes;
using Scribe.Common.Models;
using Scribe.Common.Models.ClientConfig;
using Scribe.Common.Models.Capture;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;

namespace Scribe.Common.Tests;

/// <summary>
/// The upload service against the stand-in when it refuses, across a restart, and on the paths
/// without bundles.
/// </summary>
public class AgenticUploadTests : TestBase
{
    public override void Dispose()
    {
        Backend.State.IsAgenticCaptureRefused = false;
        base.Dispose();
    }

    [Fact]
    public async Task RefusedUploadBacksOffSurvivesARestartAndUploadsInOrder()
    {
        await StartAsync(new JsonObject());
        ApplicationManager.DevToolsOverrides!.ClientControl = new ClientControlOverrideConfig { AgenticCaptureUploadBackoffInitialDelay = 1 };
        var uploader = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = uploader;
        await uploader.RefreshAsync();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        uploader.Add(Click(now, "First"));
        uploader.Add(Click(now + 5, "Second"));
        Backend.State.IsAgenticCaptureRefused = true;
        var refused = Backend.State.Received.GetValueOrDefault("refused_agentic_calls")?.Count ?? 0;

        Assert.False(await uploader.FlushAsync());
        Assert.Equal(refused + 1, Backend.State.Received["refused_agentic_calls"].Count);
        Assert.Equal(2, uploader.PendingUploadDiskActionCount);

        // Backing off: the next flush sends nothing.
        Backend.State.IsAgenticCaptureRefused = false;
        Assert.False(await uploader.FlushAsync());
        Assert.Equal(refused + 1, Backend.State.Received["refused_agentic_calls"].Count);
        uploader.Add(Click(now + 10, "Third"));
        uploader.Dispose();

        using var restarted = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        Assert.Equal(3, restarted.PendingUploadActionCount);
        var before = Backend.State.Storage.Keys.ToList();
        Assert.True(await restarted.FlushAsync());
        Assert.Equal(0, restarted.PendingUploadDiskActionCount);
        var actions = JsonNode.Parse(Backend.State.Storage[Assert.Single(Backend.State.Storage.Keys.Except(before))])!["actions"]!.AsArray();
        Assert.Equal(["First", "Second", "Third"], actions.Select(i => (string)i!["action_data"]!["target_text"]!));
    }

    [Fact]
    public async Task WithoutBundlesScreenshotsArePresignedPerActionAndTheActionsStreamed()
    {
        await StartAsync(new JsonObject());
        ApplicationManager.DevToolsOverrides!.ClientControl = new ClientControlOverrideConfig { AgenticCaptureUploadMaxActionsPerBundle = 0 };
        using var uploader = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = uploader;
        await uploader.RefreshAsync();
        var click = Click(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "Search");

        // Without bundles each action is sent as it comes.
        uploader.Add(click);
        await WaitUntil(() => uploader.PendingUploadActionCount == 0);

        var posted = Backend.State.Received["actions"].Last()!;
        Assert.Equal("Search", (string)posted["target_text"]!);
        Assert.Null(posted["screenshot_data_base64"]);
        Assert.Equal(click.RawScreenshot, Backend.State.Storage[$"actions/{posted["id"]}"]);

        // The organization's own (SPS) service takes each action whole.
        await StartAsync(new JsonObject { ["is_sps_enabled_for_optimize"] = true });
        await uploader.RefreshAsync();
        uploader.Add(Click(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "Save"));
        await WaitUntil(() => uploader.PendingUploadActionCount == 0);
        var sps = Backend.State.Received["sps_actions"].Last()!;
        Assert.Equal("Save", (string)sps["action_data"]!["target_text"]!);
        Assert.NotNull(sps["action_data"]!["screenshot_data_base64"]);
    }

    [Fact]
    public async Task StaleAndOverflowingActionsAreDiscardedAndCounted()
    {
        await StartAsync(new JsonObject());
        ApplicationManager.DevToolsOverrides!.ClientControl = new ClientControlOverrideConfig { AgenticCaptureUploadMaxQueueSize = 2 };
        using var uploader = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = uploader;
        await uploader.RefreshAsync();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        uploader.Add(Click(now, "Dropped"));
        uploader.Add(Click(now - (long)TimeSpan.FromHours(2).TotalMilliseconds, "Stale"));
        uploader.Add(Click(now, "Kept"));
        Assert.Equal(1, uploader.DiscardedActions);

        var before = Backend.State.Storage.Keys.ToList();
        Assert.True(await uploader.FlushAsync());
        Assert.Equal(2, uploader.TotalDiscardedActions);
        Assert.Equal((2, 3), uploader.GetAndResetHeartbeatCounters());
        var actions = JsonNode.Parse(Backend.State.Storage[Assert.Single(Backend.State.Storage.Keys.Except(before))])!["actions"]!.AsArray();
        Assert.Equal("Kept", (string)Assert.Single(actions)!["action_data"]!["target_text"]!);
    }

    [Fact]
    public async Task QueuedActionsGoUpOnlyUnderTheirOwnUsersEntitledToken()
    {
        await StartAsync(new JsonObject());
        var owner = Backend.State.Users.Values.Single(i => i.Email == Settings.Instance.User!.Email);
        using var uploader = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = uploader;
        await uploader.RefreshAsync();
        uploader.Add(Click(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "Mine"));
        var before = Backend.State.Storage.Keys.ToList();

        // A token without the entitlement sends nothing.
        owner.Products.Clear();
        Assert.True((await ApplicationManager.ScribeAuthenticationService!.RefreshAccessToken()).IsSuccessful);
        Assert.False(await uploader.FlushAsync());

        // Nor does the next user's token carry them.
        await SignInAsync(AddUser("workflow-mapping"));
        Assert.True(await uploader.FlushAsync());
        Assert.Empty(Backend.State.Storage.Keys.Except(before));

        owner.Products.Add("workflow-mapping");
        await SignInAsync(owner);
        Assert.True(await uploader.FlushAsync());
        var actions = JsonNode.Parse(Backend.State.Storage[Assert.Single(Backend.State.Storage.Keys.Except(before))])!["actions"]!.AsArray();
        Assert.Equal("Mine", (string)Assert.Single(actions)!["action_data"]!["target_text"]!);
    }

    [Fact]
    public async Task ActionsWaitingOnDiskAreKeptForTheRetainmentPeriodUpToTheDiskQueueSize()
    {
        await StartAsync(new JsonObject());
        ApplicationManager.DevToolsOverrides!.ClientControl = new ClientControlOverrideConfig { AgenticCaptureUploadMaxDiskQueueSize = 2, ActionRetainmentPeriod = 60_000 };
        var uploader = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = uploader;
        await uploader.RefreshAsync();
        // Two minutes old: within the queue's age limit, past the retainment period.
        var then = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 120_000;
        uploader.Add(Click(then, "First"));
        uploader.Add(Click(then + 5, "Second"));
        uploader.Add(Click(then + 10, "Third"));
        Backend.State.IsAgenticCaptureRefused = true;

        Assert.False(await uploader.FlushAsync());
        Assert.Equal(2, uploader.PendingUploadDiskActionCount);
        Assert.Equal(1, uploader.TotalDiscardedActions);
        uploader.Dispose();

        Backend.State.IsAgenticCaptureRefused = false;
        using var restarted = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = restarted;
        restarted.Add(Click(then + 15, "Fresh"));
        var before = Backend.State.Storage.Keys.ToList();
        Assert.True(await restarted.FlushAsync());
        var actions = JsonNode.Parse(Backend.State.Storage[Assert.Single(Backend.State.Storage.Keys.Except(before))])!["actions"]!.AsArray();
        Assert.Equal("Fresh", (string)Assert.Single(actions)!["action_data"]!["target_text"]!);
        Assert.Equal(2, restarted.TotalDiscardedActions);
    }

    private static MouseAction Click(long timestamp, string target) => new()
    {
        ApplicationBundle = "Google LLC__chrome",
        ApplicationName = "Google Chrome",
        Button = MouseButton.Left,
        EndTimestamp = timestamp,
        Position = new Point(10, 20),
        RawScreenshot = [9, 8, 7, (byte)target.Length],
        ScreenshotBounds = new Rectangle(0, 0, 800, 600),
        StartTimestamp = timestamp,
        TargetText = target
    };

    /// <summary>
    /// Signs in a user who captures actions in Chrome, with the given preferences on top.
    /// </summary>
    private async Task StartAsync(JsonObject preferences)
    {
        if (Settings.Instance.User == null)
        {
            await SignInAsync(AddUser("workflow-mapping"));
            ApplicationManager.ScribeAgenticCaptureWebAPIService = new ScribeAgenticCaptureWebAPIService();
            ApplicationManager.DevToolsOverrides = new DevToolsOverrides();
        }

        var user = Backend.State.Users.Values.Single(i => i.Email == Settings.Instance.User!.Email);
        user.Preferences = JsonNode.Parse($$$"""
            {"consent_status":10,"discovery_mode":20,"is_feature_active_for_user":true,"is_paused":false,
             "allowed_items":[{"app_tag":{"id":"{{{Guid.NewGuid()}}}","name":"Chrome","desktop_patterns":["google llc__chrome"]}}]}
            """)!.AsObject();

        foreach (var (name, value) in preferences)
        {
            user.Preferences[name] = value?.DeepClone();
        }
    }
}
