using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Tests;

public class CommandTests : TestBase
{
    [Fact]
    public void ContinueRecordingLinkAsksFirstAndNeedsAScribeId()
    {
        Ui(async () =>
        {
            StartShell();
            ViewModel.Restore();

            // Not awaited yet, because the command waits for the dialog it opens.
            var pending = RunCommandAsync($"{DeepLinks.Scheme}continue-recording?scribeId={Guid.NewGuid()}");
            var dialog = await ModalAsync<ContinueCaptureViewModel>();
            // The app stays busy while the dialog is open.
            Assert.False(ViewModel.IsIdle);
            dialog.CancelCommand.Execute(null);
            // Cancelling the dialog still counts as a successful command.
            Assert.Equal(ExternalCommandOutcome.Succeeded, (await pending).Outcome);
            Assert.True(ViewModel.IsIdle);

            // An id that is not a Guid is refused, with a reason.
            var refused = await RunCommandAsync($"{DeepLinks.Scheme}continue-recording?scribeId=unknown");
            Assert.Equal("no valid scribeId", refused.Reason);
        });
    }

    [Fact]
    public void UpdateApplicationInstallsANewerReleaseSilently()
    {
        Ui(async () =>
        {
            UseBackend();
            var updates = new Updates();
            ApplicationManager.ApplicationUpdateService = updates;
            StartShell();
            // The URLs are escaped so they can be sent as query values.
            var backend = $"backendurl={Uri.EscapeDataString(Backend.Url + "api/")}&frontendurl={Uri.EscapeDataString(Backend.Url)}";

            await ReleaseAsync("98.0");
            Assert.Equal(ExternalCommandOutcome.Succeeded, (await RunCommandAsync($"{DeepLinks.Scheme}update-application?silent&{backend}")).Outcome);

            // Release 98.0 is installed once, with the silent flag set.
            Assert.Equal([(new Version(98, 0), true)], updates.Installed);
        });
    }

    [Fact]
    public void RefreshEntitlementsWaitsForASignInAndThenRefreshesTheToken()
    {
        Ui(async () =>
        {
            UseBackend();
            StartShell();
            var user = AddUser();
            var backend = $"backendurl={Uri.EscapeDataString(Backend.Url + "api/")}&frontendurl={Uri.EscapeDataString(Backend.Url)}&authurl={Uri.EscapeDataString(Backend.Url + "auth/")}";

            var link = $"{DeepLinks.Scheme}refresh-entitlements?{backend}";
            var commands = ApplicationManager.ExternalCommandService!;

            // Sent as a launch argument and not awaited. The delay lets it reach the point where
            // it waits for a sign-in.
            StateService.ProcessArguments([link], true);
            await Task.Delay(200);
            // A second request is refused while the first waits for a sign-in.
            Assert.Equal(ExternalCommandOutcome.Cancelled, (await RunCommandAsync(link)).Outcome);

            await RunCommandAsync(await ApproveDeviceLinkAsync(user));
            // The pending list empties once the sign-in lets the first request finish.
            await WaitUntil(() => commands.GetPendingCommands().Count == 0);
            Assert.Equal(ExternalCommandOutcome.Succeeded, commands.GetHistory().Last(i => i.Command.Name == "refresh-entitlements").Outcome);
            Assert.Equal(user.Email, ViewModel.Home.UserActions.Email);

            // Signed in, it refreshes the token at once.
            var token = Settings.Instance.Token;
            Assert.Equal(ExternalCommandOutcome.Succeeded, (await RunCommandAsync(link)).Outcome);
            Assert.NotEqual(token, Settings.Instance.Token);
        });
    }
}
