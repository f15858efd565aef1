using System.Windows.Input;
using ReactiveUI;
using Scribe.Avalonia.Desktop.ViewModels.Modals.MacOS;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// The application's data context: the tray and the macOS app menu bind to it.
/// </summary>
public class ApplicationViewModel : ViewModelBase
{
    private const string AccessibilitySettingsUrl = "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility";

    public ApplicationViewModel(ShellViewModel shellViewModel)
    {
        SystemTray = new SystemTrayViewModel(shellViewModel);
        ResetPermissionsCommand = ReactiveCommand.Create(() =>
        {
            shellViewModel.Restore(true);
            PermissionsViewModel.ShowSingleton(shellViewModel, () => SystemService.Instance.LaunchUrl(AccessibilitySettingsUrl));
        });
    }

    /// <summary>
    /// The macOS "Reset Permissions" menu item: asks again for the accessibility permission.
    /// </summary>
    public ICommand ResetPermissionsCommand { get; }

    public SystemTrayViewModel SystemTray { get; }
}
