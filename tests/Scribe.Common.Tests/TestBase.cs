using System.Reflection;
using System.Text.Json.Nodes;
using Scribe.Common;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;
using ScribeBackend;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scribe.Common.Tests;

/// <summary>
/// Each test gets fresh app folders, empty settings and no services; the back-end stand-in runs
/// once for the whole run on a free loopback port.
/// </summary>
public abstract class TestBase : IDisposable
{
    private static readonly Lazy<Backend> SharedBackend = new(() => Backend.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult());

    protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "scribe-common-tests", Guid.NewGuid().ToString("N"));

    protected TestBase()
    {
        foreach (var property in typeof(ApplicationManager).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(i => i.GetSetMethod() != null))
        {
            property.SetValue(null, null);
        }

        EventAggregator.Instance.Clear();
        SystemService.Instance.LocalApplicationDataPath = Path.Combine(DataPath, "local");
        SystemService.Instance.CommonApplicationDataPath = Path.Combine(DataPath, "common");
        ReloadSettings();
        ApplicationState.BackgroundCapture.UserPreferences = null;
        Configuration.InternetCheckUrl = Backend.Url + "ip";
        Configuration.StorageCheckUrl = Backend.Url + "storage/";
        Configuration.TranscriptionUrl = Backend.Url.Replace("http", "ws") + "v3/ws";
        ApplicationManager.EnterpriseSettingsService = new EnterpriseSettingsService();
    }

    protected static Backend Backend => SharedBackend.Value;

    /// <summary>
    /// Drops the loaded settings, so the next use reads the file of the current folder.
    /// </summary>
    protected static void ReloadSettings() => typeof(Settings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    public virtual void Dispose()
    {
        foreach (var property in typeof(ApplicationManager).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(i => i.GetSetMethod() != null))
        {
            (property.GetValue(null) as IDisposable)?.Dispose();
        }

        try
        {
            Directory.Delete(DataPath, true);
        }
        catch (IOException)
        {
        }
    }

    protected static UserRecord AddUser(params string[] products)
    {
        var request = new JsonObject { ["email"] = $"{Guid.NewGuid():N}@example.test", ["password"] = "secret" };
        request["background_capture_products"] = new JsonArray(products.Select(i => (JsonNode)i!).ToArray());

        return Backend.State.AddUser(request);
    }

    /// <summary>
    /// Points the app at the stand-in and signs the user in as a deep link with a refresh token
    /// would: the token is refreshed and the user fetched.
    /// </summary>
    protected static async Task<UserRecord> SignInAsync(UserRecord? user = null)
    {
        user ??= AddUser();
        Settings.Instance.SingleTenantUrls = new SingleTenantUrls(Backend.Url + "api/", Backend.Url, "Local") { AuthUrl = Backend.Url + "auth/", AgenticCaptureUrl = Backend.Url + "agents/" };
        Settings.Instance.Refresh = Backend.State.IssueRefreshToken(user);
        ApplicationManager.ScribeAuthenticationService ??= new ScribeAuthenticationService();
        ApplicationManager.ScribeWebAPIService ??= new ScribeWebAPIService(false);
        Assert.True((await ApplicationManager.ScribeAuthenticationService.RefreshAccessToken()).IsSuccessful);
        Settings.Instance.User = (await ApplicationManager.ScribeWebAPIService.FetchUser()).Value;

        return user;
    }

    /// <summary>
    /// Revokes the user's tokens at the stand-in, as a sign-out elsewhere would.
    /// </summary>
    protected static async Task RevokeAsync(UserRecord user)
    {
        using var client = new HttpClient();
        (await client.PostAsync($"{Backend.Url}stand-in/users/{user.ID}/revoke", null)).EnsureSuccessStatusCode();
    }

    protected static async Task WaitUntil(Func<bool> condition, int milliseconds = 5000)
    {
        for (var waited = 0; !condition() && waited < milliseconds; waited += 20)
        {
            await Task.Delay(20);
        }

        Assert.True(condition(), "The condition was not met in time.");
    }
}
