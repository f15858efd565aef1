using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.DevTools.BackgroundCapture;
using Scribe.Avalonia.Desktop.DevTools.Configurations;
using Scribe.Avalonia.Desktop.DevTools.Diagnostics;
using Scribe.Avalonia.Desktop.DevTools.ExternalCommands;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Common;

namespace Scribe.Avalonia.Desktop.DevTools;

/// <summary>
/// The Dev Tools window's state: its pages, joined through the callbacks they take. An override
/// made on one page is resolved again, so the app sees it, and the other pages re-read it.
/// </summary>
public class DevToolsViewModel : ReactiveObject, IDisposable
{
    private readonly DispatcherTimer timer;

    public DevToolsViewModel(ApplicationStateService? applicationStateService)
    {
        Diagnostics = new DiagnosticsViewModel(OnOverride);
        Flags = new FlagsViewModel(OnOverride);
        Misc = new MiscViewModel(applicationStateService, OnOverride);
        ActiveOverrides = new ActiveOverridesViewModel(OnCleared);
        WorkflowMapping = new WorkflowMappingViewModel(OnOverride);
        BackgroundCapture = new BackgroundCaptureViewModel(WorkflowMapping.AddAppTag);
        ExternalCommands = new ExternalCommandsViewModel();
        ExternalCommandHistory = new ExternalCommandHistoryViewModel();
        ExternalCommandSender = new ExternalCommandSenderViewModel();

        Flags.RefreshOverrideWarning();
        Diagnostics.DiagnosticsSessions.BeginRefresh();

        // The resource snapshot, its sparklines and the capture stats are read once a second
        // while the window is open.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            Diagnostics.Refresh();
            BackgroundCapture.Refresh();
        };
        timer.Start();
    }

    public ActiveOverridesViewModel ActiveOverrides { get; }

    public BackgroundCaptureViewModel BackgroundCapture { get; }

    public DiagnosticsViewModel Diagnostics { get; }

    public ExternalCommandHistoryViewModel ExternalCommandHistory { get; }

    public ExternalCommandsViewModel ExternalCommands { get; }

    public ExternalCommandSenderViewModel ExternalCommandSender { get; }

    public FlagsViewModel Flags { get; }

    public MiscViewModel Misc { get; }

    public WorkflowMappingViewModel WorkflowMapping { get; }

    public void Dispose()
    {
        timer.Stop();
        Diagnostics.Dispose();
        Flags.Dispose();
        Misc.Dispose();
        WorkflowMapping.Dispose();
        BackgroundCapture.Dispose();
        ExternalCommands.Dispose();
        ExternalCommandHistory.Dispose();
    }

    /// <summary>
    /// Overrides inside DevToolsOverrides.ClientControl take effect only when the state is
    /// resolved again, which also announces each changed value to the app and the pages.
    /// </summary>
    private void OnOverride()
    {
        ApplicationState.Refresh();
        Flags.RefreshOverrideWarning();
        Flags.RefreshItems();
        Misc.RefreshItems();
        WorkflowMapping.RefreshOverrides();
        ActiveOverrides.Refresh();
        BackgroundCapture.Refresh();
    }

    /// <summary>
    /// Clearing also drops the flag environment override, so the flags are read again.
    /// </summary>
    private void OnCleared()
    {
        OnOverride();
        Flags.RefreshEnvironment();
    }
}
