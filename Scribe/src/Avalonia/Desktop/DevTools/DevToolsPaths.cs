/*
 * Resolves developer-tool locations under the local application-data folder and opens folders or
 * files with the operating system's default handler. Each path property is recomputed on every
 * read from SystemService.Instance, so it follows whatever folder that service reports at that
 * moment.
 */
using System.Diagnostics;
using System.IO;

using Scribe.Common.Services;

namespace Scribe.Avalonia.Desktop.DevTools;

internal static class DevToolsPaths
{
    public static string AgenticCaptureDiskQueueDirectory =>
        Path.Combine(SystemService.Instance.LocalApplicationDataPath, "optimize", "disk-queue");

    public static string AppDataDirectory => SystemService.Instance.LocalApplicationDataPath;

    public static string LogPath =>
        Path.Combine(SystemService.Instance.LocalApplicationDataPath, "Log.txt");

    public static string ScreenshotsDirectory =>
        Path.Combine(SystemService.Instance.LocalApplicationDataPath, "screenshots");

    public static string SessionLogsDirectory =>
        Path.Combine(SystemService.Instance.LocalApplicationDataPath, "session-logs");

    public static void OpenDirectory(string path)
    {
        // Creating the directory first lets the shell open a folder that nothing has written to
        // yet; the call does nothing if the directory already exists.
        Directory.CreateDirectory(path);

        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        });
    }

    public static void OpenFile(string path)
    {
        // A missing file is silently ignored instead of being handed to the shell.
        if (!File.Exists(path))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        });
    }
}
