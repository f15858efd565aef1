using System.Net;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;

namespace Scribe.Common.Tests;

public class ReportTests : TestBase
{
    [Fact]
    public async Task SessionLogIsUploadedThenEmailedOnceTheUploadIsRefused()
    {
        var user = await SignInAsync();
        ApplicationManager.PlatformSystemService = new Machine();
        var sessionLog = new SessionLoggingService();
        LoggingService.Instance.SessionLoggingService = sessionLog;
        LoggingService.Instance.Warning("Something to report.");
        // Detached before reading, so the report holds only the warning above.
        LoggingService.Instance.SessionLoggingService = null;
        Assert.True(sessionLog.TryGetSessionLog(out var log));
        // Each entry ends with the level in brackets followed by the message.
        Assert.EndsWith("[Warning] Something to report.", log);

        // Sent with the default organization policy, under which the log is uploaded.
        var uploaded = await SessionLogReportService.Instance.SendAsync(log, user.Email, "It froze.");

        Assert.True(uploaded.IsSuccessful);
        var upload = Backend.State.Received["session_logs"].Last();
        Assert.Equal(user.Email, (string)upload["received_from"]!);
        Assert.Contains("Something to report.", (string)upload["logs"]!);
        Assert.Contains("=== Diagnostics digest", (string)upload["logs"]!);
        Assert.Equal("user", (string)upload["metadata"]!["trigger"]!);

        // Once the organization policy disallows uploads, the same report goes out by email
        // instead.
        Backend.State.OrganizationPolicies[Settings.Instance.User!.ActiveOrganization!.ID] = new() { ["session_log_upload_allowed"] = false };
        var emailed = await SessionLogReportService.Instance.SendAsync(log, user.Email, "Still frozen.");

        Assert.True(emailed.IsSuccessful);
        Assert.Equal("Still frozen.", (string)Backend.State.Received["emailed_session_logs"].Last()["metadata"]!["description"]!);
    }

    [Fact]
    public async Task RemoteReportRequestIsHonouredOnce()
    {
        var user = await SignInAsync();
        ApplicationManager.PlatformSystemService = new Machine();
        ApplicationManager.DevToolsOverrides = new DevToolsOverrides();
        var sessionLog = new SessionLoggingService();
        LoggingService.Instance.SessionLoggingService = sessionLog;
        sessionLog.Add("Session started.");
        var before = Backend.State.Received.GetValueOrDefault("session_logs")?.Count ?? 0;
        // The report service is shared, so the last honored request left by another test is
        // cleared first.
        SessionLogReportService.Instance.ForgetLastHonored();

        ApplicationManager.DevToolsOverrides.ClientControl.Diagnostics.ReportRequestedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await SessionLogReportService.Instance.HonorRemoteRequestAsync();
        // The second call sees the same request time and must not upload again.
        await SessionLogReportService.Instance.HonorRemoteRequestAsync();
        LoggingService.Instance.SessionLoggingService = null;

        Assert.Equal(before + 1, Backend.State.Received["session_logs"].Count);
        Assert.Equal("remote", (string)Backend.State.Received["session_logs"].Last()["metadata"]!["trigger"]!);
        Assert.Equal(ApplicationState.ClientControl.DiagnosticsReportRequestedAt, SessionLogReportService.Instance.LastHonored);
    }

    [Fact]
    public void ReportRules()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // The request time is "now" in Unix seconds.
        var requested = (long)(now - DateTime.UnixEpoch).TotalSeconds;

        // A request newer than the last honored one is honored; an equal one is not.
        Assert.True(SessionLogReportService.ShouldHonor(requested - 60, requested - 120, now, TimeSpan.FromHours(24)));
        Assert.False(SessionLogReportService.ShouldHonor(requested - 60, requested - 60, now, TimeSpan.FromHours(24)));
        // 90,000 s is 25 hours, older than the 24-hour window.
        Assert.False(SessionLogReportService.IsLiveRequest(requested - 90_000, now, TimeSpan.FromHours(24)));
        // An empty organization ID prevents uploads even when a token is present.
        Assert.False(SessionLogReportService.CanUpload("token", Guid.Empty));
        // A retryable error does not fall back to email.
        Assert.False(SessionLogReportService.ShouldFallBackToEmail(Error.FromString("offline")));
        Assert.True(Error.FromString("offline").IsRetryable);
    }

    [Fact]
    public async Task ServerErrorsAreRetryableAndHonourRetryAfter()
    {
        using var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
        var receivedAt = DateTimeOffset.UtcNow;

        var error = Error.FromHttpResponseMessage(response, receivedAt);

        Assert.True(error.IsRetryable);
        // The deadline is the time of receipt plus the Retry-After value of 30 s.
        Assert.Equal(receivedAt.AddSeconds(30), error.RetryAfterDeadline);
        Assert.False(SessionLogReportService.ShouldFallBackToEmail(error));

        Settings.Instance.SingleTenantUrls = new(Backend.Url + "api/", Backend.Url, null);
        // No sign-in, so the server answers 401, which is not retryable.
        var refused = await new ScribeWebAPIService(false).FetchUser();
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Error!.StatusCode);
        Assert.False(refused.Error.IsRetryable);
    }

    [Fact]
    public async Task ConnectivityChecksFollowTheServers()
    {
        Settings.Instance.SingleTenantUrls = new(Backend.Url + "api/", Backend.Url, null);
        using var service = new ScribeWebAPIService(false);
        var events = new List<WebServiceAvailability>();
        Events().Subscribe<Events.WebServiceAvailabilityEvent>(e => events.Add(e.Availability));

        Assert.Equal(new WebServiceAvailability(true, true, true), await service.CheckAvailability());

        // Nothing listens on port 9 of the loopback address, so only the API check fails.
        Settings.Instance.SingleTenantUrls = new("http://127.0.0.1:9/api/", Backend.Url, null);
        Assert.Equal(new WebServiceAvailability(true, false, true), await service.CheckAvailability());
        // The event list holds only the second result, which differs from the first.
        Assert.Equal([new WebServiceAvailability(true, false, true)], events);
    }

    private static EventAggregator Events() => EventAggregator.Instance;

    private sealed class Machine : IPlatformSystemService
    {
        public Guid? MachineId { get; } = Guid.NewGuid();
        public List<IApplicationAbstraction> GetApplications() => [];
        public TaskbarPosition GetTaskbarPosition() => TaskbarPosition.Bottom;
        public void SetClipboardText(string text) { }
        public void ShowTrayNotification(string title, string text) { }
    }
}
