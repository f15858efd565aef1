/*
 * Keeps the client's API access token current and records it in Settings. A token comes either
 * from posting the stored refresh token to a token endpoint, or, when enterprise silent
 * authentication has a matching provider, from exchanging that provider's token at the backend.
 * Sign-in, explicit refreshes and a background thread all share the IsFetchingToken flag and
 * FetchTokenCompletion under SyncObject, so at most one fetch runs at a time and concurrent
 * callers await its result. The background thread wakes every poll interval, or when pulsed
 * through WakeLock, and fetches once the refresh interval has passed since the last recorded
 * refresh. A sign-out counter lets in-flight silent sign-ins notice a sign-out and discard their
 * result.
 */
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Requests;
using Scribe.Common.Models.WebAPI.Responses;
using Scribe.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Scribe.Common.Services
{
    /// <summary>
    /// Constructing an instance starts the background refresh thread and, if silent authentication
    /// is configured, a startup fetch, so Dispose must be called to let that thread end.
    /// </summary>
    internal class ScribeAuthenticationService : IScribeAuthenticationService, IDisposable
    {
        /// <summary>
        /// Non-legacy paths are appended to an auth host and legacy paths to the backend URL;
        /// ResolveAuthEndpoint picks one of each pair.
        /// </summary>
        internal const string LegacyLoginPath = "tokens/obtain/";
        internal const string LoginPath = "v1/token/";
        private const string LegacyRefreshPath = "tokens/refresh/";
        private const string RefreshPath = "v1/token/refresh/";
        /// <summary>
        /// This text also serves as a marker: SignIn compares an error's Details against it to
        /// recognize a sign-in that a sign-out cancelled.
        /// </summary>
        private const string SignedOutDuringSignInMessage = "Signed out during sign-in.";
        private const string SilentAuthenticationUrl = "auth/silent/";
        private static readonly TimeSpan DefaultTokenRefreshPollInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Bounds how long a caller that joins an already running fetch waits for its result.
        /// </summary>
        private static readonly TimeSpan TokenRefreshWaitTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Held as a delegate so each pass of the refresh loop rereads it; by default it reads the
        /// ClientControl value, which can change at runtime.
        /// </summary>
        private readonly Func<TimeSpan> TokenRefreshInterval;
        private readonly TimeSpan TokenRefreshPollInterval;
        /// <summary>
        /// Injectable clock shared by MarkTokenRefreshed and the refresh loop.
        /// </summary>
        private readonly Func<DateTime> UtcNow;
        private readonly Object SyncObject = new Object();
        private readonly Object WakeLock = new Object();
        /// <summary>
        /// Non-null only while IsFetchingToken is true; both are changed together under SyncObject.
        /// </summary>
        private TaskCompletionSource<Result<TokenResponse>> FetchTokenCompletion;
        private Boolean IsFetchingToken;
        private Boolean IsDisposed;
        private volatile Boolean IsSignedOutByUser;
        /// <summary>
        /// Stored as raw ticks so it can be read and written atomically with Volatile across the
        /// loop thread and callers.
        /// </summary>
        private Int64 LastTokenRefreshTicks;
        /// <summary>
        /// Raised once per provider sign-out; callers take a snapshot and compare it later with
        /// IsSignedOutSince.
        /// </summary>
        private Int32 SignOutCount;
        /// <summary>
        /// Pairs a token with its computed entitlement, so a single reference swap replaces both
        /// together.
        /// </summary>
        private volatile Tuple<String, Boolean> entitlementByToken;

        public String AccessToken
        {
            get { return Settings.Instance.Token; }
        }

        public Boolean HasAuthenticated { get; private set; }

        /// <summary>
        /// Whether the current session holds any background-capture entitlement.
        /// Cached per token.
        /// </summary>
        public Boolean HasBackgroundCaptureEntitlement
        {
            get
            {
                // The token is read once, so the cache check and the computation use the same
                // value even if Settings changes meanwhile.
                var token = AccessToken;
                var cached = entitlementByToken;
                if (cached != null && cached.Item1 == token)
                    return cached.Item2;

                var granted = BackgroundCaptureEntitlements.GetProductsFromAccessToken(token).Count > 0;
                // Concurrent readers may both compute and store; the last write wins, and a new
                // token simply misses the cache.
                entitlementByToken = Tuple.Create(token, granted);
                return granted;
            }
        }

        public Boolean IsSilentAuthenticationConfigured
        {
            // The enterprise flag is reread on each call, but the provider is resolved only at
            // construction.
            get { return ApplicationManager.EnterpriseSettingsService.Settings.IsEnabled && ConfiguredAuthenticationProvider != null; }
        }

        internal IReadOnlyList<AuthenticationProvider> AuthenticationProviders { get; }

        internal AuthenticationProvider ConfiguredAuthenticationProvider { get; }

        internal DateTime LastTokenRefreshUtc
        {
            get { return new DateTime(Volatile.Read(in LastTokenRefreshTicks), DateTimeKind.Utc); }
        }

        /// <summary>
        /// Starts as a completed task so callers can await it even when no startup authentication
        /// was launched.
        /// </summary>
        internal Task StartupAuthentication { get; private set; } = Task.CompletedTask;

        private String RefreshToken
        {
            get { return Settings.Instance.Refresh; }
        }

        /// <summary>
        /// Passing null providers makes the internal constructor discover them by reflection.
        /// </summary>
        public ScribeAuthenticationService(TimeSpan? tokenRefreshPollInterval = null, Func<TimeSpan> tokenRefreshInterval = null, Func<DateTime> utcNow = null)
            : this(null, tokenRefreshPollInterval, tokenRefreshInterval, utcNow)
        {
        }

        internal ScribeAuthenticationService(IReadOnlyList<AuthenticationProvider> authenticationProviders, TimeSpan? tokenRefreshPollInterval = null, Func<TimeSpan> tokenRefreshInterval = null, Func<DateTime> utcNow = null)
        {
            TokenRefreshPollInterval = tokenRefreshPollInterval ?? DefaultTokenRefreshPollInterval;
            TokenRefreshInterval = tokenRefreshInterval ?? ResolveTokenRefreshInterval;
            UtcNow = utcNow ?? (() => DateTime.UtcNow);

            // Recording a refresh first means the loop waits a full interval after construction
            // before its first background fetch.
            MarkTokenRefreshed();
            AuthenticationProviders = authenticationProviders ?? DiscoverAuthenticationProviders();
            // Must follow the assignment above, because resolution searches
            // AuthenticationProviders.
            ConfiguredAuthenticationProvider = ResolveConfiguredAuthenticationProvider();
            EventAggregator.Instance.Subscribe<ClientControlResolverChangedEvent>(OnClientControlResolverChanged);

            // A background thread does not keep the process alive on shutdown.
            var thread = new Thread(TokenRefresh)
            {
                IsBackground = true
            };

            thread.Start();
            // Runs last so the provider it depends on is already resolved.
            AuthenticateOnStartup();
        }

        public void Dispose()
        {
            // The loop checks this flag after every wait, and Wake makes it do so at once instead
            // of after the poll interval.
            IsDisposed = true;
            EventAggregator.Instance.Unsubscribe<ClientControlResolverChangedEvent>(OnClientControlResolverChanged);
            Wake();
        }

        public Task<Result<TokenResponse>> RefreshAccessToken()
        {
            // Refreshes without asking the provider for account selection.
            return RefreshAccessToken(false);
        }

        public void SaveTokenToStore(String accessToken, String refreshToken)
        {
            Settings.Instance.Token = accessToken;
            Settings.Instance.Refresh = refreshToken;
            Settings.Instance.Save();

            // Saving restarts the refresh interval, so the background loop counts from this save.
            MarkTokenRefreshed();
        }

        public async Task<Result<TokenResponse>> SignIn()
        {
            // A user-initiated sign-in supersedes a prior user sign-out, so
            // the token-refresh loop / startup authentication are allowed to
            // resume acquiring tokens for it.
            var wasSignedOutByUser = IsSignedOutByUser;
            // Snapshot taken before the fetch so a sign-out during it can be detected afterwards.
            var signOutCount = Volatile.Read(in SignOutCount);
            IsSignedOutByUser = false;

            // Passing true requests account selection, but if another fetch is already running
            // this call joins it, and the flag goes unused.
            Result<TokenResponse> result = await RefreshAccessToken(true);

            // A retried sign-in may be queued behind the original one, which a
            // sign-out has already failed. In that case the retry picks the
            // sign-in back up.
            if (result.Error?.Details == SignedOutDuringSignInMessage)
                result = await RefreshAccessToken(true);

            // A failed sign-in hasn't signed the user in, so background
            // authentication stays disabled instead of silently re-signing in.
            if (!result.IsSuccessful && !IsSignedOutSince(signOutCount))
                IsSignedOutByUser = wasSignedOutByUser;

            return result;
        }

        public async Task SignOut()
        {
            var providerParameters = ApplicationManager.EnterpriseSettingsService.Settings.AuthenticationProviderParameters;
            var provider = IsSilentAuthenticationConfigured
                ? ConfiguredAuthenticationProvider
                : null;

            try
            {
                // Only providers that support sign-out set the flag and counter; otherwise
                // sign-out just clears the stored settings.
                if (provider != null && provider.IsSignOutSupported(providerParameters))
                {
                    IsSignedOutByUser = true;
                    Interlocked.Increment(ref SignOutCount);
                    await provider.SignOut(providerParameters);
                }
            }
            finally
            {
                // Settings are cleared even if the provider sign-out throws, though that exception
                // still reaches the caller.
                Settings.Instance.Clear();
            }
        }

        internal static Boolean IsRefreshDue(DateTime lastRefreshUtc, DateTime nowUtc, TimeSpan interval)
        {
            // Example: last 10:00, now 10:04, interval 5 minutes gives 4 < 5, not due; at 10:05 it
            // is due because the test is inclusive. A clock moving backwards gives a negative
            // span, so not due.
            return nowUtc - lastRefreshUtc >= interval;
        }

        // Resolves an auth endpoint: the default auth host without single-tenant
        // URLs, the configured auth URL when set, otherwise the backend with the
        // legacy path.
        internal static String ResolveAuthEndpoint(SingleTenantUrls urls, String path, String legacyPath)
        {
            if (urls == null)
                return "https://auth.vendor.example/" + path;

            // A trailing slash on AuthUrl is trimmed so exactly one slash separates it from path.
            if (!String.IsNullOrWhiteSpace(urls.AuthUrl))
                return urls.AuthUrl.TrimEnd('/') + "/" + path;

            // No separator is inserted here, unlike the AuthUrl branch, so BackendUrl and
            // legacyPath are joined as given.
            return urls.BackendUrl + legacyPath;
        }

        internal static TimeSpan ResolveTokenRefreshInterval()
        {
            return ApplicationState.ClientControl.TokenRefreshInterval;
        }

        private void AuthenticateOnStartup()
        {
            if (!IsSilentAuthenticationConfigured)
                return;

            // Not awaited here; the stored task lets callers wait for the startup fetch, which
            // goes through the same single-fetch coordination.
            StartupAuthentication = Task.Run(RefreshAccessToken);
        }

        private List<AuthenticationProvider> DiscoverAuthenticationProviders()
        {
            var providers = new List<AuthenticationProvider>();

            // Only assemblies already loaded when the service is constructed are scanned.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;

                try
                {
                    types = assembly.GetTypes();
                }
                catch
                {
                    // An assembly whose types cannot be loaded is skipped entirely rather than
                    // failing discovery.
                    continue;
                }

                foreach (var type in types)
                {
                    // Abstract types, including interfaces, cannot be instantiated, so they are
                    // excluded.
                    if (type.IsAbstract || !typeof(AuthenticationProvider).IsAssignableFrom(type))
                        continue;

                    try
                    {
                        // Needs a public parameterless constructor; a type that fails to construct
                        // is logged and skipped, and the others are still added.
                        if (Activator.CreateInstance(type) is AuthenticationProvider provider)
                            providers.Add(provider);
                    }
                    catch (Exception ex)
                    {
                        LoggingService.Instance.Warning($"Failed to instantiate authentication provider '{type.Name}'.", exception: ex);
                    }
                }
            }

            return providers;
        }

        private async Task<Result<TokenResponse>> FetchNormalToken()
        {
            // Uses the current single-tenant URLs from Settings, so a change there affects the
            // next fetch.
            var tokenEndpoint = ResolveAuthEndpoint(Settings.Instance.SingleTenantUrls, RefreshPath, LegacyRefreshPath);
            var refreshToken = RefreshToken;
            var requestData = new TokenRequest(refreshToken).Serialize();

            try
            {
                //Create a new client so that we don't add to the default headers
                using (var client = GetClient())
                {
                    var content = HttpClientUtilities.CreateJsonContent(requestData);
                    var response = await client.PostAsync(tokenEndpoint, content);

                    if (response.IsSuccessStatusCode)
                    {
                        var tokenWrapper = response.Content.ReadAsStringAsync().Result.Deserialize<TokenResponse>();
                        LoggingService.Instance.Debug($"Received Scribe API token.");
                        // Both new tokens replace the stored ones, and the refresh timer restarts.
                        SaveTokenToStore(tokenWrapper.Token, tokenWrapper.Refresh);
                        EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("authentication_succeeded", new Dictionary<String, Object>
                        {
                            ["mode"] = "normal"
                        }));

                        HasAuthenticated = true;
                        EventAggregator.Instance.Publish(new AuthenticatedEvent());
                        return Result<TokenResponse>.Success(tokenWrapper);
                    }
                    else
                    {
                        var message = $"Error fetching Scribe API token with Status Code: {response.StatusCode}";
                        LoggingService.Instance.Error(message);
                        EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("authentication_failed", new Dictionary<String, Object>
                        {
                            ["mode"] = "normal",
                            ["status_code"] = (Int32)response.StatusCode
                        }));

                        // The error keeps the HTTP response details; RefreshAccessToken checks its
                        // StatusCode for Unauthorized to clear settings.
                        return Result<TokenResponse>.Failure(Error.FromHttpResponseMessage(response));
                    }
                }
            }
            catch (Exception ex)
            {
                // Network and deserialization failures become failure results, so callers never
                // see an exception from this method.
                LoggingService.Instance.Error("Error fetching Scribe API token.", exception: ex);
                EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("authentication_failed", new Dictionary<String, Object>
                {
                    ["mode"] = "normal"
                }));

                return Result<TokenResponse>.Failure(Error.FromException(ex));
            }
        }

        private async Task<Result<TokenResponse>> FetchSilentAuthenticationToken(Boolean isAccountSelectionRequested)
        {
            // Snapshot taken before the provider call, which may take long or prompt the user.
            var signOutCount = Volatile.Read(in SignOutCount);
            var authenticationProviderResult = await ConfiguredAuthenticationProvider.Authenticate(ApplicationManager.EnterpriseSettingsService.Settings.AuthenticationProviderParameters, isAccountSelectionRequested, default);

            // A sign-out during provider authentication makes its result unwanted, even if it
            // succeeded.
            if (IsSignedOutSince(signOutCount))
                return SignedOutDuringSignIn();

            if (!authenticationProviderResult.IsSuccessful)
            {
                EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("authentication_failed", new Dictionary<String, Object>
                {
                    ["mode"] = "silent",
                    ["provider"] = ConfiguredAuthenticationProvider?.Name,
                    ["stage"] = "provider"
                }));

                return Result<TokenResponse>.Failure(authenticationProviderResult.Error);
            }

            var settings = Settings.Instance;
            var urls = settings.SingleTenantUrls;
            // Without single-tenant URLs the default backend is used; the path is appended with no
            // separator inserted.
            var authUrl = (urls?.BackendUrl ?? "https://api.vendor.example/api/") + SilentAuthenticationUrl;
            var silentAuthenticationRequest = new SilentAuthenticationRequest(ConfiguredAuthenticationProvider.Name, authenticationProviderResult.Value.Token);
            var requestData = silentAuthenticationRequest.Serialize();

            try
            {
                using (var client = GetClient())
                {
                    var content = HttpClientUtilities.CreateJsonContent(requestData);
                    var response = await client.PostAsync(authUrl, content);

                    if (response.IsSuccessStatusCode)
                    {
                        var tokenWrapper = response.Content.ReadAsStringAsync().Result.Deserialize<TokenResponse>();

                        // A user may have signed out while the authentication request was
                        // in-flight. Discard the now-unwanted session instead of
                        // accepting it back.
                        if (IsSignedOutSince(signOutCount))
                            return SignedOutDuringSignIn();

                        // Only the access token is kept and the refresh token is stored as null;
                        // later refreshes still go through the provider while silent
                        // authentication stays configured.
                        SaveTokenToStore(tokenWrapper.Token, null);
                        EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("authentication_succeeded", new Dictionary<String, Object>
                        {
                            ["mode"] = "silent",
                            ["provider"] = ConfiguredAuthenticationProvider?.Name
                        }));

                        HasAuthenticated = true;
                        EventAggregator.Instance.Publish(new AuthenticatedEvent());
                        return Result<TokenResponse>.Success(tokenWrapper);
                    }
                    else
                    {
                        var message = $"Error exchanging silent authentication token with Status Code: {response.StatusCode}";
                        LoggingService.Instance.Error(message);
                        EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("authentication_failed", new Dictionary<String, Object>
                        {
                            ["mode"] = "silent",
                            ["provider"] = ConfiguredAuthenticationProvider?.Name,
                            ["stage"] = "exchange",
                            ["status_code"] = (Int32)response.StatusCode
                        }));

                        return Result<TokenResponse>.Failure(Error.FromHttpResponseMessage(response));
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("Error exchanging silent authentication token.", exception: ex);
                EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("authentication_failed", new Dictionary<String, Object>
                {
                    ["mode"] = "silent",
                    ["provider"] = ConfiguredAuthenticationProvider?.Name,
                    ["stage"] = "exchange"
                }));

                return Result<TokenResponse>.Failure(Error.FromException(ex));
            }
        }

        private Task<Result<TokenResponse>> FetchToken(Boolean isAccountSelectionRequested = false)
        {
            // Without silent authentication the user sign-out flag is not consulted, and the
            // stored refresh token is used.
            if (!IsSilentAuthenticationConfigured)
                return FetchNormalToken();

            // No session to restore once the user has signed out.
            if (IsSignedOutByUser)
                return Task.FromResult(Result<TokenResponse>.Failure(Error.FromString("Signed out by the user.")));

            return FetchSilentAuthenticationToken(isAccountSelectionRequested);
        }

        private HttpClient GetClient()
        {
            // A new client is made for each request and disposed by the caller's using block.
            var client = HttpClientUtilities.CreateClientWithProxy("Auth");

            //DefaultRequestHeaders must be configured before the client is actually used.
            client.DefaultRequestHeaders.Add("X-Product", SystemService.Instance.ApplicationCodeName);
            client.DefaultRequestHeaders.Add("X-Product-Version", SystemService.Instance.ApplicationVersion.ToString());

            return client;
        }

        private Boolean IsSignedOutSince(Int32 signOutCount)
        {
            // Any number of sign-outs since the snapshot makes the counts differ.
            return Volatile.Read(in SignOutCount) != signOutCount;
        }

        private void MarkTokenRefreshed()
        {
            Volatile.Write(ref LastTokenRefreshTicks, UtcNow().Ticks);
        }

        private void OnClientControlResolverChanged(ClientControlResolverChangedEvent e)
        {
            // Waking lets the loop apply a new refresh interval at once instead of after the next
            // poll.
            if (e.PropertyName == "TokenRefreshInterval")
                Wake();
        }

        private async Task<Result<TokenResponse>> RefreshAccessToken(Boolean isAccountSelectionRequested)
        {
            Result<TokenResponse> result;

            Task<Result<TokenResponse>> fetch;
            TaskCompletionSource<Result<TokenResponse>> completion;

            // Under the lock the caller either joins the running fetch or becomes its owner, never
            // both.
            lock (SyncObject)
            {
                if (IsFetchingToken)
                {
                    fetch = FetchTokenCompletion.Task;
                    completion = null;
                }
                else
                {
                    IsFetchingToken = true;
                    FetchTokenCompletion = completion = new TaskCompletionSource<Result<TokenResponse>>();
                    fetch = null;
                }
            }

            if (fetch != null)
            {
                // A timeout ends only this caller's wait; the owner's fetch keeps running and
                // later completes the shared task.
                if (await Task.WhenAny(fetch, Task.Delay(TokenRefreshWaitTimeout)) == fetch)
                    return await fetch;

                return Result<TokenResponse>.Failure(Error.FromString("Token refresh timed out."));
            }

            LoggingService.Instance.Warning("Attempting to refresh access token.");

            try
            {
                result = await FetchToken(isAccountSelectionRequested);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("An error occurred attempting to refresh the access token.", exception: ex);
                EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("token_refresh_api_call_failed", new Dictionary<String, Object>
                {
                    ["error"] = ex.Message
                }));

                result = Result<TokenResponse>.Failure(Error.FromException(ex));
            }
            finally
            {
                // The flag is cleared before the result is published, so callers resumed by
                // SetResult can start a fresh fetch.
                lock (SyncObject)
                {
                    IsFetchingToken = false;
                    FetchTokenCompletion = null;
                }
            }

            // Always non-null here, since only the owning caller reaches this point; this releases
            // every joined caller.
            completion.SetResult(result);

            // Only the owner clears Settings after an Unauthorized failure; joined callers
            // returned earlier.
            if (!result.IsSuccessful && result.Error?.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                Settings.Instance.Clear();

            return result;
        }

        private AuthenticationProvider ResolveConfiguredAuthenticationProvider()
        {
            // Disabled enterprise settings, a blank name or no matching provider all leave silent
            // authentication unconfigured.
            if (!ApplicationManager.EnterpriseSettingsService.Settings.IsEnabled)
                return null;

            var providerName = ApplicationManager.EnterpriseSettingsService.Settings.AuthenticationProvider;

            if (String.IsNullOrWhiteSpace(providerName))
                return null;

            // Names match case-insensitively, and the first match in discovery order wins.
            return AuthenticationProviders.FirstOrDefault(i => String.Equals(i.Name, providerName, StringComparison.OrdinalIgnoreCase));
        }

        private Result<TokenResponse> SignedOutDuringSignIn()
        {
            LoggingService.Instance.Debug("Discarded a sign-in that finished after the user signed out.");
            return Result<TokenResponse>.Failure(Error.FromString(SignedOutDuringSignInMessage));
        }

        private void TokenRefresh()
        {
            while (!IsDisposed)
            {
                // Returns on timeout or on a pulse from Wake, whichever comes first.
                Wait(TokenRefreshPollInterval);

                // Skipping goes back to the while check, so a disposal that woke the thread ends
                // the loop.
                if (IsDisposed || !IsRefreshDue(LastTokenRefreshUtc, UtcNow(), TokenRefreshInterval()))
                    continue;

                // Marked before fetching, so a failed or skipped attempt is not retried until
                // another full interval passes.
                MarkTokenRefreshed();

                // With no signed-in user there is nothing to refresh, but the timer was still
                // reset above.
                if (Settings.Instance.User == null)
                    continue;

                Boolean isFetching = false;
                TaskCompletionSource<Result<TokenResponse>> completion = null;

                lock (SyncObject)
                {
                    // If a fetch is already running, this round is skipped; the running fetch
                    // serves as the refresh.
                    if (!IsFetchingToken)
                    {
                        IsFetchingToken = isFetching = true;
                        completion = FetchTokenCompletion = new TaskCompletionSource<Result<TokenResponse>>();
                    }
                }

                if (isFetching)
                {
                    Result<TokenResponse> result = null;

                    try
                    {
                        // Blocks this dedicated thread until the fetch finishes, and never
                        // requests account selection.
                        result = FetchToken().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LoggingService.Instance.Error("An error occurred attempting to refresh the access token.", exception: ex);
                        EventAggregator.Instance.Publish<TelemetryLogEvent>(new TelemetryLogEvent("token_refresh_api_call_failed", new Dictionary<String, Object>
                        {
                            ["error"] = ex.Message
                        }));

                        result = Result<TokenResponse>.Failure(Error.FromException(ex));
                    }
                    finally
                    {
                        lock (SyncObject)
                        {
                            IsFetchingToken = false;
                            FetchTokenCompletion = null;
                        }
                    }

                    // Releases any RefreshAccessToken callers that joined this background fetch.
                    completion.SetResult(result);
                }
            }
        }

        private void Wait(TimeSpan timeout)
        {
            // Monitor.Wait releases WakeLock while waiting; a pulse sent while the thread is not
            // waiting is lost, and the next wait runs its full timeout.
            lock (WakeLock)
                Monitor.Wait(WakeLock, timeout);
        }

        private void Wake()
        {
            // Wakes at most one waiter, which is the refresh loop thread.
            lock (WakeLock)
                Monitor.Pulse(WakeLock);
        }
    }
}
