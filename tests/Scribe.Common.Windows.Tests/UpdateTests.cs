using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Services;
using Scribe.Common.Windows.Services;
using ScribeBackend;

namespace Scribe.Common.Windows.Tests;

public class UpdateTests : TestBase
{
    /// <summary>
    /// This assembly runs its own back end, started once on a free loopback port.
    /// </summary>
    private static readonly Lazy<Backend> SharedBackend = new(() => Backend.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult());

    private static Backend Backend => SharedBackend.Value;

    public UpdateTests()
    {
        Settings.Instance.SingleTenantUrls = new SingleTenantUrls(Backend.Url + "api/", Backend.Url, "Local");
        // The constructor isn't public, so it is called by reflection with false.
        ApplicationManager.ScribeWebAPIService = (IScribeWebAPIService)Activator.CreateInstance(typeof(ScribeWebAPIService), BindingFlags.NonPublic | BindingFlags.Instance, null, [false], null)!;
    }

    [Fact]
    public async Task NewerReleaseIsFoundAndItsInstallerDownloaded()
    {
        var installer = new byte[] { 0x4D, 0x5A, 1, 2, 3 };
        // One major version ahead, so the release counts as newer.
        var version = await ReleaseAsync(1, installer);
        var service = new WindowsApplicationUpdateService();

        var manifest = await service.GetLatestVersion();

        Assert.Equal(version, manifest!.Version);
        Assert.True(await service.Download(manifest));
        // The installer is stored under Updates/<version>/Scribe-Setup.exe.
        Assert.Equal(Path.Combine(SystemService.Instance.LocalApplicationDataPath, "Updates", version.ToString(), "Scribe-Setup.exe"), manifest.LocalInstallerPath);
        Assert.Equal(installer, File.ReadAllBytes(manifest.LocalInstallerPath));
        Assert.True(service.IsEnabled);
        Assert.False(service.IsOurOwnUpdateInstalling);
    }

    [Fact]
    public async Task NoUpdateWhenTheReleaseIsNotNewerOrTheInstallerIsMissing()
    {
        // The same version is not newer, so no manifest is returned.
        await ReleaseAsync(0, [1]);
        var service = new WindowsApplicationUpdateService();

        Assert.Null(await service.GetLatestVersion());
        Assert.False(await service.Download(null));

        // A URL with nothing behind it. The download must fail and leave no path and no file, and
        // install must refuse.
        var missing = new ApplicationUpdateManifest { Url = Backend.Url + "storage/releases/none/Scribe-Setup", Version = new Version(99, 0) };
        Assert.False(await service.Download(missing));
        Assert.Null(missing.LocalInstallerPath);
        Assert.False(File.Exists(WindowsApplicationUpdateService.GetInstallerPath(missing)));
        Assert.False(await service.Install(missing, true));
    }

    /// <summary>
    /// Publishes a release whose major version is this app's plus the step.
    /// </summary>
    private static async Task<Version> ReleaseAsync(int step, byte[] installer)
    {
        var current = SystemService.Instance.ApplicationVersion;
        // Build is -1 when unset, so it is clamped to 0.
        var version = new Version(current.Major + step, current.Minor, Math.Max(0, current.Build));
        using var client = new HttpClient();
        var body = new JsonObject { ["os"] = SystemService.Instance.OS.ToLowerInvariant(), ["version"] = version.ToString(), ["notes"] = "Fixes.", ["installer"] = Convert.ToBase64String(installer) };
        (await client.PostAsJsonAsync(Backend.Url + "stand-in/releases", body)).EnsureSuccessStatusCode();

        return version;
    }
}
