using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Scribe.Common.Models;
using Scribe.Common.Models.AgenticCaptureWebAPI;
using Scribe.Common.Models.AgenticCaptureWebAPI.Actions;
using Scribe.Common.Models.AgenticCaptureWebAPI.Responses;
using Scribe.Common.Models.Capture;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Services;

namespace Scribe.Common.Tests;

public class AgenticCaptureTests : TestBase
{
    [Fact]
    public async Task BundleIsPresignedUploadedByteForByteAndNotSentTwice()
    {
        await SignInAsync();
        using var api = new ScribeAgenticCaptureWebAPIService();
        var bundle = ActionBundle.Create([AgenticCaptureAction.From(Click("Chrome", 1_700_000_000_123))!, AgenticCaptureAction.From(Typing("abc", 1_700_000_001_000))!], ActionBundle.FlushReasonInterval, DateTime.UtcNow);

        var presign = await api.FetchBundleUploadUrl(bundle);
        Assert.Equal(BundlePresignResponse.StatusUploadRequired, presign.Value.Status);
        Assert.True((await api.PutBundle(bundle, presign.Value)).IsSuccessful);

        var stored = Backend.State.Storage[$"bundles/{bundle.BundleID}"];
        Assert.Equal(bundle.Content, stored);
        Assert.Equal(bundle.ContentSHA256, Convert.ToBase64String(SHA256.HashData(stored)));
        var content = JsonNode.Parse(stored)!;
        Assert.Equal(2, (int)content["bundle"]!["action_count"]!);
        Assert.Equal("left", (string)content["actions"]![0]!["action_data"]!["button"]!);
        Assert.Equal("MouseClickAction", (string)content["actions"]![0]!["action_data"]!["kind"]!);
        Assert.Equal(["a", "b", "c"], content["actions"]![1]!["action_data"]!["keys"]!.AsArray().Select(i => (string)i!));
        Assert.Equal(7, Guid.Parse(bundle.BundleID).Version);

        Assert.Equal(BundlePresignResponse.StatusAlreadyUploaded, (await api.FetchBundleUploadUrl(bundle)).Value.Status);
    }

    [Fact]
    public async Task UploadServiceSyncsPreferencesQueuesAndUploadsBundles()
    {
        var user = await SignInAsync(AddUser("workflow-mapping"));
        Backend.State.Users[user.ID].Preferences = JsonNode.Parse($$$"""
            {"consent_status":10,"discovery_mode":20,"is_feature_active_for_user":true,"is_paused":false,"is_sps_enabled_for_optimize":false,
             "allowed_items":[{"app_tag":{"id":"{{{Guid.NewGuid()}}}","name":"Chrome","desktop_patterns":["google llc__chrome"]}}]}
            """)!.AsObject();
        ApplicationManager.ScribeAgenticCaptureWebAPIService = new ScribeAgenticCaptureWebAPIService();
        using var service = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = service;

        service.Add(Click("Chrome", 1));
        Assert.Equal(1, service.DiscardedActions);

        await service.RefreshAsync();
        Assert.True(ApplicationState.BackgroundCapture.IsVisible);
        Assert.True(service.IsCapturingActions);
        Assert.Equal("Chrome", Assert.Single(Settings.Instance.AgenticCaptureSettings.AppTags).Name);

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        service.Add(Click("Google Chrome", now));
        service.Add(Typing("hello", now + 10));
        Assert.Equal(2, service.PendingUploadActionCount);

        var before = Backend.State.Storage.Keys.ToList();
        Assert.True(await service.FlushAsync());
        Assert.Equal(0, service.PendingUploadActionCount);
        Assert.Equal((1, 2), service.GetAndResetHeartbeatCounters());
        var bundle = JsonNode.Parse(Backend.State.Storage[Assert.Single(Backend.State.Storage.Keys.Except(before))])!;
        Assert.Equal(2, bundle["actions"]!.AsArray().Count);
        Assert.Equal(Settings.Instance.AgenticCaptureSettings.AppTags[0].ID.ToString(), (string)bundle["actions"]![0]!["action_data"]!["app_tag_uuid"]!);
    }

    [Fact]
    public async Task FailedUploadsStayQueuedOnDiskAndBackOff()
    {
        var user = await SignInAsync(AddUser("workflow-mapping"));
        Backend.State.Users[user.ID].Preferences = new JsonObject { ["consent_status"] = 10, ["discovery_mode"] = 30, ["is_feature_active_for_user"] = true };
        var uploader = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        ApplicationManager.AgenticCaptureUploadService = uploader;
        await uploader.RefreshAsync();
        uploader.Add(Click("Chrome", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        Settings.Instance.SingleTenantUrls!.AgenticCaptureUrl = "http://127.0.0.1:9/agents/";
        ApplicationManager.ScribeAgenticCaptureWebAPIService = new ScribeAgenticCaptureWebAPIService();

        Assert.False(await uploader.FlushAsync());
        Assert.Equal(1, uploader.PendingUploadDiskActionCount);
        uploader.Dispose();

        Settings.Instance.SingleTenantUrls.AgenticCaptureUrl = Backend.Url + "agents/";
        using var restarted = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        Assert.Equal(1, restarted.PendingUploadActionCount);
        Assert.True(await restarted.FlushAsync());
        Assert.Equal(0, restarted.PendingUploadDiskActionCount);
    }

    private static MouseAction Click(string application, long timestamp) => new()
    {
        ApplicationBundle = "Google LLC__chrome",
        ApplicationName = application,
        Button = MouseButton.Left,
        Description = "Click Search",
        EndTimestamp = timestamp,
        Position = new Point(10, 20),
        RawScreenshot = [1, 2, 3],
        ScreenshotBounds = new Rectangle(0, 0, 800, 600),
        StartTimestamp = timestamp,
        TargetText = "Search"
    };

    private static KeyboardSequenceAction Typing(string text, long timestamp) => new()
    {
        ApplicationBundle = "Google LLC__chrome",
        EndTimestamp = timestamp,
        KeyboardEvents = text.Select(i => new KeyboardEvent { Key = i.ToString().ToUpperInvariant(), Text = i.ToString(), Timestamp = timestamp }).ToList(),
        StartTimestamp = timestamp
    };
}
