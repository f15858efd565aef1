using System.Windows.Input;
using ReactiveUI;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.ViewModels;

/// <summary>
/// What the signed-in user can do from the home screen besides recording: about, report a
/// problem with the logs, sign out and quit.
/// </summary>
public class UserActionsViewModel : ParentViewModel
{
    public UserActionsViewModel(ShellViewModel parent, WarningsViewModel warnings) : base(parent)
    {
        Warnings = warnings;
        AboutCommand = ReactiveCommand.CreateFromTask(ShowAboutAsync);
        ReportProblemCommand = ReactiveCommand.CreateFromTask(ReportProblemAsync);
        SignOutCommand = ReactiveCommand.CreateFromTask(() => ApplicationManager.ScribeAuthenticationService?.SignOut() ?? Task.CompletedTask);
        QuitCommand = ReactiveCommand.CreateFromTask(() => Parent.RequestQuit(Parent.Shell));
    }

    public ICommand AboutCommand { get; }

    public string? Email => Settings.Instance.User?.Email;

    public ICommand QuitCommand { get; }

    public ICommand ReportProblemCommand { get; }

    public ICommand SignOutCommand { get; }

    public WarningsViewModel Warnings { get; }

    public void Revalidate() => this.RaisePropertyChanged(nameof(Email));

    /// <summary>
    /// Sends the session log with the user's description, to the address given for the reply, and
    /// tells the outcome in a toast.
    /// </summary>
    internal async Task ReportProblemAsync()
    {
        using var viewModel = new EmailLogsViewModel(Parent, true) { Email = Settings.Instance.User?.Email ?? string.Empty };

        if (!await viewModel.Show())
        {
            return;
        }

        var log = string.Empty;
        ApplicationManager.SessionLoggingService?.TryGetSessionLog(out log);
        var result = await SessionLogReportService.Instance.SendAsync(log, viewModel.Email, viewModel.ProblemDescription);

        if (!result.IsSuccessful)
        {
            LoggingService.Instance.Warning($"The logs were not sent: {result.Error?.Details}");
        }

        Parent.AddToast(new ToastViewModel(result.IsSuccessful ? UserInterfaceType.Success : UserInterfaceType.Error)
        {
            Title = TranslationService.Instance.GetTranslatedValue(result.IsSuccessful ? "Thanks, your logs were sent." : "Your logs could not be sent. Please try again."),
            Duration = TimeSpan.FromSeconds(8)
        });
    }

    private async Task ShowAboutAsync()
    {
        using var viewModel = new AboutViewModel(Parent);
        await viewModel.Show();
    }
}
