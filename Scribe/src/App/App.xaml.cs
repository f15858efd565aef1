/*
 * Loads settings and configures logging, then uses a named mutex to allow a single running
 * instance before wiring the main window, tray icon and meeting detector together. The window's
 * recording state is mirrored to the tray icon. Detector events are queued onto the UI dispatcher
 * before they act on the window. ExitAsync shuts the window down before disposing the detector and
 * tray and calling Shutdown, and OnExit then flushes the log and releases the mutex.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Scribe.Core;
using Scribe.Core.Meetings;
using Serilog;

namespace Scribe.App;

public partial class App : Application
{
    private Mutex? _single;
    private TrayIcon? _tray;
    private MeetingDetector? _detector;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = ScribeSettings.Load();
        ScribeLog.Configure("Scribe", settings);

        // isFirst is false when another process already holds the named mutex, so this instance
        // shuts down before creating any window, tray or detector.
        _single = new Mutex(true, "TaldeLia.Scribe", out var isFirst);
        if (!isFirst)
        {
            Log.Information("Another Scribe is already running; exiting");
            MessageBox.Show("Scribe is already running (see the tray).", "Scribe");
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Error(ex.Exception, "Unhandled exception on the UI thread");
            MessageBox.Show($"{ex.Exception.Message}{Environment.NewLine}{Environment.NewLine}Details are in the log: {ScribePaths.Logs}",
                "Scribe error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message box.
            ex.Handled = true;
        };

        _window = new MainWindow(settings);
        _tray = new TrayIcon(ShowWindow, () => _ = _window.ToggleRecordingAsync(), () => _ = ExitAsync());
        _window.RecordingChanged += recording => _tray.SetRecording(recording);

        _detector = new MeetingDetector();
        // BeginInvoke queues the handlers on the UI thread, so they never touch the window or tray
        // directly from the detector's calling thread.
        _detector.MeetingStarted += app => Dispatcher.BeginInvoke(() => OnMeetingStarted(app, settings));
        _detector.MeetingEnded += app => Dispatcher.BeginInvoke(() => _ = _window.OnMeetingEndedAsync(app));

        // Normally the window opens; "scribe --tray" starts hidden in
        // the tray instead. Clicking the tray icon brings the window up either way.
        if (!e.Args.Contains("--tray"))
        {
            ShowWindow();
        }
    }

    private void OnMeetingStarted(MeetingApp app, ScribeSettings settings)
    {
        // Ignores the event when detection is off, when there is no window, or when a recording is
        // already running.
        if (!settings.DetectMeetings || _window is null || _window.IsRecording)
        {
            return;
        }
        // With AutoStart, recording starts at once and the notification only opens the window;
        // otherwise recording waits until the notification is clicked.
        if (settings.AutoStart)
        {
            _ = _window.StartFromDetectionAsync(app);
            _tray!.Notify($"{app.Name} meeting detected", "Scribe is transcribing. Click to open.", ShowWindow);
        }
        else
        {
            _tray!.Notify($"{app.Name} is using your microphone", "Click to start taking notes.",
                () => { ShowWindow(); _ = _window.StartFromDetectionAsync(app); });
        }
    }

    private void ShowWindow()
    {
        if (_window is null)
        {
            return;
        }
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        _window.Activate();
    }

    private async Task ExitAsync()
    {
        if (_window is not null)
        {
            // Awaited first so the window finishes shutting down before the detector and tray are
            // disposed.
            await _window.ShutdownAsync();
        }
        _detector?.Dispose();
        _tray?.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Scribe exiting (code {ExitCode})", e.ApplicationExitCode);
        Log.CloseAndFlush();
        _tray?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }
}
