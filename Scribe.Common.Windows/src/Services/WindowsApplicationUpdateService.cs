using System.Diagnostics;
using Scribe.Common.Services;
using Scribe.Common.Utilities;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// Updates from the releases API: the latest manifest for Windows, its installer downloaded to the
/// local application data folder, then run. The installer closes the app through the session-end
/// handling (see WindowsSystemService), so keep-alive is held until it is done.
/// </summary>
public class WindowsApplicationUpdateService : IApplicationUpdateService
{
    internal const string UpdatesFolderName = "Updates";

    private Process? installer;

    /// <summary>
    /// Off when IT deploys the app centrally, since they roll out updates themselves.
    /// </summary>
    public bool IsEnabled => !ApplicationState.IsDeploymentCentralized;

    /// <summary>
    /// True while our installer runs, or an installer of the app that someone else started.
    /// </summary>
    public bool IsInstalling => IsOurOwnUpdateInstalling || IsAnyInstallerRunning();

    public bool IsOurOwnUpdateInstalling => installer is { HasExited: false };

    public async Task<bool> DownloadAndInstall(ApplicationUpdateManifest? manifest = null)
    {
        manifest ??= await GetLatestVersion();

        // Started by the user, so the installer shows its progress.
        return manifest != null && await Download(manifest) && await Install(manifest, false);
    }

    public async Task<bool> Download(ApplicationUpdateManifest? manifest = null)
    {
        manifest ??= await GetLatestVersion();
        if (manifest?.Url == null)
        {
            return false;
        }

        var path = GetInstallerPath(manifest);

        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var client = HttpClientUtilities.CreateClientWithProxy("update");
                using var response = await client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // Written beside the final name first, so a broken download never counts as done.
                var partialPath = path + ".part";
                await using (var file = File.Create(partialPath))
                {
                    await response.Content.CopyToAsync(file);
                }

                File.Move(partialPath, path, true);
            }

            manifest.LocalInstallerPath = path;
            LoggingService.Instance.Information($"Update {manifest.Version} downloaded to {path}.");

            return true;
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning($"Could not download update {manifest.Version}.", exception);

            return false;
        }
    }

    /// <summary>
    /// The latest release when it is newer than this app, else null.
    /// </summary>
    public async Task<ApplicationUpdateManifest?> GetLatestVersion()
    {
        if (ApplicationManager.ScribeWebAPIService is not { } webAPI)
        {
            return null;
        }

        var release = await webAPI.FetchLatestRelease();
        if (!release.IsSuccessful)
        {
            LoggingService.Instance.Warning($"Could not fetch the latest release: {release.Error?.Details}");

            return null;
        }

        return IsNewer(release.Value, SystemService.Instance.ApplicationVersion) ? release.Value : null;
    }

    public Task<bool> Install(ApplicationUpdateManifest manifest, bool isSilent)
    {
        if (!IsEnabled || manifest?.LocalInstallerPath is not { } path || !File.Exists(path))
        {
            return Task.FromResult(false);
        }

        try
        {
            ApplicationManager.KeepAliveService?.HoldForUpdate();
            var process = Process.Start(new ProcessStartInfo(path) { Arguments = isSilent ? "/silent" : string.Empty, UseShellExecute = true })
                ?? throw new InvalidOperationException("The installer did not start.");
            process.EnableRaisingEvents = true;

            // Reached only when the installer ends without closing this app, so the update did
            // not happen and keep-alive may relaunch the app again.
            process.Exited += (_, _) =>
            {
                LoggingService.Instance.Warning($"The installer of {manifest.Version} exited with {process.ExitCode} and left the app running.");
                ApplicationManager.KeepAliveService?.ClearUpdateHold();
            };
            installer = process;
            LoggingService.Instance.Information($"Installing update {manifest.Version}{(isSilent ? " silently" : string.Empty)}.");

            return Task.FromResult(true);
        }
        catch (Exception exception)
        {
            ApplicationManager.KeepAliveService?.ClearUpdateHold();
            LoggingService.Instance.Warning($"Could not start the installer of {manifest.Version}.", exception);

            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Where the installer of a release is kept: one folder per version, named after the URL's
    /// file, with ".exe" added when it has no extension so Windows runs it.
    /// </summary>
    internal static string GetInstallerPath(ApplicationUpdateManifest manifest)
    {
        var name = Path.GetFileName(new Uri(manifest.Url).LocalPath);
        if (string.IsNullOrEmpty(Path.GetExtension(name)))
        {
            name += ".exe";
        }

        return Path.Combine(SystemService.Instance.LocalApplicationDataPath, UpdatesFolderName, manifest.Version?.ToString() ?? "latest", name);
    }

    internal static bool IsNewer(ApplicationUpdateManifest? manifest, Version current) =>
        manifest?.Version != null && manifest.Version > current;

    private static bool IsAnyInstallerRunning()
    {
        try
        {
            var folder = Path.Combine(SystemService.Instance.LocalApplicationDataPath, UpdatesFolderName);
            var names = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories).Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : [];

            return names.Any(name => Process.GetProcessesByName(name).Length > 0);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
