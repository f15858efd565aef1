using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Scribe.Avalonia.Desktop;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Services;
using ScribeBackend;

namespace Scribe.Tests;

/// <summary>
/// The workflow-mapping settings page opened from the home screen, against the stand-in: a user
/// with the entitlement whose preferences approve Chrome (with an icon) and Excel (without).
/// </summary>
public class WorkflowMappingTests : TestBase
{
    [Fact]
    public void PausingForEachDurationTurningOffAndOnFollowTheServer()
    {
        Ui(async () =>
        {
            var user = await SignInAsync();
            var page = ViewModel.Home.AgenticCaptureSettings;
            page.OpenCommand.Execute(null);
            Assert.True(page.IsOpen);
            Assert.True(page.ArePauseControlsVisible);
            Assert.Equal(["Google Chrome", "Microsoft Excel"], page.ApprovedApplications.Select(i => i.Name));
            Assert.Equal(["Pause 1 hour", "Pause 24 hours", "Turn off (not recommended)"], page.PauseMenuItems.Select(i => i.Text));

            // The first two items are the timed pauses, of 60 and 1440 minutes. The third,
            // turn-off, is tested separately below.
            foreach (var (item, minutes) in page.PauseMenuItems.Take(2).Zip([60, 1440]))
            {
                item.Command.Execute(item.CommandParameter);
                await WaitUntil(() => page.IsPaused && (bool)user.Preferences["is_paused"]!);
                // The day (past today) and the time.
                Assert.Matches(@"^Paused until (\w+ )?\d{1,2}:\d{2}", page.PausedMessage);
                // For 60 minutes, paused_until must lie between 59 and 60 minutes from now. The
                // extra minute allows for time spent between the click and this check.
                Assert.InRange(DateTimeOffset.Parse((string)user.Preferences["paused_until"]!) - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(minutes - 1), TimeSpan.FromMinutes(minutes));
                Assert.False(page.ArePauseControlsVisible);

                // Resumes before the next duration, so each pause starts from the unpaused state.
                page.ActivateAgenticCaptureCommand.Execute(null);
                await WaitUntil(() => !page.IsPaused && !(bool)user.Preferences["is_paused"]!);
                Assert.True(page.ArePauseControlsVisible);
            }

            // Turning off asks first: declined, nothing changes.
            var turnOff = page.PauseMenuItems[2];
            turnOff.Command.Execute(turnOff.CommandParameter);
            (await ModalAsync<PauseAgenticCaptureViewModel>()).CancelCommand.Execute(null);
            // The declined dialog must be closed before the unchanged setting is checked.
            await WaitUntil(() => ApplicationManager.DialogService.Windows.Count == 0);
            Assert.True(Settings.Instance.AgenticCaptureSettings.IsUserEnabled);

            turnOff.Command.Execute(turnOff.CommandParameter);
            (await ModalAsync<PauseAgenticCaptureViewModel>()).PauseIndefinitelyCommand.Execute(null);
            await WaitUntil(() => page.IsAgenticCaptureBannerVisible && (bool)user.Preferences["is_paused"]!);
            Assert.False(page.IsPaused);
            // Turning off is an indefinite pause: is_paused is set with no paused_until. The page
            // therefore shows the banner rather than a paused state.
            Assert.Null((string?)user.Preferences["paused_until"]);

            // The pause controls come back once the preferences are read back from the server.
            page.ActivateAgenticCaptureCommand.Execute(null);
            await WaitUntil(() => !page.IsAgenticCaptureBannerVisible && !(bool)user.Preferences["is_paused"]! && page.ArePauseControlsVisible);

            page.OpenGeneralSettingsCommand.Execute(null);
            Assert.False(page.IsOpen);
        });
    }

    [Fact]
    public void ApprovedAppsShowTheirIconsAndTheSectionHidesWhenSignedOut()
    {
        Ui(async () =>
        {
            await SignInAsync();
            var page = ViewModel.Home.AgenticCaptureSettings;
            var window = new Window { Content = new AgenticCaptureSettingsView { DataContext = page } };
            window.Show();

            var images = window.GetVisualDescendants().OfType<Image>().ToList();
            // Only Chrome's icon is uploaded, and Excel's URL points at a missing file. So exactly
            // one image gets a source, and only that one is visible.
            await WaitUntil(() => images.Count(i => i.Source != null) == 1);
            Assert.Equal(1, images.Count(i => i.IsVisible));

            Settings.Instance.User = null;
            await WaitUntil(() => !page.IsAgenticCaptureSectionVisible);
            Assert.False(page.ArePauseControlsVisible);
            Assert.False(page.IsAgenticCaptureBannerVisible);
            window.Close();
        });
    }

    /// <summary>
    /// Signs in as the start-up does, with the upload service syncing the preferences, and opens
    /// the main window.
    /// </summary>
    private async Task<UserRecord> SignInAsync()
    {
        // The "workflow-mapping" product is the entitlement the page needs.
        var user = AddUser(new JsonObject { ["background_capture_products"] = new JsonArray("workflow-mapping") });
        using (var client = new HttpClient())
        {
            // Uploaded so that Chrome's icon_url resolves to a real image.
            await client.PutAsync($"{Backend.Url}storage/icons/chrome.png", new ByteArrayContent(Png));
        }

        // The triple-dollar raw string keeps single and double braces as literal JSON, while {{{
        // }}} interpolates values.
        user.Preferences = JsonNode.Parse($$$"""
            {"consent_status":10,"discovery_mode":20,"is_feature_active_for_user":true,"is_paused":false,"paused_until":null,"allowed_items":[
             {"app_tag":{"id":"{{{Guid.NewGuid()}}}","name":"Google Chrome","desktop_patterns":["google llc__chrome"],"icon_url":"{{{Backend.Url}}}storage/icons/chrome.png"}},
             {"app_tag":{"id":"{{{Guid.NewGuid()}}}","name":"Microsoft Excel","desktop_patterns":["microsoft corporation__excel"],"icon_url":"{{{Backend.Url}}}storage/icons/missing.png"}}]}
            """)!.AsObject();
        await SignInAsync(user);
        ApplicationManager.AgenticCaptureService = new AgenticCaptureService();
        ApplicationManager.AgenticCaptureUploadService = new AgenticCaptureUploadService();
        // Refresh makes the upload service read the preferences. The wait lasts until both app
        // tags have reached the settings.
        ApplicationManager.AgenticCaptureUploadService.Refresh();
        await WaitUntil(() => ApplicationState.BackgroundCapture.IsVisible && Settings.Instance.AgenticCaptureSettings.AppTags.Count == 2);
        // The shell comes last, so the home page is built after the preferences are already in the
        // settings.
        StartShell();

        return user;
    }
}
