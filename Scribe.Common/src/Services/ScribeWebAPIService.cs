using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Requests;
using Scribe.Common.Models.WebAPI.Responses;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Utilities;

namespace Scribe.Common.Services;

/// <summary>
/// The web API over HTTP. Calls carry the access token; a 401 refreshes it once and tries again.
/// </summary>
public class ScribeWebAPIService : IScribeWebAPIService
{
    private static readonly TimeSpan AvailabilityCheckInterval = TimeSpan.FromMinutes(5);

    private readonly HttpClient client = HttpClientUtilities.CreateClientWithProxy("WebAPI");
    private readonly Timer? availabilityTimer;

    public ScribeWebAPIService() : this(true) { }

    /// <param name="isCheckingAvailability">Checks connectivity now and every five minutes.</param>
    internal ScribeWebAPIService(bool isCheckingAvailability)
    {
        if (isCheckingAvailability)
        {
            availabilityTimer = new Timer(_ => CheckAvailability(), null, TimeSpan.Zero, AvailabilityCheckInterval);
        }
    }

    public WebServiceAvailability Availability { get; private set; } = new(true, true, true);

    public string BackendUrl => Settings.Instance.SingleTenantUrls?.BackendUrl ?? IScribeWebAPIService.DefaultBackendUrl;

    public string FrontendUrl => Settings.Instance.SingleTenantUrls?.FrontendUrl ?? IScribeWebAPIService.DefaultFrontendUrl;

    public async Task<WebServiceAvailability> CheckAvailability()
    {
        var internet = await IsAnswering(Configuration.InternetCheckUrl, text => !string.IsNullOrEmpty(text.Deserialize<IPResponse>()?.IP));
        var api = await IsAnswering(BackendUrl + "health/", _ => true);
        var storage = await IsAnswering(Configuration.StorageCheckUrl, _ => true);
        var availability = new WebServiceAvailability(internet, api, storage);

        if (availability != Availability)
        {
            Availability = availability;
            EventAggregator.Instance.Publish(new WebServiceAvailabilityEvent(availability));
        }

        return availability;
    }

    public void Dispose()
    {
        availabilityTimer?.Dispose();
        client.Dispose();
    }

    public Task<Result<bool>> EmailSessionLogs(SessionLogRequest request) => Send<bool>(HttpMethod.Post, "session-logs/email/", request);

    public Task<Result<TemporaryTokenResponse>> FetchAssemblyAiToken() => Send<TemporaryTokenResponse>(HttpMethod.Post, "transcription/token/", null);

    public Task<Result<DiscoverWorkflowsUserPreferences>> FetchDiscoverWorkflowsPreferences() => Send<DiscoverWorkflowsUserPreferences>(HttpMethod.Get, "process-analyser/discover-workflows/preferences/", null);

    public Task<Result<GrowthState>> FetchGrowthState() => Send<GrowthState>(HttpMethod.Get, "users/me/growth-state/", null);

    public Task<Result<ApplicationUpdateManifest>> FetchLatestRelease() => Send<ApplicationUpdateManifest>(HttpMethod.Get, $"releases/latest/?os={SystemService.Instance.OS.ToLowerInvariant()}", null);

    public Task<Result<OrganizationPolicies>> FetchOrganizationPolicies() => Send<OrganizationPolicies>(HttpMethod.Get, "organizations/active/policies/", null);

    public Task<Result<ScreenshotUrlResponse>> FetchScreenshotUrl() => Send<ScreenshotUrlResponse>(HttpMethod.Post, "screenshots/", new ScreenshotUrlRequest());

    public Task<Result<SuperOrganizationAdminInformation>> FetchSuperOrganizationAdministrators(string superOrganizationID) =>
        Send<SuperOrganizationAdminInformation>(HttpMethod.Get, $"super-organizations/{Uri.EscapeDataString(superOrganizationID)}/administrators/", null);

    public Task<Result<User>> FetchUser() => Send<User>(HttpMethod.Get, "users/me/", null);

    public Task<Result<UserSettings>> FetchUserSettings() => Send<UserSettings>(HttpMethod.Get, "users/me/settings/", null);

    public Task<Result<bool>> PauseDiscoverWorkflows(int minutes) => Send<bool>(HttpMethod.Post, "process-analyser/discover-workflows/pause/", new DiscoverWorkflowsPauseRequest(minutes));

    public Task<Result<bool>> PostScribe(Models.WebAPI.Scribe.Scribe scribe) => Send<bool>(HttpMethod.Post, "scribes/", scribe);

    public Task<Result<bool>> ProcessAction(ProcessActionRequest request) => Send<bool>(HttpMethod.Post, "process-analyser/actions/", request);

    public Task<Result<SPSStepResponse>> RedactStep(SPSStepRequest request) => Send<SPSStepResponse>(HttpMethod.Post, "sps/steps/", request);

    public Task<Result<bool>> RegisterDiscoverWorkflowsApplications(List<RegisteredApplication> applications) =>
        Send<bool>(HttpMethod.Post, "process-analyser/discover-workflows/applications/", new DiscoverWorkflowsRegisteredApplicationsRequest { Applications = applications });

    public Task<Result<bool>> ResumeDiscoverWorkflows() => Send<bool>(HttpMethod.Post, "process-analyser/discover-workflows/resume/", null);

    public Task<Result<User>> UpdateActiveOrganization(string organizationID) => Send<User>(HttpMethod.Put, "users/me/active-organization/", new UpdateOrganizationRequest(organizationID));

    public Task<Result<bool>> UpdateDiscoverWorkflowsConsent(bool isAccepted) =>
        Send<bool>(HttpMethod.Post, "process-analyser/discover-workflows/consent/", new DiscoverWorkflowsConsentRequest { Action = isAccepted ? "accept" : "decline" });

    public Task<Result<GrowthState>> UpdateGrowthState() => Send<GrowthState>(HttpMethod.Patch, "users/me/growth-state/", new UpdateGrowthStateRequest());

    public Task<Result<UserSettings>> UpdateUserSettings(UserSettings settings) => Send<UserSettings>(HttpMethod.Patch, "users/me/settings/", settings);

    public async Task<Result<bool>> UploadScreenshot(string uploadUrl, byte[] screenshot)
    {
        try
        {
            using var content = new ByteArrayContent(screenshot);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            using var response = await client.PutAsync(uploadUrl, content);

            return response.IsSuccessStatusCode ? Result<bool>.Success(true) : Result<bool>.Failure(Error.FromHttpResponseMessage(response));
        }
        catch (Exception exception)
        {
            return Result<bool>.Failure(Error.FromException(exception));
        }
    }

    public Task<Result<SPSResponse>> UploadSPSScreenshot(string base64Image) => Send<SPSResponse>(HttpMethod.Post, "sps/screenshots/", new SPSRequest(base64Image));

    public Task<Result<bool>> UploadSessionLogs(SessionLogRequest request) => Send<bool>(HttpMethod.Post, "session-logs/", request);

    /// <summary>
    /// Sends with the access token and the product headers. A 401 refreshes the token once and
    /// sends again; the content is built anew for each send.
    /// </summary>
    internal static async Task<Result<T>> Send<T>(HttpClient client, HttpMethod method, string url, Func<HttpContent?> content, string statisticsName)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var response = await client.SendAsync(Build(method, url, content()));

            if (response.StatusCode == HttpStatusCode.Unauthorized &&
                ApplicationManager.ScribeAuthenticationService is { } authentication &&
                (await authentication.RefreshAccessToken()).IsSuccessful)
            {
                response.Dispose();
                response = await client.SendAsync(Build(method, url, content()));
            }

            using (response)
            {
                DiagnosticsLoggingService.Instance.RecordApiCall(statisticsName, (int)response.StatusCode, stopwatch.Elapsed);

                if (!response.IsSuccessStatusCode)
                {
                    return Result<T>.Failure(Error.FromHttpResponseMessage(response));
                }

                var text = await response.Content.ReadAsStringAsync();

                return Result<T>.Success(typeof(T) == typeof(bool) ? (T)(object)true : text.Deserialize<T>(false));
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLoggingService.Instance.RecordApiCall(statisticsName, 0, stopwatch.Elapsed);
            LoggingService.Instance.Warning($"{method} {url} failed.", exception);

            return Result<T>.Failure(Error.FromException(exception));
        }
    }

    private static HttpRequestMessage Build(HttpMethod method, string url, HttpContent? content)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        var token = Settings.Instance.Token;

        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        request.Headers.Add("X-Product", SystemService.Instance.ApplicationCodeName);
        request.Headers.Add("X-Product-Version", SystemService.Instance.ApplicationVersion.ToString());

        return request;
    }

    private async Task<bool> IsAnswering(string url, Func<string, bool> isAnswer)
    {
        try
        {
            using var response = await client.GetAsync(url);

            return (int)response.StatusCode < 500 && isAnswer(await response.Content.ReadAsStringAsync());
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Debug($"Connectivity check of {url} failed.", exception);

            return false;
        }
    }

    private Task<Result<T>> Send<T>(HttpMethod method, string path, object? body) =>
        Send<T>(client, method, BackendUrl + path, () => body == null ? null : HttpClientUtilities.CreateJsonContent(body.Serialize(false)), path);
}
