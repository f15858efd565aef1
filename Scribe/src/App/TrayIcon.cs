using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Scribe.App;

/// <summary>
/// The notification-area icon: click to open the window; a menu to open, start or stop recording,
/// and exit; a red dot while recording; and balloons whose click runs an action.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    static readonly Uri IdleUri = new("pack://application:,,,/Scribe.ico");
    static readonly Uri RecordingUri = new("pack://application:,,,/Scribe-recording.ico");

    /// <summary>The icon the window shows in its title bar and the taskbar.</summary>
    public static ImageSource WindowIcon { get; } = BitmapFrame.Create(IdleUri);

    readonly Forms.NotifyIcon _icon;
    readonly Forms.ToolStripMenuItem _record;
    readonly System.Drawing.Icon _idle = LoadIcon(IdleUri), _recording = LoadIcon(RecordingUri);
    Action? _balloonClick;
    bool _disposed;

    public TrayIcon(Action show, Action toggleRecording, Action exit)
    {
        _record = new Forms.ToolStripMenuItem("Start recording", null, (_, _) => toggleRecording());
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Scribe", null, (_, _) => show());
        menu.Items.Add(_record);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());

        _icon = new Forms.NotifyIcon { Icon = _idle, Text = "Scribe", ContextMenuStrip = menu, Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) show();
        };
        // A balloon's action runs once, on its own click; a later balloon brings its own.
        _icon.BalloonTipClicked += (_, _) => { _balloonClick?.Invoke(); _balloonClick = null; };
        _icon.BalloonTipClosed += (_, _) => _balloonClick = null;
    }

    public void SetRecording(bool recording)
    {
        if (_disposed) return;
        _icon.Icon = recording ? _recording : _idle;
        _icon.Text = recording ? "Scribe: recording" : "Scribe";
        _record.Text = recording ? "Stop recording" : "Start recording";
    }

    public void Notify(string title, string text, Action onClick)
    {
        if (_disposed) return;
        _balloonClick = onClick;
        _icon.ShowBalloonTip(10_000, title, text, Forms.ToolTipIcon.Info);
    }

    static System.Drawing.Icon LoadIcon(Uri uri)
    {
        using var stream = Application.GetResourceStream(uri).Stream;
        return new System.Drawing.Icon(stream);
    }

    /// <summary>Removes the icon from the notification area; safe to call twice (exit, then OnExit).</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
        _idle.Dispose();
        _recording.Dispose();
    }
}
