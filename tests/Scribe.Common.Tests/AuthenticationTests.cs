using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Services;
using SignInBroker;

namespace Scribe.Common.Tests;

public class AuthenticationTests : TestBase
{
    [Fact]
    public async Task RefreshStoresNewTokensAndA401SignsOut()
    {
        var user = await SignInAsync(AddUser("workflow-mapping"));
        var refresh = Settings.Instance.Refresh;

        var result = await ApplicationManager.ScribeAuthenticationService!.RefreshAccessToken();

        Assert.True(result.IsSuccessful);
        Assert.Equal(result.Value.Token, Settings.Instance.Token);
        Assert.NotEqual(refresh, Settings.Instance.Refresh);
        Assert.True(ApplicationManager.ScribeAuthenticationService.HasBackgroundCaptureEntitlement);
        Assert.Contains("\"refresh\"", SystemService.Instance.ReadFile(Path.Combine(SystemService.Instance.LocalApplicationDataPath, "Settings")));

        await RevokeAsync(user);
        var failed = await ApplicationManager.ScribeAuthenticationService.RefreshAccessToken();

        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, failed.Error!.StatusCode);
        Assert.Null(Settings.Instance.User);
        Assert.Null(Settings.Instance.Token);
        Assert.Null(Settings.Instance.SingleTenantUrls);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedOnceForAWebApiCall()
    {
        var user = await SignInAsync();
        Backend.State.Tokens.AccessLifetime = TimeSpan.FromSeconds(1);

        try
        {
            await ApplicationManager.ScribeAuthenticationService!.RefreshAccessToken();
            var expired = Settings.Instance.Token;
            await Task.Delay(2100);

            var result = await ApplicationManager.ScribeWebAPIService!.FetchUser();

            Assert.True(result.IsSuccessful);
            Assert.Equal(user.Email, result.Value.Email);
            Assert.NotEqual(expired, Settings.Instance.Token);
        }
        finally
        {
            Backend.State.Tokens.AccessLifetime = TimeSpan.FromMinutes(15);
        }
    }

    [Fact]
    public async Task SilentSignInThroughTheConfiguredProvider()
    {
        var user = AddUser();
        Assert.Equal("standin", new StandInAuthenticationProvider().Name);
        WriteEnterpriseSettings(new EnterpriseSettings
        {
            AuthenticationProvider = "StandIn",
            AuthenticationProviderParameters = new() { ["identity_url"] = Backend.Url + "idp/token", ["account"] = user.Email }
        });
        Settings.Instance.SingleTenantUrls = new(Backend.Url + "api/", Backend.Url, null);
        var authenticated = 0;
        EventAggregator.Instance.Subscribe<AuthenticatedEvent>(_ => authenticated++);

        var service = new ScribeAuthenticationService();
        ApplicationManager.ScribeAuthenticationService = service;
        await service.StartupAuthentication;

        Assert.True(service.IsSilentAuthenticationConfigured);
        Assert.True(service.HasAuthenticated);
        Assert.Equal(1, authenticated);
        Assert.Equal(user.ID, Backend.State.UserOf(Settings.Instance.Token)!.ID);
        Assert.Null(Settings.Instance.Refresh);

        await service.SignOut();

        Assert.Null(Settings.Instance.Token);
        Assert.Equal("Signed out by the user.", (await service.RefreshAccessToken()).Error!.Details);
        Settings.Instance.SingleTenantUrls = new(Backend.Url + "api/", Backend.Url, null);
        Assert.True((await service.SignIn()).IsSuccessful);

        var signingIn = service.SignIn();
        await service.SignOut();
        await signingIn;
        Assert.Equal("Signed out by the user.", (await service.RefreshAccessToken()).Error!.Details);
    }

    [Fact]
    public async Task SilentSignInFailuresLeaveNoSession()
    {
        Assert.Equal("standin", new StandInAuthenticationProvider().Name);
        WriteEnterpriseSettings(new EnterpriseSettings
        {
            AuthenticationProvider = "standin",
            AuthenticationProviderParameters = new() { ["identity_url"] = Backend.Url + "idp/token", ["account"] = "nobody@example.test" }
        });
        Settings.Instance.SingleTenantUrls = new(Backend.Url + "api/", Backend.Url, null);
        var service = new ScribeAuthenticationService();
        ApplicationManager.ScribeAuthenticationService = service;
        await service.StartupAuthentication;

        var result = await service.RefreshAccessToken();

        Assert.Equal(System.Net.HttpStatusCode.NotFound, result.Error!.StatusCode);
        Assert.False(service.HasAuthenticated);
        Assert.Null(Settings.Instance.Token);
    }

    [Fact]
    public void AuthEndpointAndRefreshSchedule()
    {
        Assert.Equal("https://auth.vendor.example/v1/token/refresh/", ScribeAuthenticationService.ResolveAuthEndpoint(null, "v1/token/refresh/", "tokens/refresh/"));
        Assert.Equal("http://a/auth/v1/token/refresh/", ScribeAuthenticationService.ResolveAuthEndpoint(new("http://b/api/", "http://b/", null) { AuthUrl = "http://a/auth" }, "v1/token/refresh/", "tokens/refresh/"));
        Assert.Equal("http://b/api/tokens/refresh/", ScribeAuthenticationService.ResolveAuthEndpoint(new("http://b/api/", "http://b/", null), "v1/token/refresh/", "tokens/refresh/"));

        var last = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        Assert.True(ScribeAuthenticationService.IsRefreshDue(last, last.AddMinutes(15), ApplicationState.ClientControl.TokenRefreshInterval));
        Assert.False(ScribeAuthenticationService.IsRefreshDue(last, last.AddMinutes(14), ApplicationState.ClientControl.TokenRefreshInterval));
    }

    private void WriteEnterpriseSettings(EnterpriseSettings settings)
    {
        SystemService.Instance.SaveFile(Path.Combine(SystemService.Instance.CommonApplicationDataPath, EnterpriseSettingsService.Filename), settings.Serialize());
        ApplicationManager.EnterpriseSettingsService!.Load();
    }
}
