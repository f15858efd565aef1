using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI.UserData;

namespace Scribe.Tests;

public class HomeTests : TestBase
{
    [Fact]
    public void NewerReleaseGetsAnUpdateToastWhoseUpdateNowInstallsIt()
    {
        Ui(async () =>
        {
            UseBackend();
            // The test name says this release is newer than the running application; a version at
            // or below the running one would not be expected to raise the toast this test waits
            // for.
            await ReleaseAsync("99.1");
            var updates = new Updates();
            // Assigned before StartShell so the shell starts with this update service in place.
            ApplicationManager.ApplicationUpdateService = updates;
            StartShell();

            await WaitUntil(() => ViewModel.Toasts.Count == 1);
            var toast = ViewModel.Toasts[0];
            Assert.Equal("Update available", toast.Title);
            Assert.Equal("Version 99.1 is now available.", toast.Message);
            Assert.Equal(["Maybe later", "Update now"], toast.Actions.Select(i => i.Label));
            Assert.True(toast.Actions[1].IsPrimary);

            toast.Actions[1].Command!.Execute(null);

            await WaitUntil(() => updates.Installed.Count == 1);
            Assert.Equal((new Version(99, 1), false), updates.Installed[0]);
            Assert.Empty(ViewModel.Toasts);
        });
    }

    [Fact]
    public void NoUpdateToastWhenUpdatesAreOff()
    {
        Ui(async () =>
        {
            UseBackend();
            await ReleaseAsync("99.2");
            ApplicationManager.ApplicationUpdateService = new Updates { IsEnabled = false };
            StartShell();
            // No event marks the end of the update check, so the test waits a fixed 300 ms and
            // takes an empty list as "no toast".
            await Task.Delay(300);
            Assert.Empty(ViewModel.Toasts);
        });
    }

    [Fact]
    public void UnverifiedEmailToastIsDismissedAndAnAccountThatCannotRecordNamesItsAdministrators()
    {
        Ui(async () =>
        {
            StartShell();
            // Set before the user so the administrator's address is in place when the user change
            // raises the error the test waits for.
            Settings.Instance.SuperOrganizationAdminInformation = new() { Administrators = [new SuperOrganizationAdministrator { Email = "admin@example.test" }] };
            Settings.Instance.User = new User { Email = "new@example.test", IsEmailVerified = false, CanRecord = false };

            await WaitUntil(() => ViewModel.Home.Errors.IsVisible);
            Assert.True(ViewModel.Home.IsVisible);
            Assert.Contains("admin@example.test", Assert.Single(ViewModel.Home.Errors.Errors));
            var toast = Assert.Single(ViewModel.Toasts);
            Assert.StartsWith("Your email has not been verified.", toast.Title);
            Assert.NotNull(toast.BackgroundBrush);
            Assert.NotNull(toast.IconData);

            toast.DismissCommand.Execute(null);
            Assert.Empty(ViewModel.Toasts);

            // Once the email is verified and recording is allowed, the error panel hides and the
            // toast dismissed above does not come back.
            Settings.Instance.User = new User { Email = "new@example.test", IsEmailVerified = true, CanRecord = true };
            await WaitUntil(() => !ViewModel.Home.Errors.IsVisible);
            Assert.Empty(ViewModel.Toasts);
        });
    }
}
