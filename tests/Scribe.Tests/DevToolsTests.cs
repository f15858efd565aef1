using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Scribe.Avalonia.Desktop.DevTools;
using Scribe.Avalonia.Desktop.DevTools.ExternalCommands;
using Scribe.Avalonia.Desktop.DevTools.Views;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Scribe.Actions;
using Scribe.Common.Providers;
using Scribe.Common.Services;
using Scribe.Common.Utilities;

namespace Scribe.Tests;

/// <summary>
/// The Dev Tools window's pages as its host joins them, with the overrides, the flag service and
/// the web API of the app, against the back-end stand-in.
/// </summary>
public class DevToolsTests : TestBase
{
    public DevToolsTests()
    {
        ApplicationManager.DevToolsOverrides = new DevToolsOverrides();
        ApplicationState.Initialize();
    }

    [Fact]
    public void TheShortcutOpensOneWindowAndClosingItLetsGoOfThePages()
    {
        Ui(() =>
        {
            DevToolsWindow.OpenCommand.Execute(null);
            var window = DevToolsWindow.Instance!;
            Assert.True(window.IsVisible);
            DevToolsWindow.OpenCommand.Execute(null);
            Assert.Same(window, DevToolsWindow.Instance);

            var history = ((DevToolsViewModel)window.DataContext!).ExternalCommandHistory;
            window.Close();
            Assert.Null(DevToolsWindow.Instance);

            EventAggregator.Instance.Publish(new ExternalCommandEvent(new("start", DateTime.UtcNow), ExternalCommandResult.Succeeded()));
            global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.Empty(history.Commands);
        });
    }

    [Fact]
    public void ResourceSparklinesGrowWhileTheWindowIsOpenAndLoggingGivesASessionToCompare()
    {
        Ui(async () =>
        {
            using var devTools = new DevToolsViewModel(null);
            var diagnostics = devTools.Diagnostics;
            await WaitUntil(() => diagnostics.MemorySparkPoints.Count >= 2, 4000);
            Assert.All(diagnostics.MemorySparkPoints, i => Assert.InRange(i.Y, 0, 60));

            foreach (var _ in Enumerable.Range(0, 2))
            {
                diagnostics.SelectedDiagnosticsCadenceSeconds = 1;
                diagnostics.IsDiagnosticsLogging = true;
                Assert.StartsWith("Logging every 1s", diagnostics.DiagnosticsStatusText);
                await Task.Delay(2500);
                diagnostics.IsDiagnosticsLogging = false;
            }

            Assert.False(diagnostics.IsDiagnosticsLogging);
            await diagnostics.PreviewDiagnosticsDigestCommand.Execute();
            Assert.Contains("Diagnostics digest", diagnostics.DiagnosticsDigestText);

            var sessions = diagnostics.DiagnosticsSessions;
            await sessions.RefreshAsync();
            Assert.Equal(2, sessions.Sessions.Count);
            sessions.SelectedSessionB = sessions.Sessions.First(i => i != sessions.SelectedSessionA);
            sessions.SelectedMetric1 = sessions.Metrics.First(i => i.Column == "working_set_bytes");
            Assert.NotEmpty(sessions.SeriesA1Points);
            Assert.NotEmpty(sessions.SeriesB1Points);
            Assert.True(sessions.HasSessionB);
        });
    }

    [Fact]
    public void FlagEnvironmentSwitchReadsTheOtherEnvironmentsFlags()
    {
        Ui(async () =>
        {
            await UseFlagsAsync();
            using var devTools = new DevToolsViewModel(null);
            var flags = devTools.Flags;
            Assert.Equal([false, true, false, false, false], flags.FlagItems.Select(i => i.BoolValue));

            flags.IsUsingProdSdkKey = false;
            await WaitUntil(() => flags.FlagItems[0].BoolValue);
            Assert.False(flags.FlagItems[1].BoolValue);
            Assert.True(ApplicationState.IsDesktopWhitescreenFixEnabled);
            Assert.True(devTools.ActiveOverrides.HasActiveOverrides);
        });
    }

    [Fact]
    public void FlagOverrideShowsTheWarningAndResetReturnsToTheFlag()
    {
        Ui(async () =>
        {
            await UseFlagsAsync();
            using var devTools = new DevToolsViewModel(null);
            var flags = devTools.Flags;
            var raised = new List<string?>();
            flags.FlagItems[2].PropertyChanged += (_, e) => raised.Add(e.PropertyName);
            flags.FlagItems[2].BoolValue = true;
            Assert.True(flags.ShowFlagsOverrideWarning);
            Assert.True(ApplicationState.IsIgnoreWindowsFallbackEnabled);

            await flags.ResetFlagOverridesCommand.Execute();
            Assert.False(flags.ShowFlagsOverrideWarning);
            Assert.False(ApplicationState.IsIgnoreWindowsFallbackEnabled);
            Assert.False(flags.FlagItems[2].BoolValue);
            // The switch hears both the edit and the re-read.
            Assert.Equal(["BoolValue", "BoolValue"], raised);
        });
    }

    [Fact]
    public void ClientControlOverrideIsAnnouncedSavedLoadedAtLaunchAndCleared()
    {
        Ui(async () =>
        {
            var announced = new List<string>();
            EventAggregator.Instance.Subscribe<ClientControlResolverChangedEvent>(e => announced.Add(e.PropertyName));
            using var devTools = new DevToolsViewModel(null);
            var cadence = devTools.Flags.ClientControl.Items.Single(i => i.Name == "Diagnostics.CadenceSeconds");
            cadence.IntText = "5";
            Assert.Contains(nameof(ApplicationState.ClientControl.DiagnosticsCadence), announced);
            Assert.Equal(TimeSpan.FromSeconds(5), ApplicationState.ClientControl.DiagnosticsCadence);
            var overrides = devTools.ActiveOverrides;
            Assert.True(overrides.HasActiveOverrides);

            overrides.SaveCurrentOverridesCommand.Execute(null);
            overrides.IsAutoLoadEnabled = true;
            Assert.StartsWith("Saved and applied on launch.", overrides.SavedOverridesStatus);
            // What the next launch applies.
            Assert.Equal(5, DevToolsOverrideStore.TryLoad().Overrides.ClientControl.Diagnostics!.CadenceSeconds);

            overrides.ClearOverridesCommand.Execute(null);
            Assert.False(DevToolsOverrideStore.Exists());
            Assert.False(overrides.CanClearOverrides);
            Assert.Equal(TimeSpan.Zero, ApplicationState.ClientControl.DiagnosticsCadence);
            Assert.Equal("0", cadence.IntText);
        });
    }

    [Fact]
    public void ChoosingABackendClearsTheSettingsAndLocalSignInUsesItsAuthService()
    {
        Ui(async () =>
        {
            UseBackend();
            var user = AddUser(new JsonObject { ["password"] = "secret" });
            Settings.Instance.User = new() { Email = "before@example.test" };
            StartShell();
            using var devTools = new DevToolsViewModel(StateService);
            var misc = devTools.Misc;

            misc.SelectedBackendEnvironment = misc.BackendEnvironments.Single(i => i.Name == "Staging");
            Assert.Null(Settings.Instance.User);
            Assert.Equal("https://api.stage.example/api/", Settings.Instance.SingleTenantUrls!.BackendUrl);

            // The Local environment signs in against its own auth service, the stand-in on port 5000.
            await using var localBackend = await ScribeBackend.Backend.StartAsync("http://localhost:5000");
            localBackend.State.AddUser(new JsonObject { ["email"] = user.Email, ["password"] = "secret" });
            Settings.Instance.SingleTenantUrls = new SingleTenantUrls(Backend.Url + "api/", Backend.Url, "Local") { AuthUrl = Backend.Url + "auth/" };
            var local = misc.LocalEnvironment;
            Assert.True(misc.SelectedBackendEnvironment.SupportsPasswordLogin);
            local.LoginEmail = user.Email;
            await local.LoginCommand.Execute();
            Assert.Equal("Sign-in failed: HTTP 401", local.LoginStatus);
            Assert.Null(Settings.Instance.User);

            // A sign-in, failed or not, leaves the picker on Local.
            Assert.Equal("Local", Settings.Instance.SingleTenantUrls!.Target);
            Settings.Instance.SingleTenantUrls = new SingleTenantUrls(Backend.Url + "api/", Backend.Url, "Local") { AuthUrl = Backend.Url + "auth/" };
            local.LoginPassword = "secret";
            await local.LoginCommand.Execute();
            Assert.Equal("Signed in against http://localhost:5000/api/", local.LoginStatus);
            Assert.Equal(user.Email, Settings.Instance.User!.Email);
            Assert.Equal("http://localhost:5000/api/", Settings.Instance.SingleTenantUrls!.BackendUrl);

            // The stand-in is put back for what runs after the test.
            Settings.Instance.SingleTenantUrls = new SingleTenantUrls(Backend.Url + "api/", Backend.Url, "Local") { AuthUrl = Backend.Url + "auth/" };
        });
    }

    [Fact]
    public void OfflineSwitchGoesBackWhenTheNetworkBlockFails()
    {
        Ui(async () =>
        {
            ApplicationManager.DevToolsService = new RefusedNetworkBlock();
            using var devTools = new DevToolsViewModel(null);
            var window = new Window { Content = new MiscView { DataContext = devTools.Misc } };
            window.Show();
            var offline = window.GetVisualDescendants().OfType<ToggleSwitch>().First();

            offline.IsChecked = true;
            await Task.Delay(300);
            await WaitUntil(() => offline.IsChecked == false);
            Assert.False(devTools.Misc.IsAppOffline);
            window.Close();
        });
    }

    [Fact]
    public void WorkflowOverridesAndTheCurrentAppAddedFromBackgroundCapture()
    {
        Ui(async () =>
        {
            ApplicationManager.BackgroundScribeCaptureService = new BackgroundScribeCaptureService(null);
            SystemService.Instance.ApplicationCaptureSnapshot = new ApplicationCaptureSnapshot("Contoso__Notes", "Notes");
            using var devTools = new DevToolsViewModel(null);
            var mapping = devTools.WorkflowMapping;
            var capture = devTools.BackgroundCapture;
            Assert.Equal("Idle", capture.CaptureState);
            Assert.Equal(0, capture.CaptureCapturedCount);
            Assert.False(capture.CaptureCurrentIsWhitelisted);

            mapping.IsAgenticCaptureVisible = true;
            Assert.True(ApplicationState.BackgroundCapture.IsVisible);
            Assert.True(devTools.ActiveOverrides.HasActiveOverrides);

            await capture.AddCurrentAppCommand.Execute();
            Assert.Equal("Notes", capture.CaptureMatchedTag);
            Assert.Equal(["Google Chrome", "Notes"], mapping.AppTags.Select(i => i.Tag.Name));
            Assert.Equal(["contoso__notes"], Settings.Instance.AgenticCaptureSettings.AppTags[1].DesktopPatterns);
            // An app already whitelisted is not offered again.
            await WaitUntil(() => !((System.Windows.Input.ICommand)capture.AddCurrentAppCommand).CanExecute(null));

            mapping.AppTags[0].RemoveCommand.Execute().Subscribe();
            Assert.Equal(["Notes"], Settings.Instance.AgenticCaptureSettings.AppTags.Select(i => i.Name));

            mapping.ResetCommand.Execute().Subscribe();
            Assert.False(ApplicationState.BackgroundCapture.IsVisible);
            Assert.False(mapping.IsAgenticCaptureVisible);
            Assert.False(devTools.ActiveOverrides.HasActiveOverrides);
        });
    }

    [Fact]
    public void CapturedScreenshotsKeepTheLastTwenty()
    {
        Ui(async () =>
        {
            using var devTools = new DevToolsViewModel(null);
            var capture = devTools.BackgroundCapture;

            foreach (var i in Enumerable.Range(0, 21))
            {
                EventAggregator.Instance.Publish(new AgenticScreenshotCapturedEvent(Png, ActionKind.MouseClickAction, $"click {i}", "notepad"));
            }

            await WaitUntil(() => capture.ScreenshotItems.FirstOrDefault()?.Description == "click 20");
            Assert.Equal(20, capture.ScreenshotItems.Count);
            Assert.Equal("click 20", capture.SelectedScreenshot!.Description);

            await capture.ClearScreenshotsCommand.Execute();
            Assert.Empty(capture.ScreenshotItems);
            Assert.Null(capture.SelectedScreenshot);
        });
    }

    [Fact]
    public void LinksAndFlagCommandsFromTheSenderReachTheAppAndItsLists()
    {
        Ui(async () =>
        {
            ApplicationManager.ProcessCommunicationService = new ProcessCommunicationService();
            StartShell();
            using var devTools = new DevToolsViewModel(StateService);
            var sender = devTools.ExternalCommandSender;

            // Signed out, refreshing entitlements waits for a sign-in.
            sender.SelectedCommand = "refresh-entitlements";
            Assert.StartsWith(DeepLinks.Scheme + "refresh-entitlements", sender.Message);
            await sender.SendCommand.Execute();
            await WaitUntil(() => devTools.ExternalCommands.Commands.Any(i => i.IsPending && i.IsDeferred), 10000);
            await WaitUntil(() => devTools.ExternalCommandHistory.Commands.Any(i => i.Name == "refresh-entitlements" && i.IsDeferred));

            sender.SelectedCommand = "start";
            sender.IsFlagCommand = true;
            await sender.SendCommand.Execute();
            Assert.StartsWith("Raised at", sender.SendResult);
            await WaitUntil(() => devTools.ExternalCommands.Commands.Any(i => i.Name == "start" && !i.IsPending));

            devTools.ExternalCommands.ShowHistory = false;
            Assert.All(devTools.ExternalCommands.Commands, i => Assert.True(i.IsPending));

            // An entry that has already expired is skipped by the parser.
            sender.NewCommandIdCommand.Execute().Subscribe();
            sender.ExpiresInMinutes = "-5";
            await sender.SendCommand.Execute();
            Assert.StartsWith("Skipped", sender.SendResult);
        });
    }

    [Fact]
    public void ASentLinkNamesItsCommandAndCarriesTheContinueRecordingIds()
    {
        var id = Guid.NewGuid().ToString();
        var link = ExternalCommandSenderViewModel.BuildMessage("continue-recording", id, null, new SingleTenantUrls("http://127.0.0.1:1/api/", null, null));

        Assert.True(ExternalCommandUtilities.TryGetCommand([link], out var command));
        Assert.Equal("continue-recording", command.Name);
        Assert.Equal(id, (string)JsonNode.Parse(command.Payload)!["scribeId"]!);
        Assert.Equal("http://127.0.0.1:1/api/", command.SettingParameters["backendurl"]);
    }

    private sealed class RefusedNetworkBlock : IDevToolsService
    {
        public bool ApplyNetworkBlock(bool block) => false;
    }

    /// <summary>
    /// The LaunchDarkly stand-in against the back-end stand-in, which serves dxgi capture in prod
    /// and the white-screen fix in dev.
    /// </summary>
    private static async Task UseFlagsAsync()
    {
        UseBackend();
        Backend.State.Flags["prod"] = new JsonObject { ["desktop_dxgi_screen_capture"] = true };
        Backend.State.Flags["dev"] = new JsonObject { ["desktop_whitescreen_fix"] = true };
        ApplicationManager.FlagManagerService = new LaunchDarklyFlagManagerService();
        await ApplicationManager.LaunchDarklyFlagManagerService!.RefreshEnvironmentAsync();
    }
}
