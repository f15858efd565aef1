using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Scribe.Common.Models;

namespace Scribe.Common.Services;

/// <summary>
/// Facts about the operating system and this installation, the app's folders, and file access.
/// </summary>
public class SystemService
{
    public const string ApplicationFolderName = "Scribe";

    public static SystemService Instance { get; } = new();

    private SystemService()
    {
        LocalApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ApplicationFolderName);
        CommonApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationFolderName);
    }

    /// <summary>
    /// The product name sent to the back end as X-Product.
    /// </summary>
    public string ApplicationCodeName => "scribe-desktop";

    /// <summary>
    /// The application the capture last saw in the foreground; set by the capture.
    /// </summary>
    public ApplicationCaptureSnapshot? ApplicationCaptureSnapshot { get; set; }

    public string ApplicationExecutablePath => Environment.ProcessPath ?? string.Empty;

    public Version ApplicationVersion => (Assembly.GetEntryAssembly() ?? typeof(SystemService).Assembly).GetName().Version ?? new Version(1, 0);

    /// <summary>
    /// The machine-wide folder, where IT deploys the enterprise settings (ProgramData\Scribe on
    /// Windows).
    /// </summary>
    public string CommonApplicationDataPath { get; internal set; }

    /// <summary>
    /// Unix time in milliseconds.
    /// </summary>
    public long CurrentTimestamp => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// True when the app is installed for all users (under Program Files, /Applications or a
    /// system folder) rather than in the user's own folders.
    /// </summary>
    public bool IsInstalledAsAdministrator
    {
        get
        {
            var path = ApplicationExecutablePath;

            if (IsWindows)
            {
                return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                    .Select(Environment.GetFolderPath)
                    .Any(folder => folder.Length > 0 && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
            }

            return path.Length > 0 && !path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.Ordinal);
        }
    }

    public bool IsMacOS => OperatingSystem.IsMacOS();

    public bool IsRunningAsAdministrator => Environment.IsPrivilegedProcess;

    public bool IsWindows => OperatingSystem.IsWindows();

    public bool IsX64 => RuntimeInformation.OSArchitecture == Architecture.X64;

    /// <summary>
    /// The app's own folder for its data (LocalAppData\Scribe on Windows).
    /// </summary>
    public string LocalApplicationDataPath { get; internal set; }

    /// <summary>
    /// A last step ending less than this before the user's last activity counts as the click that
    /// stopped the capture, and is removed.
    /// </summary>
    public TimeSpan MaximumDelayForRemovingLastAction => TimeSpan.FromMilliseconds(500);

    public string OS => IsWindows ? "Windows" : IsMacOS ? "macOS" : "Linux";

    public string OSVersion => Environment.OSVersion.VersionString;

    public string System => $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}, {Environment.ProcessorCount} processors, .NET {Environment.Version}";

    public void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Total and used physical memory in bytes.
    /// </summary>
    public (long Total, long Used) GetSystemMemory()
    {
        // Linux reports the figures directly; elsewhere the runtime's view of the last GC is used.
        if (File.Exists("/proc/meminfo"))
        {
            var values = File.ReadLines("/proc/meminfo")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => long.TryParse(parts[1].Trim().Split(' ')[0], out var kilobytes) ? kilobytes * 1024 : 0);

            if (values.TryGetValue("MemTotal", out var total) && values.TryGetValue("MemAvailable", out var available))
            {
                return (total, total - available);
            }
        }

        var memory = GC.GetGCMemoryInfo();

        return (memory.TotalAvailableMemoryBytes, memory.MemoryLoadBytes);
    }

    /// <summary>
    /// Opens the URL in the default browser.
    /// </summary>
    public void LaunchUrl(string url)
    {
        try
        {
            if (IsWindows)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                Process.Start(IsMacOS ? "open" : "xdg-open", [url]);
            }
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning($"Could not open {url}.", exception);
        }
    }

    /// <summary>
    /// The text of the file, or null when it does not exist.
    /// </summary>
    public string? ReadFile(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    /// <summary>
    /// Writes the text, creating the folder if needed. An atomic save writes a temporary file and
    /// moves it over the old one, so a reader never sees half a file. Errors reach the caller.
    /// </summary>
    public void SaveFile(string path, string text, bool isAtomic = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        if (!isAtomic)
        {
            File.WriteAllText(path, text);

            return;
        }

        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, text);
        File.Move(temporaryPath, path, true);
    }

    /// <summary>
    /// Shows or hides the app in the macOS Dock and app switcher; other systems have no such policy.
    /// </summary>
    public void SetActivationPolicy(VisibilityMode mode)
    {
        if (!IsMacOS)
        {
            return;
        }

        // NSApplicationActivationPolicy: Regular 0, Accessory 1, Prohibited 2.
        long policy = mode switch
        {
            VisibilityMode.Normal => 0,
            VisibilityMode.Minimal => 1,
            _ => 2
        };

        try
        {
            var application = objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            objc_msgSend(application, sel_registerName("setActivationPolicy:"), policy);
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("Could not set the activation policy.", exception);
        }
    }

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint objc_msgSend(nint receiver, nint selector, long argument);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint sel_registerName(string name);
}
