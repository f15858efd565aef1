using Scribe.Common.Models;
using Scribe.Common.Models.ExternalCommands;

namespace Scribe.Tests;

public class SignInTests : TestBase
{
    [Fact]
    public void SignInOpensTheApproveDevicePageWhoseLinkSignsTheAppIn()
    {
        Ui(async () =>
        {
            UseBackend();
            StartShell();
            var user = AddUser();

            // Both commands open pages in the browser. The recording xdg-open captures them, so
            // the URLs can be checked.
            ViewModel.Login.SignInCommand.Execute(null);
            ViewModel.Login.SignUpCommand.Execute(null);
            await WaitUntil(() => OpenedUrls().Contains(Backend.Url + "signup"));
            Assert.Contains(Backend.Url + "approve-device", OpenedUrls());

            var result = await RunCommandAsync(await ApproveDeviceLinkAsync(user));

            Assert.Equal(ExternalCommandOutcome.Succeeded, result.Outcome);
            await WaitUntil(() => ViewModel.Home.IsVisible);
            Assert.Equal(user.Email, Settings.Instance.User!.Email);
            Assert.False(ViewModel.Login.IsVisible);
            // Once a user is signed in, signing in again is not possible.
            Assert.False(ViewModel.Login.SignInCommand.CanExecute(null));
            Assert.Equal(user.Email, ViewModel.Home.UserActions.Email);

            // Signing out brings the sign-in screen back.
            ViewModel.Home.UserActions.SignOutCommand.Execute(null);
            await WaitUntil(() => ViewModel.Login.IsVisible);
            Assert.False(ViewModel.Home.IsVisible);
        });
    }

    [Fact]
    public void LinkWithARefusedTokenLeavesTheAppSignedOut()
    {
        Ui(async () =>
        {
            UseBackend();
            StartShell();
            var link = (await ApproveDeviceLinkAsync(AddUser())).Replace("?t=", "?t=0");

            await RunCommandAsync(link);

            Assert.Null(Settings.Instance.User);
            Assert.True(ViewModel.Login.IsVisible);
        });
    }
}
