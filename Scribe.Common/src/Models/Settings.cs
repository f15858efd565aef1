using System.Runtime.CompilerServices;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;

namespace Scribe.Common.Models;

/// <summary>
/// The user's persisted settings, kept as JSON in the local application data folder. Every
/// change is saved and published as SettingChangedEvent with the property's name.
/// </summary>
public class Settings
{
    internal const string Filename = "Settings";

    private static readonly object SyncObject = new();
    private static Settings instance;

    private AgenticCaptureSettings agenticCaptureSettings = new();
    private GrowthState? growthState;
    private LivePreviewState livePreviewState = LivePreviewState.OneStep;
    private LogLevel logLevel = LogLevel.Information;
    private OrganizationPolicies? organizationPolicies;
    private string? refresh;
    private SingleTenantUrls? singleTenantUrls;
    private SuperOrganizationAdminInformation? superOrganizationAdminInformation;
    private string? taskID;
    private string? token;
    private User? user;

    public static Settings Instance
    {
        get
        {
            lock (SyncObject)
            {
                return instance ??= Load();
            }
        }
    }

    /// <summary>
    /// True while the file is being read, so setters neither save nor publish.
    /// </summary>
    internal static bool IsLoading { get; private set; }

    [JsonPropertyName("agentic_capture_settings")]
    public AgenticCaptureSettings AgenticCaptureSettings { get => agenticCaptureSettings; set => Set(ref agenticCaptureSettings, value ?? new()); }

    [JsonPropertyName("growth_state")]
    public GrowthState? GrowthState { get => growthState; set => Set(ref growthState, value); }

    [JsonPropertyName("live_preview_state")]
    public LivePreviewState LivePreviewState { get => livePreviewState; set => Set(ref livePreviewState, value); }

    [JsonPropertyName("log_level")]
    public LogLevel LogLevel { get => logLevel; set => Set(ref logLevel, value); }

    [JsonPropertyName("organization_policies")]
    public OrganizationPolicies? OrganizationPolicies { get => organizationPolicies; set => Set(ref organizationPolicies, value); }

    /// <summary>
    /// The refresh token.
    /// </summary>
    [JsonPropertyName("refresh")]
    public string? Refresh { get => refresh; set => Set(ref refresh, value); }

    [JsonPropertyName("single_tenant_urls")]
    public SingleTenantUrls? SingleTenantUrls { get => singleTenantUrls; set => Set(ref singleTenantUrls, value); }

    [JsonPropertyName("super_organization_admin_information")]
    public SuperOrganizationAdminInformation? SuperOrganizationAdminInformation { get => superOrganizationAdminInformation; set => Set(ref superOrganizationAdminInformation, value); }

    /// <summary>
    /// The web app's task that new Scribes are linked to.
    /// </summary>
    [JsonPropertyName("task_id")]
    public string? TaskID { get => taskID; set => Set(ref taskID, value); }

    /// <summary>
    /// The access token.
    /// </summary>
    [JsonPropertyName("token")]
    public string? Token { get => token; set => Set(ref token, value); }

    [JsonPropertyName("user")]
    public User? User { get => user; set => Set(ref user, value); }

    private static string Path => System.IO.Path.Combine(SystemService.Instance.LocalApplicationDataPath, Filename);

    /// <summary>
    /// Forgets the session and the backend it belongs to: tokens, user data, task and tenant URLs.
    /// Preferences of this computer (log level, live preview) stay.
    /// </summary>
    public void Clear()
    {
        User = null;
        Token = null;
        Refresh = null;
        TaskID = null;
        GrowthState = null;
        SuperOrganizationAdminInformation = null;
        OrganizationPolicies = null;
        SingleTenantUrls = null;
        AgenticCaptureSettings = new();
    }

    public void Save()
    {
        lock (SyncObject)
        {
            try
            {
                SystemService.Instance.SaveFile(Path, this.Serialize());
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Error("Could not save the settings.", exception);
            }
        }
    }

    private static Settings Load()
    {
        IsLoading = true;

        try
        {
            return SystemService.Instance.ReadFile(Path)?.Deserialize<Settings>() ?? new Settings();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;

        if (IsLoading)
        {
            return;
        }

        Save();
        EventAggregator.Instance.Publish(new SettingChangedEvent(name));
    }
}
