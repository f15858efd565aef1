using System;
using System.Threading.Tasks;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Responses;

namespace Scribe.Common.Services;

/// <summary>
/// Interface for fetching authentication information for the Scribe WebAPI.
/// </summary>
public interface IScribeAuthenticationService : IDisposable
{
  /// <summary>
  /// The access token for API requests.
  /// </summary>
  string AccessToken { get; }

  /// <summary>
  /// True if a sign in has occurred, false if it has not.
  /// </summary>
  bool HasAuthenticated { get; }
  
  /// <summary>
  /// True if Scribe's background pause feature is enabled for the current user, false otherwise.
  /// </summary>
  bool HasBackgroundCaptureEntitlement { get; }
  
  /// <summary>
  /// True if silent authentication is configured with client ID set, false otherwise.
  /// </summary>
  bool IsSilentAuthenticationConfigured { get; }
  
  /// <summary>
  /// Refreshes the access token to access the Scribe API.
  /// </summary>
  Task<Result<TokenResponse>> RefreshAccessToken();
  
  /// <summary>
  /// Saves the current tokens to the persistent store.
  /// </summary>
  void SaveTokenToStore(string accessToken, string refreshToken);
  
  /// <summary>
  /// Triggers opening a browser window to start a user login flow.
  /// </summary>
  Task<Result<TokenResponse>> SignIn();

  /// <summary>
  /// Signs out the user and removes their tokens from the persistent store.
  /// </summary>
  Task SignOut();
}
