using System.Text.Json.Nodes;
using Scribe.Avalonia.Desktop.DevTools;
using Scribe.Common;
using Scribe.Common.Providers;
using Scribe.Common.Services;

namespace Scribe.Tests;

/// <summary>
/// The Dev Tools window's pages as its host joins them, against the back-end stand-in.
/// </summary>
public class DevToolsTests : TestBase
{
    [Fact]
    public void FlagEnvironmentSwitchReadsTheOtherEnvironmentsFlags()
    {
        Ui(async () =>
        {
            UseBackend();
            Backend.State.Flags["prod"] = new JsonObject { ["desktop_dxgi_screen_capture"] = true };
            Backend.State.Flags["dev"] = new JsonObject { ["desktop_whitescreen_fix"] = true };
            ApplicationManager.DevToolsOverrides = new DevToolsOverrides();
            ApplicationManager.FlagManagerService = new LaunchDarklyFlagManagerService();
            ApplicationState.Initialize();
            await ApplicationManager.LaunchDarklyFlagManagerService!.RefreshEnvironmentAsync();
            using var devTools = new DevToolsViewModel(null);
            var flags = devTools.Flags;
            Assert.Equal([false, true, false, false, false], flags.FlagItems.Select(i => i.BoolValue));

            flags.IsUsingProdSdkKey = false;
            await WaitUntil(() => flags.FlagItems[0].BoolValue);
            Assert.False(flags.FlagItems[1].BoolValue);
        });
    }

    [Fact]
    public void FlagOverrideShowsTheWarningAndResetReturnsToTheFlag()
    {
        Ui(async () =>
        {
            UseBackend();
            ApplicationManager.DevToolsOverrides = new DevToolsOverrides();
            ApplicationManager.FlagManagerService = new LaunchDarklyFlagManagerService();
            ApplicationState.Initialize();
            using var devTools = new DevToolsViewModel(null);
            var flags = devTools.Flags;
            var raised = new List<string?>();
            flags.FlagItems[2].PropertyChanged += (_, e) => raised.Add(e.PropertyName);
            flags.FlagItems[2].BoolValue = true;
            Assert.True(flags.ShowFlagsOverrideWarning);
            Assert.True(ApplicationState.IsIgnoreWindowsFallbackEnabled);

            flags.ResetFlagOverridesCommand.Execute().Subscribe();
            await WaitUntil(() => !flags.ShowFlagsOverrideWarning);
            Assert.False(ApplicationState.IsIgnoreWindowsFallbackEnabled);
            Assert.False(flags.FlagItems[2].BoolValue);
            // The switch hears both the edit and the re-read.
            Assert.Equal(["BoolValue", "BoolValue"], raised);
        });
    }
}
