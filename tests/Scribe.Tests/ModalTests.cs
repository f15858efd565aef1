using Avalonia;
using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Avalonia.Desktop.ViewModels.Modals.MacOS;
using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.UserData;
using Scribe.Common.Services;

namespace Scribe.Tests;

public class ModalTests : TestBase
{
    [Fact]
    public void TenTapsOnTheAboutLogoSwitchAdvancedLogsOnAndOff()
    {
        Ui(async () =>
        {
            StartShell();
            ViewModel.Restore();
            ViewModel.Home.UserActions.AboutCommand.Execute(null);
            var about = await ModalAsync<AboutViewModel>();
            Assert.Equal(SystemService.Instance.ApplicationVersion.ToString(), about.Version);

            for (var i = 0; i < 9; i++)
            {
                about.LogoTappedCommand.Execute(null);
            }

            Assert.DoesNotContain(ApplicationManager.DialogService!.Windows, i => i.DataContext is YesNoCancelViewModel);
            about.LogoTappedCommand.Execute(null);
            var question = await ModalAsync<YesNoCancelViewModel>();
            Assert.Equal("Enable Advanced Logs", question.Header);
            Assert.False(question.IsCancelVisible);
            question.YesCommand.Execute(null);
            await WaitUntil(() => Settings.Instance.LogLevel == LogLevel.Debug);

            for (var i = 0; i < 10; i++)
            {
                about.LogoTappedCommand.Execute(null);
            }

            question = await ModalAsync<YesNoCancelViewModel>();
            Assert.Equal("Disable Advanced Logs", question.Header);
            question.NoCommand.Execute(null);
            await WaitUntil(() => !ApplicationManager.DialogService.Windows.Any(i => i.DataContext is YesNoCancelViewModel));
            Assert.Equal(LogLevel.Debug, Settings.Instance.LogLevel);
        });
    }

    [Fact]
    public void ResetPermissionsShowsItsDialogAgainOnceTheLastOneClosed()
    {
        Ui(async () =>
        {
            StartShell();
            var application = (ApplicationViewModel)Application.Current!.DataContext!;

            application.ResetPermissionsCommand.Execute(null);
            var permissions = await ModalAsync<PermissionsViewModel>();
            permissions.Close();
            await WaitUntil(() => !ApplicationManager.DialogService!.Windows.Any(i => i.DataContext is PermissionsViewModel));
            await Task.Delay(200);

            // Closed by the user this time.
            application.ResetPermissionsCommand.Execute(null);
            var again = await ModalAsync<PermissionsViewModel>();
            Assert.NotSame(permissions, again);
            ApplicationManager.DialogService.Windows.Single(i => i.DataContext == again).Close();
            await Task.Delay(200);

            application.ResetPermissionsCommand.Execute(null);
            Assert.NotSame(again, await ModalAsync<PermissionsViewModel>());
        });
    }

    [Fact]
    public void ReportAProblemChecksItsFieldsSendsTheLogsAndTellsTheOutcome()
    {
        Ui(async () =>
        {
            UseBackend();
            ApplicationManager.SessionLoggingService = new SessionLoggingService();
            StartShell();
            ViewModel.Restore();

            var report = ViewModel.Home.UserActions.ReportProblemAsync();
            var form = await ModalAsync<EmailLogsViewModel>();
            Assert.False(form.CanSend);
            Assert.Equal(["Problem description required."], form.GetErrors(nameof(form.ProblemDescription)).Cast<string>());
            Assert.Equal(["Email required."], form.GetErrors(nameof(form.Email)).Cast<string>());
            form.Email = "not an address";
            Assert.Equal(["Not a valid email."], form.GetErrors(nameof(form.Email)).Cast<string>());
            form.Email = "me@example.test";
            form.ProblemDescription = "The capture stopped by itself.";
            Assert.True(form.CanSend);
            form.SendCommand.Execute(null);
            await report;

            var sent = Backend.State.Received["emailed_session_logs"].Last();
            Assert.Equal("me@example.test", (string)sent["metadata"]!["email"]!);
            Assert.Equal("The capture stopped by itself.", (string)sent["metadata"]!["description"]!);
            Assert.Equal(UserInterfaceType.Success, Assert.Single(ViewModel.Toasts).UserInterfaceType);

            // With the back end out of reach the user is told it failed.
            ViewModel.Toasts.Clear();
            Settings.Instance.SingleTenantUrls = new SingleTenantUrls("http://127.0.0.1:9/api/", "http://127.0.0.1:9/", "Local");
            report = ViewModel.Home.UserActions.ReportProblemAsync();
            form = await ModalAsync<EmailLogsViewModel>();
            form.ProblemDescription = "Again.";
            form.SendCommand.Execute(null);
            await report;
            Assert.Equal(UserInterfaceType.Error, Assert.Single(ViewModel.Toasts).UserInterfaceType);
        });
    }

    [Fact]
    public void QuittingWhileRecordingAsksFirstAndTheUnfinishedScribeIsOfferedAtTheNextLaunch()
    {
        Ui(async () =>
        {
            Settings.Instance.User = new User { Email = "me@example.test", CanRecord = true };
            ApplicationManager.ManualScribeCaptureService = new ManualScribeCaptureService();
            StartShell();
            ViewModel.Restore();
            ApplicationManager.ManualScribeCaptureService.Start(new ScribeBuilderOptions());

            var quit = ViewModel.RequestQuit(null);
            (await ModalAsync<ConfirmCloseViewModel>()).ContinueCaptureCommand.Execute(null);
            await quit;
            Assert.False(ViewModel.IsQuitting);

            quit = ViewModel.RequestQuit(null);
            (await ModalAsync<ConfirmCloseViewModel>()).ConfirmCloseCommand.Execute(null);
            await quit;
            Assert.True(ViewModel.IsQuitting);
        });

        // The next launch: the recording kept in temporary storage is offered once, and not at all
        // in Headless mode.
        Ui(async () =>
        {
            ViewModel.Shell!.Close();
            ApplicationManager.ManualScribeCaptureService!.Dispose();
            ApplicationManager.ManualScribeCaptureService = new ManualScribeCaptureService();
            ApplicationManager.DevToolsOverrides = new DevToolsOverrides { VisibilityMode = VisibilityMode.Headless };
            StartShell();
            StateService.HandleLaunchActivities();
            await Task.Delay(200);
            Assert.True(ViewModel.IsIdle);

            ViewModel.Dispose();
            StateService.Dispose();
            ApplicationManager.DevToolsOverrides = null;
            StartShell();
            ViewModel.Restore();

            StateService.HandleLaunchActivities();
            var offer = await ModalAsync<ContinueSavedScribeViewModel>();
            offer.CancelCommand.Execute(null);
            await WaitUntil(() => ViewModel.IsIdle);

            StateService.HandleLaunchActivities();
            await Task.Delay(200);
            Assert.True(ViewModel.IsIdle);
        });
    }
}
