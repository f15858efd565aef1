/*
 * Stages of an application update check, download and install.
 */
namespace Scribe.Common.Events;

public enum ApplicationUpdateState
{
    CheckingForLatest,
    UpToDate, // No update needed
    Downloading,
    Downloaded,
    Installing,
    Installed,
    Errored
}
