using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI.Responses;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;
using Scribe.Common.Utilities;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations;

/// <summary>
/// State for the DevTools Misc tab: the backend environment switch, sign-in, app diagnostics
/// (offline, dark-mode preview), the file/folder shortcuts, and the app-visibility and enterprise
/// flag item lists.
/// </summary>
public class MiscViewModel : ReactiveObject, IDisposable
{
    private readonly Dictionary<string, FlagItem> _flagItemsByProperty = new();
    private readonly Action _onOverride;
    private readonly ApplicationStateService applicationStateService;
    private readonly BackendEnvironment devEnvironment;
    private readonly BackendEnvironment localEnvironment;
    private readonly BackendEnvironment prodEnvironment;
    private readonly BackendEnvironment stagingEnvironment;
    private bool isAppOffline;
    private bool isDarkMode = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public ObservableCollection<FlagItem> AppVisibilityItems { get; } = [];

    public IReadOnlyList<BackendEnvironment> BackendEnvironments { get; }

    public ObservableCollection<FlagItem> EnterpriseItems { get; } = [];

    public bool IsAppOffline
    {
        get => isAppOffline;
        set
        {
            if (isAppOffline == value)
            {
                return;
            }
            _ = SetAppOfflineAsync(value);
        }
    }

    public bool IsDarkMode
    {
        get => isDarkMode;
        set
        {
            this.RaiseAndSetIfChanged(ref isDarkMode, value);

            if (Application.Current != null)
            {
                Application.Current.RequestedThemeVariant = value
                    ? ThemeVariant.Dark
                    : ThemeVariant.Light;
            }
        }
    }

    public bool IsNetworkBlockAvailable => ApplicationManager.DevToolsService != null;

    public BackendEnvironment LocalEnvironment => localEnvironment;

    public BackendEnvironment SelectedBackendEnvironment
    {
        get
        {
            var target = Settings.Instance.SingleTenantUrls?.Target;
            // A target that matches no listed environment, or none at all, is shown as Prod.
            return BackendEnvironments.FirstOrDefault(e => e.Name == target) ?? prodEnvironment;
        }
        set
        {
            if (SelectedBackendEnvironment == value)
            {
                return;
            }

            // Clearing all settings drops the stored session and URLs before the new backend's
            // URLs are written, so nothing from the previous backend is kept.
            Settings.Instance.Clear();
            Settings.Instance.SingleTenantUrls = value.ToSingleTenantUrls();
      // A different backend has different credentials, so any previous sign-in status no longer applies.
      localEnvironment.LoginStatus = null;
            // Raised for this property only after the new URLs are stored, so the getter re-reads
            // them.
            this.RaisePropertyChanged();
        }
    }

    public ReactiveCommand<Unit, Unit> OpenAgenticCaptureDiskQueueCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenAppDataCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenLogCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenScreenshotsCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenSessionLogsCommand { get; }

    /// <param name="onOverride">called when an override is applied or reset, to re-snapshot.</param>
    public MiscViewModel(ApplicationStateService applicationStateService, Action onOverride)
    {
        this.applicationStateService = applicationStateService;
        _onOverride = onOverride;
        // Prod carries null URLs, which leaves the built-in production endpoints in effect.
        prodEnvironment = new BackendEnvironment("Prod", null, null, null, null);
        stagingEnvironment = new BackendEnvironment("Staging", "https://api.stage.example/api/", "https://app.stage.example/", "https://auth.stage.example/", null);
        devEnvironment = new BackendEnvironment("Dev", "https://api.dev.example/api/", "https://app.dev.example/", "https://auth.dev.example/api/auth/", null);
        // Local points the API and auth URLs at port 5000.
        localEnvironment = new BackendEnvironment("Local", "http://localhost:5000/api/", "http://localhost:3000/", "http://localhost:5000/api/auth/", DevLogin);

        // The order here is the order shown in the picker; the names must stay unique because the
        // selection is matched by Name.
        BackendEnvironments = [prodEnvironment, stagingEnvironment, devEnvironment, localEnvironment];

        OpenAgenticCaptureDiskQueueCommand = ReactiveCommand.Create(() => DevToolsPaths.OpenDirectory(DevToolsPaths.AgenticCaptureDiskQueueDirectory));
        OpenAppDataCommand = ReactiveCommand.Create(() => DevToolsPaths.OpenDirectory(DevToolsPaths.AppDataDirectory));
        OpenLogCommand = ReactiveCommand.Create(() => DevToolsPaths.OpenFile(DevToolsPaths.LogPath));
        OpenScreenshotsCommand = ReactiveCommand.Create(() => DevToolsPaths.OpenDirectory(DevToolsPaths.ScreenshotsDirectory));
        OpenSessionLogsCommand = ReactiveCommand.Create(() => DevToolsPaths.OpenDirectory(DevToolsPaths.SessionLogsDirectory));

        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
        BuildAppVisibilityItems();
        BuildEnterpriseItems();
    }

    public void Dispose()
    {
        // Restore the network block on close so closing the window clears a dev-toggled offline state.
        if (isAppOffline)
        {
            // Runs synchronously on dispose, unlike the toggle, which applies the block on a
            // worker thread.
            ApplicationManager.DevToolsService?.ApplyNetworkBlock(false);
        }
        EventAggregator.Instance.Unsubscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
    }

    /// <summary>Re-reads every flag item's effective value without re-firing its setter.</summary>
    public void RefreshItems()
    {
        foreach (var item in _flagItemsByProperty.Values)
        {
            item.Refresh();
        }
    }

    private void BuildAppVisibilityItems()
    {
        AppVisibilityItems.Clear();

        var visibilityModeItem = FlagItem.Enum<VisibilityMode>(
            nameof(IApplicationState.VisibilityMode),
            () => ApplicationState.VisibilityMode,
            v =>
            {
                if (ApplicationManager.DevToolsOverrides == null)
                {
                    return;
                }
                ApplicationManager.DevToolsOverrides.VisibilityMode = v;
                _onOverride();
            });
        _flagItemsByProperty[nameof(IApplicationState.VisibilityMode)] = visibilityModeItem;
        AppVisibilityItems.Add(visibilityModeItem);
    }

    private void BuildEnterpriseItems()
    {
        EnterpriseItems.Clear();

        var item = FlagItem.Bool(
            nameof(IApplicationState.IsDeploymentCentralized),
            () => ApplicationState.IsDeploymentCentralized,
            v =>
            {
                if (ApplicationManager.DevToolsOverrides == null)
                {
                    return;
                }
                ApplicationManager.DevToolsOverrides.IsDeploymentCentralized = v;
                _onOverride();
            });
        _flagItemsByProperty[nameof(IApplicationState.IsDeploymentCentralized)] = item;
        EnterpriseItems.Add(item);
    }

    /// <summary>
    /// Signs into the environment directly against its token endpoint, stores the obtained tokens,
    /// refreshes the session and reports the result in the environment's login status.
    /// </summary>
    private async Task DevLogin(BackendEnvironment environment)
    {
        // The status is set first so the UI shows progress before the network call.
        environment.LoginStatus = "Signing in…";

        // Reset the cached session so RefreshAccessToken sees no current token and issues the token
        // grant, rather than treating a stale-but-unexpired token as a routine refresh.
        Settings.Instance.User = null;
        Settings.Instance.Token = null;
        Settings.Instance.Refresh = null;

        if (ApplicationManager.AgenticCaptureUploadService != null)
        {
            ApplicationManager.AgenticCaptureUploadService.SuppressPreferencesSync = false;
        }

        // Fetch a token from the login environment's auth endpoint, write it to the token store,
        // then let the authentication service refresh against that store to populate Settings.
        Settings.Instance.SingleTenantUrls = environment.ToSingleTenantUrls();
        var authEndpoint = ScribeAuthenticationService.ResolveAuthEndpoint(Settings.Instance.SingleTenantUrls, "v1/token/", "tokens/obtain/");
        var context = new { username = environment.LoginEmail, password = environment.LoginPassword };

        try
        {
            var content = HttpClientUtilities.CreateJsonContent(context.Serialize(false));

            using var client = HttpClientUtilities.CreateClientWithProxy();
            var response = await client.PostAsync(authEndpoint, content);
            if (!response.IsSuccessStatusCode)
            {
                environment.LoginStatus = $"Sign-in failed: HTTP {(int)response.StatusCode}";
                return;
            }

            var tokens = (await response.Content.ReadAsStringAsync()).Deserialize<TokenResponse>(false);
            // Both tokens are written before the refresh, because the refresh reads its starting
            // point from the store.
            ApplicationManager.ScribeAuthenticationService.SaveTokenToStore(tokens.Token, tokens.Refresh);

            var refreshResult = await ApplicationManager.ScribeAuthenticationService.RefreshAccessToken();
            // Basic data is fetched only after a successful refresh; a failed refresh still falls
            // through to the status check below.
            if (refreshResult?.IsSuccessful == true && applicationStateService != null)
            {
                await applicationStateService.FetchBasicData();
            }
            // A set user, not the HTTP result, decides success here, since a token can arrive
            // while the session still fails to load.
            environment.LoginStatus = Settings.Instance.User != null
                ? $"Signed in against {ApplicationManager.ScribeWebAPIService.BackendUrl}"
                : "Sign-in failed: token obtained but session did not load.";
        }
        catch (Exception ex)
        {
            environment.LoginStatus = "Sign-in error: " + ex.Message;
        }
        finally
        {
            // Auto-select the login backend in the picker before notifying, so the combo box reflects
            // the environment that was just authenticated against.
            Settings.Instance.SingleTenantUrls = environment.ToSingleTenantUrls();
            this.RaisePropertyChanged(nameof(SelectedBackendEnvironment));
        }
    }

    private void OnApplicationStateChanged(ApplicationStateChangedEvent e)
    {
        if (_flagItemsByProperty.TryGetValue(e.Property, out var item))
        {
            Dispatcher.UIThread.Post(item.Refresh);
        }
    }

    private async Task SetAppOfflineAsync(bool offline)
    {
        // WinHTTP calls can briefly hang, so apply off the UI thread; only commit the toggle on success.
        var applied = await Task.Run(() => ApplicationManager.DevToolsService?.ApplyNetworkBlock(offline) ?? false);
        Dispatcher.UIThread.Post(() =>
        {
            // The field is set directly to skip the setter, which would start another apply. A
            // failed apply puts the switch back: the switch keeps its own value when told of the
            // value it was bound to, so it is told of the asked one first.
            isAppOffline = offline;
            this.RaisePropertyChanged(nameof(IsAppOffline));

            if (!applied)
            {
                isAppOffline = !offline;
                this.RaisePropertyChanged(nameof(IsAppOffline));
            }
        });
    }
}
