using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Scribe.Avalonia.Desktop.Behaviors;
using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Avalonia.Desktop.Views;
using Scribe.Common;
using Scribe.Common.Models;

namespace Scribe.Tests;

public class ShellTests : TestBase
{
    [Fact]
    public void ShellShowsSignInOrHomeAndItsToasts()
    {
        // The shell starts signed out, so only the sign-in view shows. Setting a user and adding a
        // toast must switch it to the home view and render the toast.
        Ui(async () =>
        {
            StartShell();
            ViewModel.Restore();
            var shell = ViewModel.Shell!;
            Assert.True(shell.GetVisualDescendants().OfType<LoginView>().Single().IsEffectivelyVisible);
            Assert.False(shell.GetVisualDescendants().OfType<HomeView>().Single().IsEffectivelyVisible);
            Assert.Contains(shell.GetVisualDescendants().OfType<Button>(), i => i.Content as string == "Sign in");

            Settings.Instance.User = new() { Email = "me@example.test", CanRecord = true };
            ViewModel.AddToast(new ToastViewModel(UserInterfaceType.Warning) { Title = "Heads up" });
            // The toast view only appears once queued UI work has run, so the test waits for it
            // instead of asserting straight away.
            await WaitUntil(() => shell.GetVisualDescendants().OfType<ToastView>().Any());

            Assert.True(shell.GetVisualDescendants().OfType<HomeView>().Single().IsEffectivelyVisible);
            Assert.Contains(shell.GetVisualDescendants().OfType<TextBlock>(), i => i.Text == "Heads up");
        });
    }

    [Fact]
    public void TrayMenuGetsThePauseSectionFollowingItsFlags()
    {
        Ui(() =>
        {
            var restored = false;
            // The menu starts with Exit alone. The behavior adds its items ahead of it, so Exit
            // stays last and the pause item ends up third from last.
            var trayIcon = new TrayIcon { Menu = new NativeMenu { Items = { new NativeMenuItem("Exit") } } };
            var behavior = new TrayIconBehavior { Command = ReactiveUI.ReactiveCommand.Create(() => { restored = true; }) };
            Interaction.GetBehaviors(trayIcon).Add(behavior);

            var items = trayIcon.Menu.Items;
            Assert.Equal("Exit", ((NativeMenuItem)items[^1]).Header);
            var pause = (NativeMenuItem)items[^3];
            // The submenu holds one item per entry of PauseHours, and the turn-off item counts as
            // one of them.
            Assert.Equal(ApplicationState.PauseHours.Length, pause.Menu!.Items.Count);
            Assert.Equal("Turn off (not recommended)", ((NativeMenuItem)pause.Menu.Items[^1]).Header);
            // The pause item stays hidden until both flags below are set.
            Assert.False(pause.IsVisible);

            behavior.IsPauseSectionVisible = true;
            behavior.IsPauseVisible = true;
            Assert.True(pause.IsVisible);
            // Even with pause shown, the item just before Exit stays hidden.
            Assert.False(((NativeMenuItem)items[^2]).IsVisible);

            // A tray icon without a menu (macOS) gets one that ends with Exit.
            var macTrayIcon = new TrayIcon();
            Interaction.GetBehaviors(macTrayIcon).Add(new TrayIconBehavior());
            Assert.Equal("Exit", ((NativeMenuItem)macTrayIcon.Menu!.Items[^1]).Header);
        });
    }
}
