using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Common.Tests;

public class ApplicationTests : TestBase
{
    [Fact]
    public async Task ASecondStartHandsItsArgumentsToTheFirst()
    {
        var instanceLock = ApplicationManager.AcquireInstanceLock();
        Assert.True(instanceLock.Evaluate(out var handle, out _));
        using var primary = new ProcessCommunicationService();
        var messages = new List<string>();
        primary.Start(messages.Add);

        ApplicationManager.Run(() => throw new InvalidOperationException("The second start must not build the app."), ["selvorio://start?taskId=9"]);
        await WaitUntil(() => messages.Count == 1);
        ApplicationManager.Run(() => throw new InvalidOperationException("The second start must not build the app."), []);
        await WaitUntil(() => messages.Count == 2);

        Assert.Equal(["selvorio://start?taskId=9", "activate"], messages);
        handle!.Dispose();
        Assert.True(ApplicationManager.AcquireInstanceLock().Evaluate(out var again, out _));
        again!.Dispose();
    }

    [Fact]
    public async Task EnterpriseSettingsLoadThenOnlyKeepAliveReloads()
    {
        var path = Path.Combine(SystemService.Instance.CommonApplicationDataPath, EnterpriseSettingsService.Filename);
        SystemService.Instance.SaveFile(path, """{"IsKeepAliveEnabled": true, "VisibilityMode": "Minimal", "PauseHours": [2, 0]}""");
        using var service = new EnterpriseSettingsService();
        ApplicationManager.EnterpriseSettingsService = service;
        var changes = 0;
        EventAggregator.Instance.Subscribe<EnterpriseSettingsChangedEvent>(_ => changes++);

        service.Load();
        service.Start();

        Assert.Equal(EnterpriseSettingsFileStatus.Read, service.FileStatus);
        Assert.True(ApplicationState.IsKeepAliveEnabled);
        Assert.Equal(VisibilityMode.Minimal, ApplicationState.VisibilityMode);
        Assert.Equal([2, 0], ApplicationState.PauseHours);

        SystemService.Instance.SaveFile(path, """{"IsKeepAliveEnabled": false, "VisibilityMode": "Headless"}""", false);
        await WaitUntil(() => changes > 0);

        Assert.False(ApplicationState.IsKeepAliveEnabled);
        Assert.Equal(VisibilityMode.Minimal, ApplicationState.VisibilityMode);

        File.Delete(path);
        await WaitUntil(() => service.FileStatus == EnterpriseSettingsFileStatus.Missing);
        Assert.Equal("missing", ManagedSettingsTelemetry.BuildSnapshot(service, "test")["managed_settings_file_status"]);
    }

    [Fact]
    public void UnreadableEnterpriseSettingsFallBackToDefaults()
    {
        SystemService.Instance.SaveFile(Path.Combine(SystemService.Instance.CommonApplicationDataPath, EnterpriseSettingsService.Filename), "{ not json");
        using var service = new EnterpriseSettingsService();
        ApplicationManager.EnterpriseSettingsService = service;

        service.Load();

        Assert.Equal(EnterpriseSettingsFileStatus.Invalid, service.FileStatus);
        Assert.False(service.Settings.IsEnabled);
        Assert.Equal(ApplicationState.DefaultPauseHours, ApplicationState.PauseHours);
        Assert.Equal(VisibilityMode.Normal, ApplicationState.VisibilityMode);
        Assert.True(ManagedSettingsTelemetry.IsManaged(service));
    }

    [Fact]
    public void DevToolsOverridesAreSavedLoadedAndResolved()
    {
        var overrides = new DevToolsOverrides();
        ApplicationManager.DevToolsOverrides = overrides;
        ApplicationState.Refresh();
        var changes = new List<string>();
        EventAggregator.Instance.Subscribe<ApplicationStateChangedEvent>(e => changes.Add(e.Property));
        EventAggregator.Instance.Subscribe<ClientControlResolverChangedEvent>(e => changes.Add(e.PropertyName));

        overrides.VisibilityMode = VisibilityMode.Headless;
        overrides.ClientControl.TokenRefreshInterval = 3;
        ApplicationState.Refresh();
        DevToolsOverrideStore.Save(overrides);
        DevToolsOverrideStore.SetAutoLoad(true);

        Assert.Equal([nameof(IApplicationState.VisibilityMode), nameof(ApplicationState.ClientControl.TokenRefreshInterval)], changes);
        Assert.Equal(TimeSpan.FromMinutes(3), ApplicationState.ClientControl.TokenRefreshInterval);

        ApplicationManager.DevToolsOverrides = null;
        ApplicationManager.EnterpriseSettingsService = null;
        ApplicationManager.FlagManagerService = new Providers.LaunchDarklyFlagManagerService(Timeout.InfiniteTimeSpan);
        ApplicationManager.ScribeWebAPIService = new ScribeWebAPIService(false);
        ApplicationManager.ScribeAgenticCaptureWebAPIService = new ScribeAgenticCaptureWebAPIService();
        ApplicationManager.AgenticCaptureUploadService = new AgenticCaptureUploadService(Timeout.InfiniteTimeSpan);
        Settings.Instance.SingleTenantUrls = new(Backend.Url + "api/", Backend.Url, null);
        ApplicationManager.CreateServices();

        Assert.True(ApplicationManager.DevToolsOverrides!.IsActive);
        Assert.Equal(VisibilityMode.Headless, ApplicationState.VisibilityMode);
        Assert.Equal(3, ApplicationManager.DevToolsOverrides.ClientControl.TokenRefreshInterval);
    }

    [Fact]
    public void SettingsArePersistedAndEveryChangeIsPublished()
    {
        var names = new List<string>();
        EventAggregator.Instance.Subscribe<SettingChangedEvent>(e => names.Add(e.Name));

        Settings.Instance.TaskID = "task";
        Settings.Instance.LivePreviewState = LivePreviewState.AllSteps;
        Settings.Instance.AgenticCaptureSettings.IsUserEnabled = false;
        ReloadSettings();

        Assert.Equal([nameof(Settings.TaskID), nameof(Settings.LivePreviewState)], names);
        Assert.Equal("task", Settings.Instance.TaskID);
        Assert.False(Settings.Instance.AgenticCaptureSettings.IsUserEnabled);
        Assert.Contains("\"all_steps\"", SystemService.Instance.ReadFile(Path.Combine(SystemService.Instance.LocalApplicationDataPath, Settings.Filename)));
    }

    [Fact]
    public void ResourceAndSystemUsageAreSampled()
    {
        ResourceMonitorService.Instance.Sample();
        var sampler = new Utilities.SystemUsageSampler();
        sampler.Sample();
        _ = Enumerable.Range(0, 2_000_000).Select(i => (long)i * i).Sum();

        var resources = ResourceMonitorService.Instance.Sample();
        var system = sampler.Sample();

        Assert.True(resources.WorkingSetBytes > 0 && resources.PeakWorkingSetBytes >= resources.WorkingSetBytes);
        Assert.True(resources.ThreadCount > 0 && resources.Uptime > TimeSpan.Zero);
        Assert.True(system.MemoryTotalBytes > system.MemoryUsedBytes && system.MemoryUsedBytes > 0);
        Assert.True(system.ScribeWorkingSetBytes > 0);
        Assert.NotNull(system.ScribeCpuPercent);
        Assert.InRange(system.TopMemory.Count, 1, 3);
    }

    [Fact]
    public void LogLinesCarryLevelSourceAndException()
    {
        LoggingService.Instance.Error("Failed.", nameof(ApplicationTests), "Run", new InvalidOperationException("boom"));
        LoggingService.Instance.Debug("Hidden at the default level.");
        LoggingService.Instance.Warning("Careful.", exception: null);

        var log = File.ReadAllText(Path.Combine(SystemService.Instance.LocalApplicationDataPath, "Log.txt"));

        Assert.Contains("[Error] ApplicationTests.Run: Failed.", log);
        Assert.Contains("System.InvalidOperationException: boom", log);
        Assert.Contains("[Warning] Careful.", log);
        Assert.DoesNotContain("Hidden", log);
    }
}
