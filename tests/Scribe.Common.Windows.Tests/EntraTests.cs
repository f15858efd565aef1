using Microsoft.Identity.Client;
using Scribe.Common.Events;
using Scribe.Common.Services;
using Scribe.Common.Windows.Services;

namespace Scribe.Common.Windows.Tests;

public class EntraTests : TestBase
{
    private const string Tenant = "8f1c2a4e-0b6d-4e4f-9a51-3c7d2e9b1f00";

    [Fact]
    public void TenantParameterPicksTheAuthorityAndTheAccounts()
    {
        // Braces and upper case are accepted; the resolved id is lower-case without braces.
        var parameters = new Dictionary<string, string> { ["tenant_id"] = "{8F1C2A4E-0B6D-4E4F-9A51-3C7D2E9B1F00}" };
        var other = new Account("11111111-2222-3333-4444-555555555555");
        var home = new Account(Tenant);

        Assert.Equal(Tenant, EntraAuthenticationProvider.ResolveTenantId(parameters));
        Assert.Equal($"https://login.microsoftonline.com/{Tenant}", EntraAuthenticationProvider.ResolveAuthority(Tenant));
        // With no tenant, the authority falls back to organizations.
        Assert.Equal("https://login.microsoftonline.com/organizations", EntraAuthenticationProvider.ResolveAuthority(null));
        // Sign-out is offered only when a tenant is given.
        Assert.True(new EntraAuthenticationProvider().IsSignOutSupported(parameters));
        Assert.False(new EntraAuthenticationProvider().IsSignOutSupported(new Dictionary<string, string>()));
        // The home-tenant account is moved first, and the others keep their order.
        Assert.Equal([home, other], EntraAuthenticationProvider.OrderAccountsForTenant([other, home], Tenant));
        // Tenant matching ignores case.
        Assert.Same(home, EntraAuthenticationProvider.FindHomeTenantAccount([other, home], Tenant.ToUpperInvariant()));
        // With no tenant required, any token counts; otherwise the token's tenant must match.
        Assert.True(EntraAuthenticationProvider.IsTokenForTenant(other.HomeAccountId.TenantId, null));
        Assert.False(EntraAuthenticationProvider.IsTokenForTenant(other.HomeAccountId.TenantId, Tenant));
        // A UI-required error always warrants a prompt; other client errors only do when a tenant
        // is set.
        Assert.True(EntraAuthenticationProvider.IsPromptWarranted(new MsalUiRequiredException("interaction_required", "Sign in."), null));
        Assert.False(EntraAuthenticationProvider.IsPromptWarranted(new MsalClientException("unknown_error", "Failed."), null));
        Assert.True(EntraAuthenticationProvider.IsPromptWarranted(new MsalClientException("unknown_error", "Failed."), Tenant));
    }

    [Fact]
    public async Task TenantThatIsNotAGuidFailsBeforeSigningIn()
    {
        var failures = new List<TelemetryLogEvent>();
        EventAggregator.Instance.Subscribe<TelemetryLogEvent>(failures.Add);

        // The popup is enabled, yet the non-GUID tenant must fail before any prompt. It must log
        // exactly one telemetry event.
        var result = await new EntraAuthenticationProvider().Authenticate(new Dictionary<string, string> { ["tenant_id"] = "contoso", ["enable_popup"] = "true" });

        Assert.False(result.IsSuccessful);
        Assert.Contains("tenant GUID", result.Error.Details);
        Assert.Equal("silent_authentication_provider_token_acquisition_failed", Assert.Single(failures).Message);
    }

    private sealed class Account(string tenantId) : IAccount
    {
        public string Username => $"user@{tenantId}";

        public string Environment => "login.microsoftonline.com";

        /// <summary>
        /// The home tenant comes from the constructor argument, which lets tests build accounts per
        /// tenant.
        /// </summary>
        public AccountId HomeAccountId { get; } = new($"object.{tenantId}", "object", tenantId);
    }
}
