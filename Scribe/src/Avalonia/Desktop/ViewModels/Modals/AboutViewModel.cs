/*
 * Backs the About modal by showing the application version and turning every tenth tap on the logo
 * into a prompt that switches logging between Information and Debug. Taps are counted in an
 * instance field that resets at the threshold, and each confirmed change is written to the shared
 * Settings instance and saved.
 */
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Input;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.Views.Modals;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels.Modals;

public class AboutViewModel : ModalViewModel<AboutView>
{
    private const int AdvancedLogsToggleClickThreshold = 10;

    public override bool AutoFitHeight => true;

    public string Version => SystemService.Instance.ApplicationVersion.ToString();

    private int numberOfClicks;

    public ICommand LogoTappedCommand { get; }

    public AboutViewModel(ShellViewModel parent) : base(parent)
    {
        LogoTappedCommand = ReactiveCommand.CreateFromTask(OnLogoTappedAsync);
    }

    private async Task OnLogoTappedAsync()
    {
        numberOfClicks++;
        // Taps one through nine only increment the count; on the tenth, numberOfClicks is 10,
        // which is not below 10, so the prompt logic runs.
        if (numberOfClicks < AdvancedLogsToggleClickThreshold)
        {
            return;
        }

        // After the reset, another ten taps are needed before the next prompt.
        numberOfClicks = 0;

        var enableAdvancedLogs = Settings.Instance.LogLevel == LogLevel.Information;
        if (enableAdvancedLogs)
        {
            enableAdvancedLogs = await YesNoCancelViewModel.YesNo(Parent, TranslationService.Instance.GetTranslatedValue("Enable Advanced Logs"), TranslationService.Instance.GetTranslatedValue("Would you like to enable advanced logs?")).Show(showScribeHeader: false, showNotificationHeader: false);
        }

        if (enableAdvancedLogs)
        {
            Settings.Instance.LogLevel = LogLevel.Debug;
            Settings.Instance.Save();
            return;
        }

        // If the enable prompt was declined, the level is still Information, so this is false and
        // no second prompt appears. The disable prompt is reached only when the level started as
        // something other than Information.
        var disableAdvancedLogs = Settings.Instance.LogLevel != LogLevel.Information;
        if (disableAdvancedLogs)
        {
            disableAdvancedLogs = await YesNoCancelViewModel.YesNo(Parent, TranslationService.Instance.GetTranslatedValue("Disable Advanced Logs"), TranslationService.Instance.GetTranslatedValue("Would you like to disable advanced logs?")).Show(showScribeHeader: false, showNotificationHeader: false);
        }

        if (disableAdvancedLogs)
        {
            Settings.Instance.LogLevel = LogLevel.Information;
            Settings.Instance.Save();
        }
    }
}
