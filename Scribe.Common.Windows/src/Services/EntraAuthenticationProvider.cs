/*
 * Obtains an access token for one fixed API scope through MSAL with the Windows broker.
 * Authenticate reads an optional tenant GUID and builds a client whose authority follows it. It
 * then tries three stages in turn: cached accounts, ordered with home-tenant matches first; the
 * Windows sign-in account; and an interactive prompt on the UI thread. A stage that yields nothing
 * returns null, and a token issued for a tenant other than the requested one is rejected. Both
 * outcomes publish telemetry, and exceptions become a failure result instead of propagating.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;
using Scribe.Common.Windows.Utilities;
using System.Diagnostics;
using Error = Scribe.Common.Models.WebAPI.Error;
using ResultType = Scribe.Common.Models.WebAPI.Result<Scribe.Common.Models.AuthenticationProviderResult>;

namespace Scribe.Common.Windows.Services;

public class EntraAuthenticationProvider : AuthenticationProvider
{
    private const string ApiClientId = "YOUR_API_CLIENT_ID";
    private const string Authority = "https://login.microsoftonline.com/organizations";
    private const string DesktopClientId = "YOUR_DESKTOP_CLIENT_ID";
    private const string EnablePopupParameter = "enable_popup";
    private const string ProviderName = "entra";
    /// <summary>
    /// Every acquisition path below requests only this single scope.
    /// </summary>
    private const string Scope = $"api://{ApiClientId}/access_as_user";
    private const string TenantIdParameter = "tenant_id";

    public override string Name => ProviderName;

    public override async Task<ResultType> Authenticate(
        IReadOnlyDictionary<string, string> parameters,
        bool isAccountSelectionRequested = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A non-GUID tenant throws ArgumentException here, which the catch below turns into a
            // failure result.
            var tenantId = ResolveTenantId(parameters);
            var isPopupEnabled = GetParameter(parameters, EnablePopupParameter, false);
            // The account picker needs both flags, so a selection request with popups disabled
            // falls back to the normal silent stages.
            var isPickingAccount = isAccountSelectionRequested && isPopupEnabled;
            var application = BuildApplication(tenantId);

            var acquisition = default(string);
            var orderedAccounts = new List<IAccount>();
            var result = default(AuthenticationResult);
            // This stage needs a tenant. Without one it is skipped and orderedAccounts stays
            // empty, so the interactive stage later gets no account hint.
            if (!isPickingAccount && !string.IsNullOrEmpty(tenantId))
            {
                acquisition = "known_account";
                var accounts = await application.GetAccountsAsync();
                orderedAccounts = OrderAccountsForTenant(accounts, tenantId);
                result = await AcquireTokenForKnownAccount(application, orderedAccounts, tenantId, cancellationToken);
            }
            // When picking an account, both silent stages are skipped and result stays null, which
            // leads straight to the prompt. The acquisition value reported in telemetry names the
            // stage that produced the token.
            if (!isPickingAccount && result == null)
            {
                acquisition = "silent";
                // With popups disabled this stage throws instead of returning null, ending in the
                // catch below.
                result = await AcquireTokenForOperatingSystemAccount(application, tenantId, isPopupEnabled, cancellationToken);
            }
            if (result == null)
            {
                acquisition = "interactive";
                // The first account whose home tenant matches becomes the login hint. When nothing
                // matches it is null and the prompt runs without a hint.
                var account = FindHomeTenantAccount(orderedAccounts, tenantId);
                result = await AcquireTokenInteractively(application, account, isPickingAccount, cancellationToken);
                // The user can still complete sign-in for another tenant, so the tenant check is
                // repeated after the prompt.
                if (!IsTokenForTenant(result.TenantId, tenantId))
                {
                    throw new InvalidOperationException($"Signed in to tenant {result.TenantId}, not {tenantId}.");
                }
                LoggingService.Instance.Debug("Entra token acquired via interactive prompt.");
            }

            EventAggregator.Instance.Publish(new TelemetryLogEvent("silent_authentication_provider_token_acquired",
                             new Dictionary<string, object> { { "provider", Name }, { "acquisition", acquisition } }));

            return ResultType.Success(new AuthenticationProviderResult
            {
                Token = result.AccessToken,
            });
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warning("Entra token acquisition failed.", ex);
            EventAggregator.Instance.Publish(new TelemetryLogEvent("silent_authentication_provider_token_acquisition_failed",
                            new Dictionary<string, object> { { "provider", Name }, { "error_code", (ex as MsalException)?.ErrorCode } }));
            return ResultType.Failure(Error.FromException(ex));
        }
    }

    public override bool IsSignOutSupported(IReadOnlyDictionary<string, string> parameters)
    {
        // Only checks that a value is present. A non-GUID value still returns true, and SignOut
        // then fails in ResolveTenantId and only logs a warning.
        return !string.IsNullOrEmpty(GetParameter<string>(parameters, TenantIdParameter));
    }

    public override async Task SignOut(IReadOnlyDictionary<string, string> parameters)
    {
        try
        {
            // Accounts are removed from this new instance's cache. Any failure is logged and
            // swallowed, so callers never see an exception.
            var application = BuildApplication(ResolveTenantId(parameters));
            var accounts = (await application.GetAccountsAsync()).ToList();
            foreach (var account in accounts)
            {
                await application.RemoveAsync(account);
            }
            LoggingService.Instance.Debug($"Entra sign-out removed {accounts.Count} remembered account(s).");
        }
        catch (Exception ex)
        {
            LoggingService.Instance.Warning("Entra sign-out could not remove the remembered accounts.", ex);
        }
    }

    /// <summary>
    /// Returns null for a null or empty sequence. Tenants are compared as parsed GUIDs, not as raw
    /// strings.
    /// </summary>
    internal static IAccount FindHomeTenantAccount(IEnumerable<IAccount> accounts, string tenantId) =>
        accounts?.FirstOrDefault(i => IsSameTenant(i.HomeAccountId?.TenantId, tenantId));

    /// <summary>
    /// Serves as the exception filter in both silent stages, so an exception for which this is
    /// false escapes the stage. Retryable errors always escape. MsalUiRequiredException is handled,
    /// and other non-retryable errors are handled only when a tenant was requested.
    /// </summary>
    internal static bool IsPromptWarranted(MsalException exception, string tenantId) =>
        !exception.IsRetryable && (exception is MsalUiRequiredException || !string.IsNullOrEmpty(tenantId));

    /// <summary>
    /// With no tenant requested, a token from any tenant is accepted.
    /// </summary>
    internal static bool IsTokenForTenant(string tokenTenantId, string tenantId) =>
        string.IsNullOrEmpty(tenantId) || IsSameTenant(tokenTenantId, tenantId);

    /// <summary>
    /// OrderBy is a stable sort, so matching accounts come first in their original order, followed
    /// by the rest. No account is dropped, so every known account is still tried.
    /// </summary>
    internal static List<IAccount> OrderAccountsForTenant(IEnumerable<IAccount> accounts, string tenantId) =>
        (accounts ?? Enumerable.Empty<IAccount>())
            .OrderBy(i => IsSameTenant(i.HomeAccountId?.TenantId, tenantId) ? 0 : 1)
            .ToList();

    /// <summary>
    /// Without a tenant the shared organizations authority is used; otherwise the authority is
    /// specific to that tenant.
    /// </summary>
    internal static string ResolveAuthority(string tenantId) =>
        string.IsNullOrEmpty(tenantId) ? Authority : $"https://login.microsoftonline.com/{tenantId}";

    internal static string ResolveTenantId(IReadOnlyDictionary<string, string> parameters)
    {
        var tenantId = GetParameter<string>(parameters, TenantIdParameter);
        if (string.IsNullOrEmpty(tenantId))
        {
            // Null and empty both pass through unchanged, and callers treat either as no tenant.
            return tenantId;
        }
        if (!Guid.TryParse(tenantId, out var guid))
        {
            throw new ArgumentException($"'{TenantIdParameter}' must be a tenant GUID, but was '{tenantId}'.");
        }
        // Normalizes the input, so a braced or upper-case GUID becomes the lowercase hyphenated
        // "D" form used in the authority.
        return guid.ToString("D");
    }

    private static async Task<AuthenticationResult> AcquireTokenForKnownAccount(
        IPublicClientApplication application,
        List<IAccount> accounts,
        string tenantId,
        CancellationToken cancellationToken)
    {
        LoggingService.Instance.Debug($"Entra known accounts: {accounts.Count} (home tenants: {string.Join(", ", accounts.Select(i => i.HomeAccountId?.TenantId))}).");
        foreach (var account in accounts)
        {
            // A token can come back for the account's home tenant rather than the requested one,
            // so each result is checked before it is returned.
            try
            {
                var result = await application.AcquireTokenSilent(new[] { Scope }, account).ExecuteAsync(cancellationToken);
                if (IsTokenForTenant(result.TenantId, tenantId))
                {
                    return result;
                }
                LoggingService.Instance.Debug($"Entra known account token is for tenant {result.TenantId}, not {tenantId}.");
            }
            catch (MsalException ex) when (IsPromptWarranted(ex, tenantId))
            {
                LoggingService.Instance.Debug($"Entra known account token unavailable ({ex.ErrorCode}).");
            }
        }
        return null;
    }

    private static async Task<AuthenticationResult> AcquireTokenForOperatingSystemAccount(
        IPublicClientApplication application,
        string tenantId,
        bool isPopupEnabled,
        CancellationToken cancellationToken)
    {
        try
        {
            // OperatingSystemAccount asks the broker for the account signed in to Windows; this
            // works because BuildApplication enables ListOperatingSystemAccounts.
            var result = await application.AcquireTokenSilent(new[] { Scope }, PublicClientApplication.OperatingSystemAccount).ExecuteAsync(cancellationToken);
            if (IsTokenForTenant(result.TenantId, tenantId))
            {
                return result;
            }
            LoggingService.Instance.Debug($"Entra OS account token is for tenant {result.TenantId}, not {tenantId}.");
            // Without popups there is no interactive fallback, so a token for the wrong tenant
            // becomes an error. With popups the method falls through to null and the prompt
            // follows.
            if (!isPopupEnabled)
            {
                throw new InvalidOperationException($"The Windows account is not in tenant {tenantId}.");
            }
        }
        catch (MsalException ex) when (IsPromptWarranted(ex, tenantId))
        {
            LoggingService.Instance.Debug($"Entra OS account token unavailable ({ex.ErrorCode}).");
            if (!isPopupEnabled)
            {
                // Rethrows the original MSAL exception so that Authenticate can report its error
                // code.
                throw;
            }
        }
        return null;
    }

    private static async Task<AuthenticationResult> AcquireTokenInteractively(
        IPublicClientApplication application,
        IAccount account,
        bool isPickingAccount,
        CancellationToken cancellationToken)
    {
        // Blocks until the UI has started. Cancelling the token also cancels this wait.
        await ApplicationManager.UIStarted.WaitAsync(cancellationToken);
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The prompt is parented to the current foreground window, and it runs on the Avalonia
            // UI thread.
            var parameterBuilder = application.AcquireTokenInteractive(new[] { Scope })
                .WithParentActivityOrWindow(WindowUtilities.GetForegroundWindow());
            // The account picker takes precedence, so the account hint is applied only when no
            // selection was requested.
            if (isPickingAccount)
            {
                parameterBuilder = parameterBuilder.WithPrompt(Prompt.SelectAccount);
            }
            else if (account != null)
            {
                parameterBuilder = parameterBuilder.WithAccount(account);
            }
            return await parameterBuilder.ExecuteAsync(cancellationToken);
        });
    }

    private static IPublicClientApplication BuildApplication(string tenantId)
    {
        // Each call builds a new client instance, and authority validation is turned off.
        return PublicClientApplicationBuilder
            .Create(DesktopClientId)
            .WithAuthority(ResolveAuthority(tenantId), validateAuthority: false)
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows) { ListOperatingSystemAccounts = true })
            .Build();
    }

    /// <summary>
    /// Both values must parse as GUIDs, so null or malformed input yields false. Differences in
    /// case or brace format do not matter.
    /// </summary>
    private static bool IsSameTenant(string first, string second) =>
        Guid.TryParse(first, out var firstGuid) && Guid.TryParse(second, out var secondGuid) && firstGuid == secondGuid;
}
