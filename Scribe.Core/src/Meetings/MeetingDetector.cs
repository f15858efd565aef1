using Microsoft.Win32;
using Serilog;

namespace Scribe.Core.Meetings;

/// <summary>
/// Knows which applications are *currently* using the microphone, and raises an event each time a
/// set of them appears or goes away.
///
/// A meeting is, to a machine, an application holding the microphone — Teams with a call live,
/// Zoom in a meeting, Discord in a voice channel. The question answered here is "which
/// applications are using the microphone", and it is answered from the registry.
///
/// ## Layout
///
/// <c>HKCU\…\CapabilityAccessManager\ConsentStore\microphone</c>:
///   - desktop software → <c>NonPackaged\&lt;path, '\' replaced with '#'&gt;</c>
///   - packaged apps    → <c>&lt;PackageFamilyName&gt;</c>
///   - each key carries <c>LastUsedTimeStart</c> and <c>LastUsedTimeStop</c> in FILETIME ticks.
///   - <c>LastUsedTimeStop == 0</c> **while** <c>LastUsedTimeStart != 0</c> means in use now.
///
/// Microsoft documents none of this. Everything here is a per-user read and fails closed.
/// </summary>
public sealed partial class MeetingDetector : IDisposable
{
    const string ConsentStore =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>Friendly app names the detector never reports as a meeting.</summary>
    public HashSet<string> Ignored { get; } = new(StringComparer.OrdinalIgnoreCase);

    public event Action<MeetingApp>? MeetingStarted;
    public event Action<MeetingApp>? MeetingEnded;

    /// <summary>
    /// key → its <see cref="MeetingApp"/>, for every app currently reported as in a meeting.
    /// Together with <see cref="_releasedAt"/> this is the detector's only state.
    /// </summary>
    readonly Dictionary<string, MeetingApp> _active = new();

    /// <summary>When each departed app was first seen missing — see <see cref="Poll"/>.</summary>
    readonly Dictionary<string, DateTime> _releasedAt = new();

    /// <summary>
    /// How long a departed app must have stayed missing before it is called a real release.
    /// A few seconds of grace is cheap; calling a meeting over because of one bad read is not.
    /// </summary>
    readonly TimeSpan _endGrace;

    readonly Lock _gate = new();
    readonly Timer _timer;

    public MeetingDetector(TimeSpan? pollInterval = null, TimeSpan? endGrace = null)
    {
        // The default grace of 15 seconds against a 2-second poll means about seven consecutive
        // missing reads before a meeting is ended.
        _endGrace = endGrace ?? TimeSpan.FromSeconds(15);
        var period = pollInterval ?? TimeSpan.FromSeconds(2);
        // The first poll waits one full period, so the constructor's caller can subscribe before
        // any events are raised.
        _timer = new Timer(_ => Poll(), null, period, period);
    }

    /// <summary>Snapshot of what is listening right now.</summary>
    public IReadOnlyCollection<MeetingApp> Active
    {
        // This returns a copy taken under the lock, so callers can enumerate it while Poll changes
        // _active.
        get { using (_gate.EnterScope()) return [.._active.Values]; }
    }

    /// <summary>
    /// Every application holding the microphone right now, keyed by its ConsentStore subkey,
    /// with our friendly name where we recognise it.
    /// </summary>
    public static IEnumerable<(string key, string? name)> AppsUsingMicrophone()
    {
        using var root = Registry.CurrentUser.OpenSubKey(ConsentStore);
        // No ConsentStore key means nothing is reported, so every read error falls back to "no app
        // in use".
        if (root is null) yield break;

        foreach (var (key, sub) in EnumerateAppKeys(root))
        {
            // Each opened subkey is disposed after its values are read, including the ones skipped
            // by the checks below.
            using (sub)
            {
                // InUse: the last session never closed. ConsentStore is also a *history*, so every
                // app that has ever used the microphone on this machine is in the list; only those
                // with an open session count.
                if (sub.GetValue("LastUsedTimeStop") is not long stop || stop != 0) continue;
                // A stop of zero alone is not enough: a key with no start time has never had a
                // session, so it is not in use.
                if (sub.GetValue("LastUsedTimeStart") is not long start || start == 0) continue;

                // Unrecognised apps are still yielded with a null name, and Poll filters them out.
                yield return (key, Classify(key));
            }
        }
    }

    /// <summary>
    /// Our friendly name for an app, or <c>null</c> if this is not one we recognise.
    /// <c>null</c> is a real result, not an error: we cannot enumerate every app that can hold the
    /// microphone.
    /// </summary>
    public static string? Classify(string registryKey)
    {
        // Never a meeting: our own capture holds the microphone too. Without this the detector
        // names a meeting after the process that is observing it.
        if (IsSelf(registryKey)) return null;

        // First match wins, so a key matching several patterns takes the earlier entry's name;
        // keep the more specific apps above "Browser".
        foreach (var (regex, name) in KnownApps)
            if (regex.IsMatch(registryKey)) return name;

        return null;
    }

    /// <summary>Our own capture engine, in whichever form it runs under.</summary>
    static bool IsSelf(string key) =>
        key.EndsWith("#Scribe.exe",  StringComparison.OrdinalIgnoreCase)
     || key.EndsWith("#scribe.exe",  StringComparison.OrdinalIgnoreCase)
     || key.EndsWith("#dotnet.exe",  StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ConsentStore keys at both depths: <c>NonPackaged</c> is a container, so its children are
    /// apps, not capabilities.
    /// </summary>
    static IEnumerable<(string key, RegistryKey sub)> EnumerateAppKeys(RegistryKey root)
    {
        foreach (var name in root.GetSubKeyNames())
        {
            // NonPackaged holds one subkey per desktop executable, so its children are yielded as
            // apps and the container itself never is.
            if (name == "NonPackaged")
            {
                // The container handle is disposed here, but each child handle is disposed by the
                // consumer in AppsUsingMicrophone.
                using var np = root.OpenSubKey(name);
                if (np is null) continue;
                foreach (var child in np.GetSubKeyNames())
                    if (np.OpenSubKey(child) is { } app) yield return (child, app);
            }
            else if (root.OpenSubKey(name) is { } app)
            {
                yield return (name, app);
            }
        }
    }

    // case-insensitive, and anchored to the *process* rather than to any path: NonPackaged keys
    // are compared with '\' already replaced by '#', so "…#…exe$" is what an install path becomes.
    public static readonly IReadOnlyList<(System.Text.RegularExpressions.Regex pattern, string name)>
        KnownApps = new (System.Text.RegularExpressions.Regex, string)[]
        {
            // MSTeams_<hash> (packaged) and ...#ms-teams.exe / ...#Teams.exe (desktop)
            (KeyRegex(@"^MSTeams_|#ms-teams\.exe$|#Teams\.exe$"), "Teams"),

            (KeyRegex(@"#Zoom\.exe$"), "Zoom"),

            (KeyRegex(@"#Discord\.exe$"), "Discord"),
            (KeyRegex(@"#Slack\.exe$|^91750D7E\.Slack_"), "Slack"),

            // The three executables the Webex stack presents as.
            (KeyRegex(@"#(CiscoCollabHost|webex|atmgr)\.exe$"), "Webex"),

            (KeyRegex(@"WhatsAppDesktop_|#WhatsApp\.exe$"), "WhatsApp"),

            (KeyRegex(@"#Skype\.exe$|^Microsoft\.SkypeApp_"), "Skype"),

            // A call in a browser (web Meet/Teams) is a meeting too. msedge, not msedgewebview2 —
            // WebView2 is a control host and would name every call "Browser".
            (KeyRegex(@"#(msedge|chrome|firefox|brave|vivaldi|opera)\.exe$"), "Browser"),
        };

    /// <summary>
    /// Each pattern is compiled once, when KnownApps is initialised, and then reused on every poll.
    /// </summary>
    static System.Text.RegularExpressions.Regex KeyRegex(string pattern) =>
        new(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                     System.Text.RegularExpressions.RegexOptions.Compiled);

    // ── polling ──────────────────────────────────────────────────────────────────────────────

    void Poll()
    {
        var started = new List<MeetingApp>();
        var ended = new List<MeetingApp>();
        try
        {
            var now = DateTime.Now;
            // The registry is read before the lock is taken, so a slow read never blocks Active.
            var current = AppsUsingMicrophone()
                .Where(a => a.name is not null && !Ignored.Contains(a.name))
                .ToDictionary(a => a.key, a => a.name!);

            using (_gate.EnterScope())
            {
                foreach (var (key, name) in current)
                {
                    // If an app comes back within the grace period, its pending release is
                    // cancelled and it keeps its original Since time.
                    _releasedAt.Remove(key);                    // re-acquired inside the grace
                    if (_active.ContainsKey(key)) continue;
                    var app = new MeetingApp(name, key, now);
                    _active[key] = app;
                    started.Add(app);
                }

                // The missing keys are copied with ToList because the loop removes entries from
                // _active while it runs.
                foreach (var key in _active.Keys.Where(k => !current.ContainsKey(k)).ToList())
                {
                    // TryAdd keeps the first time the key went missing, so the grace is measured
                    // from that first missing read, not the latest. For example, missing at
                    // 10:00:00 with a 15s grace, the meeting ends at the first poll at or after
                    // 10:00:15.
                    _releasedAt.TryAdd(key, now);               // first time missing

                    // One missing read is not a release: the app must stay gone for the whole
                    // grace period before its meeting is called over.
                    if (now - _releasedAt[key] < _endGrace) continue;

                    ended.Add(_active[key]);
                    _active.Remove(key);
                    _releasedAt.Remove(key);
                }
            }
        }
        catch (Exception ex)
        {
            // If the read fails, the whole poll is dropped and the state is left unchanged.
            // Nothing is released because of a failure, and the lists gathered so far are still
            // announced.
            Log.ForContext<MeetingDetector>().Warning(ex, "Meeting detector poll failed");
        }

        // Outside the lock, so a handler that blocks or reads Active cannot deadlock the detector.
        foreach (var a in started)
        {
            Log.ForContext<MeetingDetector>()
                .Information("{App} started using the microphone", a.Name);
            // A handler that throws here will stop the events still to be raised after it, and the
            // exception escapes to the timer thread.
            MeetingStarted?.Invoke(a);
        }
        foreach (var a in ended)
        {
            Log.ForContext<MeetingDetector>()
                .Information("{App} released the microphone", a.Name);
            MeetingEnded?.Invoke(a);
        }
    }

    /// <summary>
    /// The window title to look for when the caller supplies none.
    ///
    /// A NonPackaged <see cref="MeetingApp.RegistryKey"/> ends in the executable's path; its file
    /// name without extension is the process name. An app we cannot find a window for simply has
    /// no suggestion.
    /// </summary>
    public static string? GuessWindowTitle(MeetingApp app)
    {
        // "C:#Program Files#Microsoft#Teams#current#ms-teams.exe" → "ms-teams"
        var exe = app.RegistryKey.Contains('#')
            ? Path.GetFileNameWithoutExtension(app.RegistryKey.Split('#')[^1])
            : (app.Name == "Teams" ? "ms-teams" : app.Name);

        try
        {
            // Only the first matching process with a non-blank title after the noise is stripped
            // is used. A process that exits while its title is being read gives "" and is skipped.
            return System.Diagnostics.Process.GetProcessesByName(exe)
                .Select(p => { try { return p.MainWindowTitle; } catch { return ""; } })
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => TitleNoise().Replace(t, "").Trim())   // "… - Zoom" → "…"
                .FirstOrDefault(t => t.Length > 0);
        }
        catch { return null; }
    }

    [System.Text.RegularExpressions.GeneratedRegex(
        @"\s*[|\-–]\s*(Microsoft Teams|Zoom( Workplace)?|Discord|Slack)\s*$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex TitleNoise();

    /// <summary>
    /// Disposing the timer does not wait for a poll that is already running, so events can still
    /// arrive after Dispose returns.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
