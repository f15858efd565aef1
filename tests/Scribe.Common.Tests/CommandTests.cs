using System.Text.Json.Nodes;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Providers;
using Scribe.Common.Services;
using Scribe.Common.Utilities;

namespace Scribe.Common.Tests;

public class CommandTests : TestBase
{
    [Fact]
    public void DeepLinkBecomesCommandWithSettingsApart()
    {
        Assert.True(ExternalCommandUtilities.TryGetCommand(["--launched-at-login", "selvorio://Update-Application/?silent&t=abc&backendurl=http%3A%2F%2Fhost%2Fapi%2F&note=a+b"], out var command));

        Assert.Equal("update-application", command.Name);
        Assert.Equal(new Dictionary<string, string> { ["silent"] = "true", ["note"] = "a b" }, command.Payload!.Deserialize<Dictionary<string, string>>());
        Assert.Equal("abc", command.SettingParameters["t"]);
        Assert.Equal("http://host/api/", command.SettingParameters["backendurl"]);
    }

    [Fact]
    public void UnknownDeepLinkPathStartsAndLegacyTerminateIsKept()
    {
        Assert.True(ExternalCommandUtilities.TryGetCommand(["selvorio://open?taskId=7"], out var start));
        Assert.Equal("start", start.Name);
        Assert.Equal("7", start.SettingParameters["taskId"]);

        Assert.True(ExternalCommandUtilities.TryGetCommand(["TERMINATE"], out var terminate));
        Assert.Equal("terminate", terminate.Name);

        Assert.False(ExternalCommandUtilities.TryGetCommand(["--launched-by-keep-alive"], out _));
    }

    [Fact]
    public void FlagCommandsSkipBadEntries()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var commands = ExternalCommandUtilities.GetFlagCommands("""
            {"requests":[
              {"id":"a","name":"refresh-entitlements","expires_at":"2026-05-01T13:00:00Z","parameters":{"reason":"seat added","count":2}},
              {"id":"b","name":"start","expires_at":"2026-05-01T11:00:00Z"},
              {"id":"c","name":"start","expires_at":"2026-06-01T11:00:00Z"},
              {"name":"start","expires_at":"2026-05-01T13:00:00Z"},
              {"id":"d","name":"start","expires_at":"soon"},
              {"id":"e","name":"start","expires_at":"2026-05-01T13:00:00Z","parameters":[1]}
            ]}
            """, now);

        var command = Assert.Single(commands);
        Assert.Equal("a", command.Id);
        Assert.Equal(new DateTime(2026, 5, 1, 13, 0, 0, DateTimeKind.Utc), command.ExpiresAt);
        Assert.Equal("{\"reason\":\"seat added\",\"count\":\"2\"}", command.Payload);
        Assert.Empty(ExternalCommandUtilities.GetFlagCommands("{not json", now));
    }

    [Fact]
    public async Task RemoteFlagsPublishChangesAndEachCommandOnce()
    {
        await SignInAsync();
        Backend.State.Flags["prod"] = JsonNode.Parse($$$"""
            {"voice_transcription_multilingual":true,
             "desktop_client_control":{"token_refresh_interval_minutes":5},
             "desktop_external_commands":{"requests":[{"id":"{{{Guid.NewGuid()}}}","name":"start","expires_at":"{{{DateTime.UtcNow.AddHours(1):O}}}"}]}}
            """)!.AsObject();
        var flags = new List<string>();
        var commands = new List<ExternalCommand>();
        EventAggregator.Instance.Subscribe<FlagChangedEvent>(e => flags.Add(e.Property));
        EventAggregator.Instance.Subscribe<ExternalCommandReceivedEvent>(e => commands.Add(e.Command));
        using var service = new LaunchDarklyFlagManagerService(Timeout.InfiniteTimeSpan);
        ApplicationManager.FlagManagerService = service;

        await service.RefreshEnvironmentAsync();
        await service.RefreshEnvironmentAsync();

        Assert.Equal([nameof(LaunchDarklyFlagManagerService.IsMultiLingualVoiceTranscriptionEnabled), nameof(LaunchDarklyFlagManagerService.ClientControl)], flags);
        Assert.True(ApplicationState.IsMultiLingualVoiceTranscriptionEnabled);
        Assert.Equal(TimeSpan.FromMinutes(5), ApplicationState.ClientControl.TokenRefreshInterval);
        Assert.Equal("start", Assert.Single(commands).Name);
    }

    [Fact]
    public async Task CommandsWaitForTheirHandlerRunInOrderAndAreKeptInTheHistory()
    {
        using var service = new ExternalCommandService();
        var runs = new List<string>();
        var stillPendingAtResult = new List<string>();
        Action<ExternalCommandEvent> onResult = e =>
        {
            if (e.Result != null && service.GetPendingCommands().Any(i => i.Command.Id == e.Command.Id)) stillPendingAtResult.Add(e.Command.Id);
        };
        EventAggregator.Instance.Subscribe(onResult);
        var first = new ExternalCommand("start", DateTime.UtcNow, id: "1");
        var held = service.Enqueue(first);

        Assert.Equal(ExternalCommandPendingState.Held, Assert.Single(service.GetPendingCommands()).State);

        service.Register("start", async command =>
        {
            runs.Add(command.Id);
            await Task.Delay(50);
            return ExternalCommandResult.Succeeded();
        });
        var second = await service.Enqueue(new ExternalCommand("start", DateTime.UtcNow, id: "2"));

        Assert.Equal(ExternalCommandOutcome.Succeeded, (await held).Outcome);
        Assert.Equal(ExternalCommandOutcome.Succeeded, second.Outcome);
        Assert.Equal(["1", "2"], runs);
        EventAggregator.Instance.Unsubscribe(onResult);
        Assert.Empty(stillPendingAtResult);
        Assert.Equal(ExternalCommandOutcome.Cancelled, (await service.Enqueue(first)).Outcome);

        var history = new ExternalCommandHistory().GetEntries();
        Assert.Equal(["1", "2"], history.OrderBy(i => i.StartedAt).Select(i => i.Command.Id));
        Assert.All(history, i => Assert.Equal(ExternalCommandOutcome.Succeeded, i.Outcome));
        Assert.Equal("2", service.GetHistory()[0].Command.Id);
    }

    [Fact]
    public async Task FailedRefreshWithAUserFailsAndHeartbeatRules()
    {
        Settings.Instance.User = new User { Email = "someone@example.test" };
        var handler = new RefreshEntitlementsCommandHandler(() => throw new HttpRequestException("offline"), () => true);

        Assert.Equal(ExternalCommandOutcome.Failed, (await handler.ExecuteAsync(new ExternalCommand("refresh-entitlements", DateTime.UtcNow))).Outcome);

        var requested = new DateTime(2026, 5, 1, 10, 0, 0);
        Assert.True(RefreshEntitlementsCommandHandler.ShouldSendRequestedHeartbeat(true, null, requested));
        Assert.False(RefreshEntitlementsCommandHandler.ShouldSendRequestedHeartbeat(true, requested.AddMinutes(5), requested));
        Assert.False(RefreshEntitlementsCommandHandler.ShouldSendRequestedHeartbeat(false, null, requested));
    }
}
