// Stand-in for the LaunchDarkly client SDK, which the package registry here does not serve.
// It is compiled into Scribe.Common behind the project's own IFlagManagerService. Instead of
// LaunchDarkly's service it reads the flags of an environment ("prod" or "dev") as one JSON
// object, flag key to value, from GET {BackendUrl}flags/{environment}/ on the product back end
// (the back-end stand-in in stubs/ScribeBackend serves and stores them).

using System.Text.Json;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models.ClientConfig;
using Scribe.Common.Services;
using Scribe.Common.Utilities;

namespace Scribe.Common.Providers;

public class LaunchDarklyFlagManagerService : IFlagManagerService, IDisposable
{
    internal const string ClientControlFlag = "desktop_client_control";
    internal const string ExternalCommandsFlag = "desktop_external_commands";

    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMinutes(1);

    private readonly HttpClient client = HttpClientUtilities.CreateClientWithProxy("Flags");
    private readonly HashSet<string> publishedCommandIds = [];
    private readonly Timer timer;
    private Dictionary<string, JsonElement> flags = [];

    public LaunchDarklyFlagManagerService() : this(DefaultPollInterval) { }

    internal LaunchDarklyFlagManagerService(TimeSpan pollInterval)
    {
        timer = new Timer(_ => Refresh(), null, pollInterval, pollInterval);
    }

    public ClientControlOverrideConfig? ClientControl { get; private set; }

    public bool IsBrandRefreshMay2026Enabled => Bool("brand_refresh_may_2026");
    public bool IsDesktopWhitescreenFixEnabled => Bool("desktop_whitescreen_fix");
    public bool IsDxgiScreenCaptureEnabled => Bool("desktop_dxgi_screen_capture");
    public bool IsIgnoreWindowsFallbackEnabled => Bool("desktop_ignore_windows_fallback");
    public bool IsInputHookDedicatedThreadEnabled => Bool("desktop_input_hook_dedicated_thread");
    public bool IsMultiLingualVoiceTranscriptionEnabled => Bool("voice_transcription_multilingual");

    /// <summary>
    /// True unless Dev Tools chose the "dev" environment.
    /// </summary>
    public bool IsUsingProdSdkKey => ApplicationManager.DevToolsOverrides?.LaunchDarklyEnvironment != "dev";

    public void Dispose()
    {
        timer.Dispose();
        client.Dispose();
    }

    public void Refresh() => _ = RefreshEnvironmentAsync();

    /// <summary>
    /// Reads the environment's flags, publishes FlagChangedEvent for each property that changed,
    /// and hands each new remote command to the external command service.
    /// </summary>
    public async Task RefreshEnvironmentAsync()
    {
        var environment = IsUsingProdSdkKey ? "prod" : "dev";
        var backendUrl = ApplicationManager.ScribeWebAPIService?.BackendUrl ?? IScribeWebAPIService.DefaultBackendUrl;
        var result = await ScribeWebAPIService.Send<Dictionary<string, JsonElement>>(client, HttpMethod.Get, $"{backendUrl}flags/{environment}/", () => null, "flags");

        if (!result.IsSuccessful)
        {
            return;
        }

        Apply(result.Value ?? []);
    }

    internal void Apply(Dictionary<string, JsonElement> newFlags)
    {
        var properties = typeof(LaunchDarklyFlagManagerService).GetProperties().Where(i => i.PropertyType == typeof(bool) && i.Name != nameof(IsUsingProdSdkKey)).ToList();
        var before = properties.ToDictionary(i => i.Name, i => i.GetValue(this));
        var clientControlBefore = ClientControl?.Serialize(false);

        flags = newFlags;
        ClientControl = newFlags.TryGetValue(ClientControlFlag, out var control) ? control.GetRawText().Deserialize<ClientControlOverrideConfig>() : null;

        if (ClientControl != null && newFlags.TryGetValue("desktop_asset_information", out var assetInformation) && assetInformation.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            ClientControl.IsAssetInformationEnabled = assetInformation.GetBoolean();
        }

        foreach (var property in properties.Where(i => !Equals(before[i.Name], i.GetValue(this))))
        {
            EventAggregator.Instance.Publish(new FlagChangedEvent(property.Name));
        }

        if (clientControlBefore != ClientControl?.Serialize(false))
        {
            EventAggregator.Instance.Publish(new FlagChangedEvent(nameof(ClientControl)));
        }

        var commands = newFlags.TryGetValue(ExternalCommandsFlag, out var value)
            ? ExternalCommandUtilities.GetFlagCommands(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText())
            : [];

        foreach (var command in commands)
        {
            bool isNew;

            lock (publishedCommandIds)
            {
                isNew = publishedCommandIds.Add(command.Id);
            }

            if (isNew)
            {
                EventAggregator.Instance.Publish(new ExternalCommandReceivedEvent(command));
            }
        }
    }

    private bool Bool(string key) => flags.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.True;
}
