using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Tests;

public class StartupTests : TestBase
{
    [Fact]
    public void SecondStartBringsTheRunningWindowForward()
    {
        Ui(async () =>
        {
            // A real process channel is installed, so a message sent by a second instance reaches
            // this one.
            ApplicationManager.ProcessCommunicationService = new ProcessCommunicationService();
            StartShell();
            // The shell starts hidden until something activates it.
            Assert.False(ViewModel.Shell!.IsVisible);

            // What ApplicationManager.Run sends for a second start without arguments.
            using var secondStart = new ProcessCommunicationService();
            secondStart.Send(IProcessCommunicationService.ActivateMessage);

            await WaitUntil(() => ViewModel.Shell.IsVisible);
            Assert.True(ViewModel.Login.IsVisible);
            Assert.False(ViewModel.Home.IsVisible);
        });
    }

    [Fact]
    public void VisibilityModesShowOrHideTheWindowAndTray()
    {
        Ui(() =>
        {
            StartShell();
            var tray = ((ApplicationViewModel)global::Avalonia.Application.Current!.DataContext!).SystemTray;

            StateService.ApplyVisibilityMode(VisibilityMode.Normal);
            Assert.True(ViewModel.Shell!.IsVisible);
            Assert.True(tray.IsTrayVisible);

            StateService.ApplyVisibilityMode(VisibilityMode.Headless);
            Assert.False(ViewModel.Shell.IsVisible);
            Assert.False(tray.IsTrayVisible);

            // Minimal keeps the app in the tray, but asks a signed-out user to sign in.
            StateService.ApplyVisibilityMode(VisibilityMode.Minimal);
            Assert.True(tray.IsTrayVisible);
        });
        // For a signed-out user, Minimal shows the shell only after queued UI work has run. That
        // is why this check is a separate dispatch.
        Ui(() => Assert.True(ViewModel.Shell!.IsVisible));

        Ui(() =>
        {
            // With a user signed in, Minimal keeps the shell hidden.
            Settings.Instance.User = new() { Email = "signed-in@example.test" };
            StateService.ApplyVisibilityMode(VisibilityMode.Minimal);
            Assert.False(ViewModel.Shell!.IsVisible);
        });
    }
}
