using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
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

            var pending = RunCommandAsync($"{DeepLinks.Scheme}continue-recording?scribeId={Guid.NewGuid()}");
            var dialog = await ModalAsync<ContinueCaptureViewModel>();
            Assert.False(ViewModel.IsIdle);
            dialog.CancelCommand.Execute(null);
            Assert.Equal(ExternalCommandOutcome.Succeeded, (await pending).Outcome);
            Assert.True(ViewModel.IsIdle);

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
            var backend = $"backendurl={Uri.EscapeDataString(Backend.Url + "api/")}&frontendurl={Uri.EscapeDataString(Backend.Url)}";

            // Nothing newer: nothing is installed.
            await ReleaseAsync("0.2");
            Assert.Equal(ExternalCommandOutcome.Succeeded, (await RunCommandAsync($"{DeepLinks.Scheme}update-application?silent&{backend}")).Outcome);
            Assert.Empty(updates.Installed);

            await ReleaseAsync("98.0");
            await RunCommandAsync($"{DeepLinks.Scheme}update-application?silent&{backend}");

            Assert.Equal([(new Version(98, 0), true)], updates.Installed);
        });
    }

    [Fact]
    public void RefreshEntitlementsWaitsForASignInAndThenRefreshesTheAccount()
    {
        Ui(async () =>
        {
            UseBackend();
            StartShell();
            var user = AddUser();
            var backend = $"backendurl={Uri.EscapeDataString(Backend.Url + "api/")}&frontendurl={Uri.EscapeDataString(Backend.Url)}&authurl={Uri.EscapeDataString(Backend.Url + "auth/")}";

            var refresh = RunCommandAsync($"{DeepLinks.Scheme}refresh-entitlements?{backend}");
            await Task.Delay(200);
            Assert.False(refresh.IsCompleted);

            await RunCommandAsync(await ApproveDeviceLinkAsync(user));
            Assert.Equal(ExternalCommandOutcome.Succeeded, (await refresh).Outcome);
            Assert.Equal(user.Email, ViewModel.Home.UserActions.Email);
        });
    }
}
