/*
 * Keeps the enterprise settings read from a file in the common application data folder, and reacts
 * when that file changes. Load reads the whole file into Settings. Start sets up two file system
 * watchers: one on the parent folder that watches for the settings folder itself, and one inside
 * the settings folder that watches the file. Watcher events pass through a 300 ms debounce timer
 * to a reload that retries, takes only the keep-alive flag from the file, and then publishes an
 * EnterpriseSettingsChangedEvent. One lock guards the watchers, flags and settings, and a version
 * counter makes a reload give up once a newer event, Stop or a watcher error has overtaken it.
 */
using Scribe.Common.Extensions;
using Scribe.Common.Models;

namespace Scribe.Common.Services;

// Kept as a field, not local variables. .NET Core wants to free locals whenever it can and the watchers don't hold
// references to them
public class EnterpriseSettingsService : IEnterpriseSettingsService, System.IDisposable
{
    internal const string Filename = "Enterprise Settings";
    private const int DebounceMilliseconds = 300;
    private const int MaxReloadAttempts = 5;
    private const int RetryDelayMilliseconds = 500;
    /// <summary>
    /// Created idle. ScheduleReload arms it as a one-shot, and Stop and file watcher errors disarm
    /// it. Its callback runs on a thread-pool thread and only takes the lock once inside.
    /// </summary>
    private readonly System.Threading.Timer ReloadTimer;

    /// <summary>
    /// Generation counter bumped by ScheduleReload, Stop and file watcher errors. A reload started
    /// with an older value stops at its next lock check, so only the newest request publishes.
    /// </summary>
    private int ReloadVersion;

    private System.IO.FileSystemWatcher? SettingsDirectoryWatcher;

    private System.IO.FileSystemWatcher? SettingsFileWatcher;

    /// <summary>
    /// Set when the settings folder appears, vanishes or is renamed, so the next timer tick
    /// rebuilds the file watcher against the folder that exists then.
    /// </summary>
    private bool ShouldRestartSettingsFileWatcher;

    /// <summary>
    /// What the file held at the last read; null when the file was missing, unreadable or failed to
    /// parse.
    /// </summary>
    public EnterpriseSettings? FileSettings { get; private set; }

    public EnterpriseSettingsFileStatus FileStatus { get; private set; } = EnterpriseSettingsFileStatus.Missing;

    /// <summary>
    /// The settings folder is the directory part of this path, and Start watches that folder's
    /// parent for it.
    /// </summary>
    private string SettingsFilePath => System.IO.Path.Combine(SystemService.Instance.CommonApplicationDataPath, Filename);

    private readonly object WatchSyncObject = new();

    public EnterpriseSettings Settings { get; private set; } = new();

    public EnterpriseSettingsService()
    {
        // An infinite due time and period keep the timer idle until ScheduleReload sets a due
        // time.
        ReloadTimer = new(OnReloadTimerElapsed, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    public void Dispose()
    {
        // Stop disposes the watchers first, so they cannot rearm the timer after it has been
        // disposed.
        Stop();
        ReloadTimer.Dispose();
    }

    public void Load()
    {
        lock (WatchSyncObject)
        {
            // A missing or invalid file drops any previously loaded values in favour of a fresh
            // default EnterpriseSettings.
            if (!TryLoad())
            {
                Reset();
            }
        }
    }

    public void Start()
    {
        lock (WatchSyncObject)
        {
            // Start returns early only when both watchers run; with just the directory watcher it
            // goes on to try the file watcher.
            if (SettingsDirectoryWatcher != null && SettingsFileWatcher != null)
            {
                return;
            }

            var settingsDirectory = System.IO.Path.GetDirectoryName(SettingsFilePath)!;
            var settingsParentDirectory = System.IO.Path.GetDirectoryName(settingsDirectory)!;
            // Without the parent there is nothing to watch, so changes go unseen until Start is
            // called again.
            if (!System.IO.Directory.Exists(settingsParentDirectory))
            {
                LoggingService.Instance.Debug($"Enterprise Settings - Parent directory does not exist yet; not watching.");
                return;
            }

            if (SettingsDirectoryWatcher == null)
            {
                StartSettingsDirectoryWatcher(settingsParentDirectory, System.IO.Path.GetFileName(settingsDirectory));
            }

            // The file watcher needs an existing folder. If the folder is absent, the directory
            // watcher's Created event later leads the timer to call RestartSettingsFileWatcher.
            if (SettingsFileWatcher == null && System.IO.Directory.Exists(settingsDirectory))
            {
                StartSettingsFileWatcher(settingsDirectory);
            }
        }
    }

    public void Stop()
    {
        lock (WatchSyncObject)
        {
            // Bumping the version makes any reload already inside ReloadAndPublish quit before it
            // touches settings or publishes.
            System.Threading.Interlocked.Increment(ref ReloadVersion);
            ShouldRestartSettingsFileWatcher = false;

            ReloadTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            SettingsDirectoryWatcher?.Dispose();
            SettingsDirectoryWatcher = null;
            SettingsFileWatcher?.Dispose();
            SettingsFileWatcher = null;
        }
    }

    private bool IsReloadCurrent(int reloadVersion)
        => reloadVersion == System.Threading.Volatile.Read(in ReloadVersion);

    private void ReloadAndPublish(int reloadVersion)
    {
        // Don't throttle if settings are missing or invalid
        var settingsUnavailable = true;

        // Makes up to five reads 500 ms apart, in case the file is still locked or half written by
        // its writer. A file that stays unreadable costs four sleeps, 2000 ms, before the loop
        // ends.
        for (var attempt = 0; attempt < MaxReloadAttempts; attempt++)
        {
            lock (WatchSyncObject)
            {
                // Checked on every attempt because a newer event or Stop may arrive during the
                // sleep.
                if (!IsReloadCurrent(reloadVersion))
                {
                    return;
                }

                // A missing file ends the loop at once, and keep-alive is turned off below.
                if (!System.IO.File.Exists(SettingsFilePath))
                {
                    FileSettings = null;
                    FileStatus = EnterpriseSettingsFileStatus.Missing;
                    break;
                }

                // Only KeepAlive can be reloaded
                if (TryReloadKeepAlive())
                {
                    settingsUnavailable = false;
                    break;
                }
            }

            // The sleep is taken outside the lock, so watcher events and Stop are not blocked
            // while it waits.
            if (attempt < MaxReloadAttempts - 1)
            {
                System.Threading.Thread.Sleep(RetryDelayMilliseconds);
            }
        }

        lock (WatchSyncObject)
        {
            if (!IsReloadCurrent(reloadVersion))
            {
                return;
            }

            // Reached when the file is missing or all five reads failed. Keep-alive is turned off,
            // and the other values in Settings stay as they are.
            if (settingsUnavailable)
            {
                Settings.IsKeepAliveEnabled = false;
            }

            LoggingService.Instance.Debug($"Enterprise Settings - Reacting to a file change.");
            // Published while the lock is held, so subscribers run inside it.
            EventAggregator.Instance.Publish(new Events.EnterpriseSettingsChangedEvent());
        }
    }

    private void Reset()
    {
        Settings = new();
    }

    private void RestartSettingsFileWatcher(string directory)
    {
        // The old watcher is disposed before the new one is made, and the handlers' sender checks
        // drop any late events it still raises.
        SettingsFileWatcher?.Dispose();
        SettingsFileWatcher = null;
        if (System.IO.Directory.Exists(directory))
        {
            StartSettingsFileWatcher(directory);
        }
    }

    // Collapses bursts of watcher events triggered by an external process writing the file.
    private void ScheduleReload()
    {
        // Each call bumps the version and pushes the due time back to 300 ms. Events at 0, 100 and
        // 250 ms therefore give a single reload about 550 ms after the first.
        System.Threading.Interlocked.Increment(ref ReloadVersion);
        ReloadTimer.Change(DebounceMilliseconds, System.Threading.Timeout.Infinite);
    }

    private void StartSettingsDirectoryWatcher(string parentDirectory, string directoryName)
    {
        try
        {
            // Settings directory (/Scribe) might not exist yet, but its parent directory (ProgramData) should exist.
            SettingsDirectoryWatcher = new System.IO.FileSystemWatcher
            {
                Path = parentDirectory,
                Filter = directoryName,
                NotifyFilter = System.IO.NotifyFilters.DirectoryName
            };
            // Creating, deleting and renaming the settings folder all mean the file watcher's
            // folder may have changed, so all three share one handler.
            SettingsDirectoryWatcher.Created += OnSettingsDirectoryChanged;
            SettingsDirectoryWatcher.Deleted += OnSettingsDirectoryChanged;
            SettingsDirectoryWatcher.Renamed += OnSettingsDirectoryChanged;
            SettingsDirectoryWatcher.Error += OnWatcherError;
            SettingsDirectoryWatcher.EnableRaisingEvents = true;
            LoggingService.Instance.Debug("Enterprise Settings - Watching for the settings directory.");
        }
        catch (System.Exception e)
        {
            // A watcher that failed part way is disposed and cleared, so the next Start call tries
            // again.
            SettingsDirectoryWatcher?.Dispose();
            SettingsDirectoryWatcher = null;
            LoggingService.Instance.Error("Enterprise Settings - Could not start watching for the settings directory.", e);
        }
    }

    private void StartSettingsFileWatcher(string directory)
    {
        try
        {
            // Watches only the file with this exact name, for its creation, deletion, renaming and
            // writes.
            SettingsFileWatcher = new System.IO.FileSystemWatcher { Path = directory, Filter = Filename, NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.LastWrite };
            SettingsFileWatcher.Changed += OnSettingsFileChanged;
            SettingsFileWatcher.Created += OnSettingsFileChanged;
            SettingsFileWatcher.Deleted += OnSettingsFileChanged;
            SettingsFileWatcher.Renamed += OnSettingsFileChanged;
            SettingsFileWatcher.Error += OnWatcherError;
            SettingsFileWatcher.EnableRaisingEvents = true;
            LoggingService.Instance.Debug("Enterprise Settings - Watching for changes.");
        }
        catch (System.Exception e)
        {
            SettingsFileWatcher?.Dispose();
            SettingsFileWatcher = null;
            LoggingService.Instance.Error("Enterprise Settings - Could not start watching.", e);
        }
    }

    private bool TryLoad()
    {
        if (!TryReadSettings(out EnterpriseSettings loadedSettings))
        {
            return false;
        }

        // The whole object is replaced, so values from an earlier load that the file no longer
        // holds are not kept.
        Settings = loadedSettings;
        // File presence is the on/off switch - IsEnabled is derived, never stored
        Settings.IsEnabled = true;
        LoggingService.Instance.Debug("Enterprise Settings - Loaded.");
        return true;
    }

    private bool TryReadSettings(out EnterpriseSettings settings)
    {
        // FileSettings is cleared up front so that every failure path leaves it null.
        settings = null;
        FileSettings = null;
        if (!System.IO.File.Exists(SettingsFilePath))
        {
            LoggingService.Instance.Debug("Enterprise Settings - Not found.");
            FileStatus = EnterpriseSettingsFileStatus.Missing;
            return false;
        }

        try
        {
            // A null file content and a failed deserialize both count as Invalid, the same as an
            // exception.
            settings = SystemService.Instance.ReadFile(SettingsFilePath)?.Deserialize<EnterpriseSettings>();
            if (settings == null)
            {
                LoggingService.Instance.Warning("Enterprise Settings - File present but could not be parsed.");
                FileStatus = EnterpriseSettingsFileStatus.Invalid;
                return false;
            }
            FileSettings = settings;
            FileStatus = EnterpriseSettingsFileStatus.Read;
            return true;
        }
        catch (System.Exception e)
        {
            LoggingService.Instance.Error("Enterprise Settings - Error loading.", e);
            FileStatus = EnterpriseSettingsFileStatus.Invalid;
            return false;
        }
    }

    private bool TryReloadKeepAlive()
    {
        if (!TryReadSettings(out EnterpriseSettings reloadedSettings))
        {
            return false;
        }

        // Only these two flags are copied onto the current object; every other setting keeps its
        // value from the last Load.
        Settings.IsEnabled = true;
        Settings.IsKeepAliveEnabled = reloadedSettings.IsKeepAliveEnabled;
        LoggingService.Instance.Debug("Enterprise Settings - Loaded.");
        return true;
    }

    private void OnReloadTimerElapsed(object state)
    {
        int reloadVersion = 0;

        lock (WatchSyncObject)
        {
            // Both watchers null means Stop ran after the timer fired, so nothing is reloaded.
            if (SettingsDirectoryWatcher == null && SettingsFileWatcher == null)
            {
                return;
            }

            if (ShouldRestartSettingsFileWatcher)
            {
                RestartSettingsFileWatcher(System.IO.Path.GetDirectoryName(SettingsFilePath)!);
                ShouldRestartSettingsFileWatcher = false;
            }

            // The version is captured under the lock, after any restart, and ReloadAndPublish
            // checks it on every attempt.
            reloadVersion = ReloadVersion;
        }

        ReloadAndPublish(reloadVersion);
    }

    private void OnSettingsDirectoryChanged(object sender, System.IO.FileSystemEventArgs e)
    {
        lock (WatchSyncObject)
        {
            // Ignores events from a watcher that has since been disposed or replaced.
            if (sender != SettingsDirectoryWatcher)
            {
                return;
            }
            ShouldRestartSettingsFileWatcher = true;
            ScheduleReload();
        }
    }

    private void OnSettingsFileChanged(object sender, System.IO.FileSystemEventArgs e)
    {
        lock (WatchSyncObject)
        {
            if (sender != SettingsFileWatcher)
            {
                return;
            }
            ScheduleReload();
        }
    }

    private void OnWatcherError(object sender, System.IO.ErrorEventArgs e)
    {
        LoggingService.Instance.Error("Enterprise Settings - Watcher error; restarting.", e.GetException());

        bool reload = false;
        int reloadVersion = 0;
        lock (WatchSyncObject)
        {
            // For the directory watcher, the whole watch setup is rebuilt. Stop bumps the version
            // and Start does not, so the value read afterwards is current.
            if (sender == SettingsDirectoryWatcher)
            {
                // Stop disposes the watcher that raised the event. Do not call it again.
                Stop();
                Start();

                reload = true;
                reloadVersion = ReloadVersion;
            }
            else if (sender == SettingsFileWatcher)
            {
                // For the file watcher, any pending timed reload is cancelled and only the file
                // watcher is rebuilt.
                System.Threading.Interlocked.Increment(ref ReloadVersion);
                ReloadTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                RestartSettingsFileWatcher(System.IO.Path.GetDirectoryName(SettingsFilePath)!);

                reload = true;
                reloadVersion = ReloadVersion;
            }
        }

        if (reload)
        {
            // The reload runs straight away on the error event's thread instead of going through
            // the debounce timer.
            ReloadAndPublish(reloadVersion);
        }
    }
}
