using System.Windows.Input;
using Avalonia.Threading;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// The workflow-mapping settings page: turning it on again when it is off, the Manage menu with a
/// Pause item for each offered duration (turning off asks first), the paused card, and the
/// approved applications from the user's preferences. It follows the settings and the resolved
/// state as they change.
/// </summary>
public class AgenticCaptureSettingsViewModel : ParentViewModel, IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(15);

    private readonly DispatcherTimer timer = new() { Interval = RefreshInterval };
    private IReadOnlyList<ApprovedApplication> approvedApplications = [];
    private bool isOpen;

    public AgenticCaptureSettingsViewModel(ShellViewModel parent) : base(parent)
    {
        ActivateAgenticCaptureCommand = ReactiveCommand.Create(() => ApplicationManager.AgenticCaptureService?.Resume());
        OpenCommand = ReactiveCommand.Create(() => IsOpen = true);
        OpenGeneralSettingsCommand = ReactiveCommand.Create(() => IsOpen = false);
        PauseCommand = ReactiveCommand.CreateFromTask<double>(Pause);
        PauseMenuItems = ApplicationState.PauseHours
            .Select(hours => new MenuItemViewModel(false) { Text = AgenticCaptureService.BuildLabel(hours), Command = PauseCommand, CommandParameter = hours })
            .ToList();
        EventAggregator.Instance.Subscribe<AgenticCaptureSettingChangedEvent>(OnAgenticCaptureSettingChanged);
        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
        // A timed pause ends with no event.
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        Refresh();
    }

    public ICommand ActivateAgenticCaptureCommand { get; }

    public string AgenticCaptureBannerMessage => TranslationService.Instance.GetTranslatedValue("Your activity in approved apps is not being used to find workflow insights for your team.")!;

    public string AgenticCaptureBannerTitle => TranslationService.Instance.GetTranslatedValue("Workflow mapping is off")!;

    public IReadOnlyList<ApprovedApplication> ApprovedApplications
    {
        get => approvedApplications;
        private set => this.RaiseAndSetIfChanged(ref approvedApplications, value);
    }

    /// <summary>
    /// Pausing is offered while workflow mapping runs.
    /// </summary>
    public bool ArePauseControlsVisible => IsAgenticCaptureSectionVisible && !ApplicationState.BackgroundCapture.IsPausedOrDisabled;

    /// <summary>
    /// Turned off by the user.
    /// </summary>
    public bool IsAgenticCaptureBannerVisible => IsAgenticCaptureSectionVisible && !ApplicationState.BackgroundCapture.IsUserEnabled;

    public bool IsAgenticCaptureSectionVisible => Settings.Instance.User != null && ApplicationState.BackgroundCapture.IsVisible;

    /// <summary>
    /// The page shows in place of the home screen.
    /// </summary>
    public bool IsOpen
    {
        get => isOpen;
        set
        {
            this.RaiseAndSetIfChanged(ref isOpen, value);
            Refresh();
        }
    }

    /// <summary>
    /// Paused for a while (by the user or on the server) while turned on.
    /// </summary>
    public bool IsPaused => IsAgenticCaptureSectionVisible && ApplicationState.BackgroundCapture.IsUserEnabled && ApplicationState.BackgroundCapture.IsPaused;

    public ICommand OpenCommand { get; }

    public ICommand OpenGeneralSettingsCommand { get; }

    public string PausedMessage => Settings.Instance.AgenticCaptureSettings.PausedUntil is { } until && until > DateTime.Now
        ? string.Format(TranslationService.Instance.GetTranslatedValue("Paused until {0}")!, until.Date == DateTime.Today ? $"{until:t}" : $"{until:ddd} {until:t}")
        : TranslationService.Instance.GetTranslatedValue("Paused")!;

    public ICommand PauseCommand { get; }

    public IReadOnlyList<MenuItemViewModel> PauseMenuItems { get; }

    public void Dispose()
    {
        timer.Stop();
        EventAggregator.Instance.Unsubscribe<AgenticCaptureSettingChangedEvent>(OnAgenticCaptureSettingChanged);
        EventAggregator.Instance.Unsubscribe<ApplicationStateChangedEvent>(OnApplicationStateChanged);
    }

    /// <summary>
    /// Reads the state again: the approved applications are the app tags of the user's preferences.
    /// </summary>
    public void Refresh()
    {
        foreach (var name in new[] { nameof(ArePauseControlsVisible), nameof(IsAgenticCaptureBannerVisible), nameof(IsAgenticCaptureSectionVisible), nameof(IsPaused), nameof(PausedMessage) })
        {
            this.RaisePropertyChanged(name);
        }

        var tags = Settings.Instance.AgenticCaptureSettings.AppTags;

        if (!tags.Select(tag => tag.ID).SequenceEqual(ApprovedApplications.Select(application => application.ID)))
        {
            ApprovedApplications = tags.Select(tag => new ApprovedApplication(tag)).ToList();
        }
    }

    private void OnAgenticCaptureSettingChanged(AgenticCaptureSettingChangedEvent e) => Dispatcher.UIThread.Post(Refresh);

    private void OnApplicationStateChanged(ApplicationStateChangedEvent e) => Dispatcher.UIThread.Post(Refresh);

    /// <summary>
    /// Turning off (no duration) asks first; declined, nothing changes.
    /// </summary>
    private async Task Pause(double hours)
    {
        if (AgenticCaptureService.RequiresConfirmation(hours))
        {
            using var confirmation = new PauseAgenticCaptureViewModel(Parent, Parent.Shell);

            if (!await confirmation.Show())
            {
                return;
            }
        }

        ApplicationManager.AgenticCaptureService?.Pause(hours);
    }

    /// <summary>
    /// An approved application as a chip; one with a web address opens it.
    /// </summary>
    public class ApprovedApplication(AppTag tag)
    {
        public ICommand? Command { get; } = string.IsNullOrEmpty(tag.RootDomainUrl) ? null : ReactiveCommand.Create(() => SystemService.Instance.LaunchUrl(tag.RootDomainUrl!));

        public string? IconUrl => tag.IconUrl;

        public Guid ID => tag.ID;

        public string Name => tag.Name;
    }
}
