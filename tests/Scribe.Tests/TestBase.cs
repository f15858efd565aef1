using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using ReactiveUI.Avalonia;
using Scribe.Avalonia.Desktop;
using Scribe.Avalonia.Desktop.Services;
using Scribe.Avalonia.Desktop.ViewModels;
using Scribe.Avalonia.Desktop.ViewModels.Modals;
using Scribe.Avalonia.Desktop.Windows;
using Scribe.Common;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.ExternalCommands;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;
using ScribeBackend;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scribe.Tests;

/// <summary>
/// The app's own App on the headless platform.
/// </summary>
public static class TestApplication
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });
}

/// <summary>
/// The app's own App runs headless for the whole run; each test gets fresh app folders, empty
/// settings, the dialog service, a main window with its view model and the state service, as the
/// start-up joins them. The back-end stand-in runs on a free loopback port, and a recording
/// xdg-open stands first on PATH so the links the app opens can be read.
/// </summary>
public abstract class TestBase : IDisposable
{
    private static readonly Lazy<Backend> SharedBackend = new(() => Backend.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult());
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "scribe-ui-tests", Guid.NewGuid().ToString("N"));
    private static readonly HeadlessUnitTestSession Session;

    /// <summary>
    /// A one-pixel PNG, for screenshots and icons.
    /// </summary>
    protected static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    protected readonly string DataPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));

    static TestBase()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{Path.Combine(Root, "opened.txt")}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        Session = HeadlessUnitTestSession.StartNew(typeof(TestApplication));
    }

    protected TestBase()
    {
        foreach (var property in typeof(ApplicationManager).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(i => i.GetSetMethod() != null))
        {
            property.SetValue(null, null);
        }

        EventAggregator.Instance.Clear();
        SystemService.Instance.LocalApplicationDataPath = Directory.CreateDirectory(Path.Combine(DataPath, "local")).FullName;
        SystemService.Instance.CommonApplicationDataPath = Path.Combine(DataPath, "common");
        ReloadSettings();
        Configuration.InternetCheckUrl = Backend.Url + "ip";
        Configuration.StorageCheckUrl = Backend.Url + "storage/";
        ApplicationManager.DialogService = new DialogService();
        ApplicationManager.TelemetryService = new TelemetryService();
        ApplicationManager.EnterpriseSettingsService = new EnterpriseSettingsService();
        ApplicationManager.ExternalCommandService = new ExternalCommandService();
    }

    protected static Backend Backend => SharedBackend.Value;

    /// <summary>
    /// Drops the loaded settings, so the next use reads the file of the current folder.
    /// </summary>
    protected static void ReloadSettings() => typeof(Settings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    protected ApplicationStateService StateService { get; private set; }

    protected ShellViewModel ViewModel { get; private set; }

    public virtual void Dispose()
    {
        Ui(() =>
        {
            foreach (var window in ApplicationManager.DialogService.Windows.ToList())
            {
                (window.DataContext as ModalViewModel)?.Close();
                window.Close();
            }

            ViewModel?.Shell?.Close();
            ViewModel?.Dispose();
            StateService?.Dispose();
        });

        foreach (var property in typeof(ApplicationManager).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(i => i.GetSetMethod() != null))
        {
            (property.GetValue(null) as IDisposable)?.Dispose();
        }
    }

    protected static UserRecord AddUser(JsonObject? fields = null)
    {
        fields ??= [];
        fields["email"] = $"{Guid.NewGuid():N}@example.test";

        return Backend.State.AddUser(fields);
    }

    /// <summary>
    /// A link of the stand-in's approve-device page, which signs the user in.
    /// </summary>
    protected static async Task<string> ApproveDeviceLinkAsync(UserRecord user)
    {
        using var client = new HttpClient();
        var page = await client.GetStringAsync($"{Backend.Url}approve-device?email={Uri.EscapeDataString(user.Email)}");

        return Regex.Match(page, "href=\"([^\"]+)\"").Groups[1].Value.Replace("&amp;", "&");
    }

    /// <summary>
    /// Publishes a release of this platform on the stand-in, as the latest one.
    /// </summary>
    protected static async Task ReleaseAsync(string version)
    {
        using var client = new HttpClient();
        (await client.PostAsJsonAsync(Backend.Url + "stand-in/releases", new { os = SystemService.Instance.OS.ToLowerInvariant(), version, installer = "" })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Signs the user in against the stand-in with a refresh token, and reads the account.
    /// </summary>
    protected static async Task SignInAsync(UserRecord user)
    {
        UseBackend();
        Settings.Instance.Refresh = Backend.State.IssueRefreshToken(user);
        Assert.True((await ApplicationManager.ScribeAuthenticationService!.RefreshAccessToken()).IsSuccessful);
        Settings.Instance.User = (await ApplicationManager.ScribeWebAPIService!.FetchUser()).Value;
    }

    /// <summary>
    /// The web API, authentication and settings pointed at the stand-in.
    /// </summary>
    protected static void UseBackend()
    {
        Settings.Instance.SingleTenantUrls = new SingleTenantUrls(Backend.Url + "api/", Backend.Url, "Local") { AuthUrl = Backend.Url + "auth/", AgenticCaptureUrl = Backend.Url + "agents/" };
        ApplicationManager.ScribeWebAPIService = new ScribeWebAPIService(false);
        ApplicationManager.ScribeAuthenticationService = new ScribeAuthenticationService();
    }

    /// <summary>
    /// Hands the arguments to the app as a start or a second start would, and waits for the
    /// command they carry to finish.
    /// </summary>
    protected async Task<ExternalCommandResult> RunCommandAsync(string argument)
    {
        var finished = new TaskCompletionSource<ExternalCommandResult>();
        Action<ExternalCommandEvent> onEvent = e =>
        {
            if (e.Result is { Outcome: not ExternalCommandOutcome.Deferred } result)
            {
                finished.TrySetResult(result);
            }
        };
        EventAggregator.Instance.Subscribe(onEvent);
        StateService.ProcessArguments([argument], true);
        await WaitUntil(() => finished.Task.IsCompleted, 10000);
        EventAggregator.Instance.Unsubscribe(onEvent);

        return finished.Task.Result;
    }

    protected static string[] OpenedUrls() =>
        File.Exists(Path.Combine(Root, "opened.txt")) ? File.ReadAllLines(Path.Combine(Root, "opened.txt")) : [];

    /// <summary>
    /// Starts the app's main window as App does: the shell view model, the Shell, the tray's data
    /// context and the state service.
    /// </summary>
    protected void StartShell()
    {
        ViewModel = new ShellViewModel();
        ViewModel.Shell = new Shell { DataContext = ViewModel };
        Application.Current!.DataContext = new ApplicationViewModel(ViewModel);
        StateService = ViewModel.ApplicationStateService = new ApplicationStateService(null, ViewModel.Shell);
    }

    protected static void Ui(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    protected static void Ui(Func<Task> action) => Session.Dispatch(async () => { await action(); return 0; }, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// The view model of the open dialog of type T, once it is open.
    /// </summary>
    protected static async Task<T> ModalAsync<T>() where T : ModalViewModel
    {
        await WaitUntil(() => ApplicationManager.DialogService.Windows.Any(i => i is ModalWindow { DataContext: T, IsVisible: true }));

        return (T)ApplicationManager.DialogService.Windows.Last(i => i.DataContext is T).DataContext!;
    }

    protected static async Task WaitUntil(Func<bool> condition, int milliseconds = 5000)
    {
        for (var waited = 0; !condition() && waited < milliseconds; waited += 20)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        Assert.True(condition(), "The condition was not met in time.");
    }
}
