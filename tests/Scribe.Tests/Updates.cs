using Scribe.Common;
using Scribe.Common.Services;

namespace Scribe.Tests;

/// <summary>
/// Test double of the platform's update service: the latest version is the stand-in's release,
/// and downloads and installs are recorded.
/// </summary>
public class Updates : IApplicationUpdateService
{
    public bool IsEnabled { get; set; } = true;

    public bool IsInstalling => false;

    public bool IsOurOwnUpdateInstalling => false;

    public List<(Version Version, bool IsSilent)> Installed { get; } = [];

    public Task<bool> Download(ApplicationUpdateManifest? manifest = null) => Task.FromResult(manifest?.Url != null);

    public Task<bool> DownloadAndInstall(ApplicationUpdateManifest? manifest = null) => Install(manifest!, false);

    public async Task<ApplicationUpdateManifest?> GetLatestVersion() => (await ApplicationManager.ScribeWebAPIService!.FetchLatestRelease()).Value;

    public Task<bool> Install(ApplicationUpdateManifest manifest, bool isSilent)
    {
        Installed.Add((manifest.Version, isSilent));

        return Task.FromResult(true);
    }
}
