/*
 * Contract for checking, downloading and installing application updates. GetLatestVersion yields a
 * manifest or null, Download and DownloadAndInstall take an optional manifest, and Install needs
 * one plus a silent flag.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;

namespace Scribe.Common.Services;

public interface IApplicationUpdateService
{
    bool IsEnabled { get; }
    bool IsInstalling { get; }
    bool IsOurOwnUpdateInstalling { get; }

    Task<bool> DownloadAndInstall(ApplicationUpdateManifest? manifest = null);
    Task<bool> Download(ApplicationUpdateManifest? manifest = null);
    Task<ApplicationUpdateManifest?> GetLatestVersion();
    Task<bool> Install(ApplicationUpdateManifest manifest, bool isSilent);
}
