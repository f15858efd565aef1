/*
 * Builds boolean FlagItem rows whose getters read a dev-tools override first and fall back to the
 * flag-manager service, and whose setters write only the override. The rows are indexed by
 * IApplicationState property name, so an ApplicationStateChangedEvent refreshes the matching row
 * on the UI thread. Switching the SDK key stores an environment override, waits for the service to
 * reload, then posts one UI-thread pass that re-announces the toggle, refreshes every row and
 * calls the snapshot callback. Dispose releases ClientControl and the event subscription.
 */
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Providers;
using Scribe.Common.Services;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;

namespace Scribe.Avalonia.Desktop.DevTools.Configurations;

/// <summary>
/// State for the DevTools Flags tab: the per-PC client-control (LaunchDarkly) items, the
/// environment switch, flag reset, and the flag item list built off the IFlagManagerService
/// provider.
/// </summary>
public class FlagsViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Keys are nameof(IApplicationState.X) strings; OnApplicationStateChanged looks rows up by
    /// e.Property.
    /// </summary>
    private readonly Dictionary<string, FlagItem> _flagItemsByProperty = new();
    private readonly Action _onOverride;
    private bool showFlagsOverrideWarning;

    public ClientControlViewModel ClientControl { get; }

    /// <summary>
    /// Null when the active flag manager is absent or of another type. That hides the environment
    /// toggle and makes the refresh and switch paths return early.
    /// </summary>
    private LaunchDarklyFlagManagerService LdService => ApplicationManager.FlagManagerService as LaunchDarklyFlagManagerService;

    public bool IsLaunchDarklyAvailable => LdService != null;

    /// <summary>
    /// The getter always reads the service, so the toggle shows its old value until
    /// PostEnvironmentRefresh raises the change after the switch completes.
    /// </summary>
    public bool IsUsingProdSdkKey
    {
        get => LdService?.IsUsingProdSdkKey ?? false;
        set
        {
            if (LdService == null || LdService.IsUsingProdSdkKey == value)
            {
                return;
            }
            // The task is discarded, so the setter returns before the environment has switched.
            _ = SwitchLaunchDarklyEnvironmentAsync(value);
        }
    }

    public ObservableCollection<FlagItem> FlagItems { get; } = [];

    public bool ShowFlagsOverrideWarning
    {
        get => showFlagsOverrideWarning;
        private set => this.RaiseAndSetIfChanged(ref showFlagsOverrideWarning, value);
    }

    public ReactiveCommand<Unit, Unit> ResetFlagOverridesCommand { get; }

    /// <param name="onOverride">called when an override is applied or reset, to re-snapshot.</param>
    public FlagsViewModel(Action onOverride)
    {
        _onOverride = onOverride;
        ClientControl = new ClientControlViewModel(onOverride);
        ResetFlagOverridesCommand = ReactiveCommand.Create(ResetFlagOverrides);
        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
        BuildFlagItems();
    }

    public void Dispose()
    {
        ClientControl.Dispose();
        EventAggregator.Instance.Unsubscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
    }

    /// <summary>Re-reads the LaunchDarkly environment, then refreshes the environment toggle and the flag items.</summary>
    public void RefreshEnvironment()
    {
        _ = RefreshLaunchDarklyEnvironmentAsync();
    }

    /// <summary>Re-reads every flag item's effective value without re-firing its setter.</summary>
    public void RefreshItems()
    {
        foreach (var item in _flagItemsByProperty.Values)
        {
            item.Refresh();
        }
        // ClientControl's rows are not in _flagItemsByProperty, so they are refreshed in a
        // separate loop.
        foreach (var item in ClientControl.Items)
        {
            item.Refresh();
        }
    }

    public void RefreshOverrideWarning()
    {
        // Evaluates to false when no override store exists.
        ShowFlagsOverrideWarning = ApplicationManager.DevToolsOverrides?.HasFlagOverrides ?? false;
    }

    private void BuildFlagItems()
    {
        // Without a flag manager the method returns before adding anything, so FlagItems stays
        // empty after construction.
        if (ApplicationManager.FlagManagerService == null)
        {
            return;
        }

        // Both collections are cleared so that a rebuild neither duplicates rows nor leaves stale
        // keys behind.
        FlagItems.Clear();
        _flagItemsByProperty.Clear();

        // Registers the row in the lookup under the state property name and in the visible list
        // under the label.
        void AddFlag(string stateProp, string label, Func<bool> getValue, Action<bool> onChange)
        {
            var item = FlagItem.Bool(label, getValue, onChange);
            _flagItemsByProperty[stateProp] = item;
            FlagItems.Add(item);
        }

        // Example: with no override and the service reporting true, the getter returns true. An
        // override of false wins over the service. With neither source present, the row shows
        // false.
        AddFlag(nameof(IApplicationState.IsDesktopWhitescreenFixEnabled), "desktop_whitescreen_fix",
            () => ApplicationManager.DevToolsOverrides?.IsDesktopWhitescreenFixEnabled ?? ApplicationManager.FlagManagerService?.IsDesktopWhitescreenFixEnabled ?? false,
            FlagSetter(v => ApplicationManager.DevToolsOverrides.IsDesktopWhitescreenFixEnabled = v));
        AddFlag(nameof(IApplicationState.IsDxgiScreenCaptureEnabled), "desktop_dxgi_screen_capture",
            () => ApplicationManager.DevToolsOverrides?.IsDxgiScreenCaptureEnabled ?? ApplicationManager.FlagManagerService?.IsDxgiScreenCaptureEnabled ?? false,
            FlagSetter(v => ApplicationManager.DevToolsOverrides.IsDxgiScreenCaptureEnabled = v));
        AddFlag(nameof(IApplicationState.IsIgnoreWindowsFallbackEnabled), "desktop_ignore_windows_fallback",
            () => ApplicationManager.DevToolsOverrides?.IsIgnoreWindowsFallbackEnabled ?? ApplicationManager.FlagManagerService?.IsIgnoreWindowsFallbackEnabled ?? false,
            FlagSetter(v => ApplicationManager.DevToolsOverrides.IsIgnoreWindowsFallbackEnabled = v));
        AddFlag(nameof(IApplicationState.IsInputHookDedicatedThreadEnabled), "desktop_input_hook_dedicated_thread",
            () => ApplicationManager.DevToolsOverrides?.IsInputHookDedicatedThreadEnabled ?? ApplicationManager.FlagManagerService?.IsInputHookDedicatedThreadEnabled ?? false,
            FlagSetter(v => ApplicationManager.DevToolsOverrides.IsInputHookDedicatedThreadEnabled = v));
        AddFlag(nameof(IApplicationState.IsMultiLingualVoiceTranscriptionEnabled), "voice_transcription_multilingual",
            () => ApplicationManager.DevToolsOverrides?.IsMultiLingualVoiceTranscriptionEnabled ?? ApplicationManager.FlagManagerService?.IsMultiLingualVoiceTranscriptionEnabled ?? false,
            FlagSetter(v => ApplicationManager.DevToolsOverrides.IsMultiLingualVoiceTranscriptionEnabled = v));
    }

    /// <summary>
    /// Events for properties with no row here are ignored.
    /// </summary>
    private void OnApplicationStateChanged(ApplicationStateChangedEvent e)
    {
        if (_flagItemsByProperty.TryGetValue(e.Property, out var item))
        {
            // Posting moves Refresh, and the PropertyChanged it raises, onto the UI thread
            // whichever thread published the event.
            Dispatcher.UIThread.Post(item.Refresh);
        }
    }

    private void PostEnvironmentRefresh()
    {
        // The caller runs after an await, so the toggle notification, the item refresh and the
        // snapshot are posted together and run in that order.
        Dispatcher.UIThread.Post(() =>
        {
            this.RaisePropertyChanged(nameof(IsUsingProdSdkKey));
            RefreshItems();
            _onOverride();
        });
    }

    private async Task RefreshLaunchDarklyEnvironmentAsync()
    {
        if (LdService == null)
        {
            return;
        }
        await LdService.RefreshEnvironmentAsync();
        PostEnvironmentRefresh();
    }

    private void ResetFlagOverrides()
    {
        ApplicationManager.DevToolsOverrides?.ResetFlags();
        // Runs even when no override store exists, so the snapshot is taken either way.
        _onOverride();
    }

    /// <summary>
    /// Persists the new LaunchDarkly environment override and re-reads the environment.
    /// </summary>
    private async Task SwitchLaunchDarklyEnvironmentAsync(bool useProd)
    {
        if (ApplicationManager.DevToolsOverrides == null)
        {
            return;
        }
        var environment = useProd ? "prod" : "dev";
        // Prod is stored as null rather than "prod": useProd false stores "dev", and useProd true
        // stores null.
        ApplicationManager.DevToolsOverrides.LaunchDarklyEnvironment = environment == "prod" ? null : environment;
        await RefreshLaunchDarklyEnvironmentAsync();
    }

    /// <summary>Wraps a typed flag override so it is a no-op while the dev-tools overrides are unavailable.</summary>
    private Action<bool> FlagSetter(Action<bool> setter)
        => v =>
           {
               // With no override store, the row's own value still changes but nothing is stored
               // and _onOverride is not called; the next Refresh shows the effective value again.
               if (ApplicationManager.DevToolsOverrides == null)
               {
                   return;
               }
               // The snapshot callback runs only after the override has been written.
               setter(v);
               _onOverride();
           };
}
