// Stand-in for the single sign-on broker (Entra ID through MSAL and WAM), which needs Windows and
// Microsoft's cloud. Chosen by the enterprise setting AuthenticationProvider "standin", with the
// parameters identity_url (the back-end stand-in's /idp/token) and account (the signed-in account;
// the operating system's user name when left out). Loaded with the app, it is found like any
// provider.

using System.Text.Json.Nodes;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Utilities;

namespace SignInBroker;

public class StandInAuthenticationProvider : AuthenticationProvider
{
    public override string Name => "standin";

    public override async Task<Result<AuthenticationProviderResult>> Authenticate(IReadOnlyDictionary<string, string> parameters, bool isAccountSelectionRequested = false, CancellationToken cancellationToken = default)
    {
        var url = GetParameter<string>(parameters, "identity_url");

        if (string.IsNullOrEmpty(url))
        {
            return Result<AuthenticationProviderResult>.Failure(Error.FromString("No identity_url parameter."));
        }

        try
        {
            using var client = HttpClientUtilities.CreateClientWithProxy("SignInBroker");
            var request = new JsonObject { ["account"] = GetParameter(parameters, "account", Environment.UserName) };
            using var response = await client.PostAsync(url, HttpClientUtilities.CreateJsonContent(request.ToJsonString()), cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return Result<AuthenticationProviderResult>.Failure(Error.FromHttpResponseMessage(response));
            }

            var token = (string?)(await response.Content.ReadAsStringAsync(cancellationToken)).Deserialize<JsonObject>()?["access_token"];

            return token == null
                ? Result<AuthenticationProviderResult>.Failure(Error.FromString("The identity provider returned no token."))
                : Result<AuthenticationProviderResult>.Success(new AuthenticationProviderResult { Token = token });
        }
        catch (Exception exception)
        {
            return Result<AuthenticationProviderResult>.Failure(Error.FromException(exception));
        }
    }

    /// <summary>
    /// Signing out is supported for a named account, as the real broker forgets its accounts.
    /// </summary>
    public override bool IsSignOutSupported(IReadOnlyDictionary<string, string> parameters) =>
        !string.IsNullOrEmpty(GetParameter<string>(parameters, "account"));
}
