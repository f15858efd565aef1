using Avalonia.Controls;
using Avalonia.Threading;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// The main window's view model: sign-in or home, the warnings both show, the toasts, and the
/// window's showing, hiding, quitting and updating.
/// </summary>
public class ShellViewModel : ViewModelBase, IDisposable
{
    public ShellViewModel()
    {
        Warnings = new WarningsViewModel(this);
        Login = new LoginViewModel(this, Warnings);

        // Home follows sign-in and sign-out through its setting event; a user signed in at launch
        // is set here.
        Home = new HomeViewModel(this, Warnings) { IsVisible = Settings.Instance.User != null };
        RecordingControls = new RecordingControlsViewModel(this);
        EventAggregator.Instance.Subscribe<SettingChangedEvent>(OnSettingChangedEvent);
    }

    public ApplicationStateService? ApplicationStateService { get; set; }

    public HomeViewModel Home { get; }

    /// <summary>
    /// True while no recording runs and no dialog is open on the main window, when it may be
    /// brought forward or open a dialog of its own.
    /// </summary>
    public bool IsIdle =>
        ApplicationManager.ManualScribeCaptureService?.IsRunning != true && (Shell?.OwnedWindows.Count ?? 0) == 0;

    public bool IsQuitting { get; private set; }

    public override bool IsToastable => true;

    public LoginViewModel Login { get; }

    /// <summary>
    /// The recording flow: capture options, mini controls, boundary and the upload's outcome.
    /// </summary>
    public RecordingControlsViewModel? RecordingControls { get; set; }

    public Shell? Shell { get; set; }

    public WarningsViewModel Warnings { get; }

    public void BringToFront() => Restore(true);

    public void Dispose()
    {
        EventAggregator.Instance.Unsubscribe<SettingChangedEvent>(OnSettingChangedEvent);
        Login.Dispose();
        Home.Dispose();
        Warnings.Dispose();
        RecordingControls?.Dispose();
    }

    public void Hide() => HideWindow();

    public void HideWindow() => Shell?.Hide();

    public bool IsApplicationUpdateAllowed() =>
        ApplicationManager.ApplicationUpdateService is { IsEnabled: true, IsInstalling: false };

    /// <summary>
    /// Downloads and installs the update the user accepted.
    /// </summary>
    public async Task PerformUpdate(ApplicationUpdateManifest manifest)
    {
        if (!IsApplicationUpdateAllowed() || !await ApplicationManager.ApplicationUpdateService!.DownloadAndInstall(manifest))
        {
            LoggingService.Instance.Warning($"The update to {manifest?.Version} was not installed.");
        }
    }

    /// <summary>
    /// Quits, first asking while a recording runs; the question is owned by the given window, or
    /// by the main window brought forward.
    /// </summary>
    public async Task RequestQuit(Window? owner)
    {
        if (IsQuitting)
        {
            return;
        }

        if (ApplicationManager.ManualScribeCaptureService?.IsRunning == true)
        {
            if (owner == null)
            {
                Restore(true);
            }

            using var confirmation = new ConfirmCloseViewModel(this, owner);

            if (!await confirmation.Show())
            {
                return;
            }
        }

        IsQuitting = true;
        ApplicationStateService?.Shutdown();
    }

    /// <summary>
    /// Installs the latest version when it is newer than this one (the update-application
    /// command); silent installs without the installer's windows.
    /// </summary>
    public async Task RequestUpdate(bool silent)
    {
        var service = ApplicationManager.ApplicationUpdateService;

        if (!IsApplicationUpdateAllowed())
        {
            LoggingService.Instance.Information("An update was requested, but updates are not allowed now.");
            return;
        }

        var manifest = await service!.GetLatestVersion();

        if (manifest?.Version == null || manifest.Version <= SystemService.Instance.ApplicationVersion)
        {
            LoggingService.Instance.Information($"An update was requested; no version newer than {SystemService.Instance.ApplicationVersion} was found.");
            return;
        }

        if (!await service.Download(manifest) || !await service.Install(manifest, silent))
        {
            LoggingService.Instance.Warning($"The requested update to {manifest.Version} was not installed.");
        }
    }

    /// <summary>
    /// Shows the main window; activate also brings it in front of other applications.
    /// </summary>
    public void Restore(bool activate = false)
    {
        if (Shell == null)
        {
            return;
        }

        if (Shell.WindowState == WindowState.Minimized)
        {
            Shell.WindowState = WindowState.Normal;
        }

        Shell.Show();

        if (activate)
        {
            Shell.Activate();
        }
    }

    /// <summary>
    /// The home screen's errors and actions follow the account data.
    /// </summary>
    private void OnSettingChangedEvent(SettingChangedEvent args)
    {
        if (args.Name is nameof(Settings.User) or nameof(Settings.SuperOrganizationAdminInformation))
        {
            Dispatcher.UIThread.Post(Home.Revalidate);
        }
    }
}
