using NAudio.CoreAudioApi;
using NAudio.Wave;
using Scribe.Common.Events;
using Scribe.Common.Services;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Services;

/// <summary>
/// Records the default microphone through WASAPI and publishes it, resampled to 16 kHz mono PCM16,
/// as AudioCaptureEvent buffers of the session. Muted or paused audio is dropped, not buffered.
/// </summary>
public class WindowsAudioCaptureService : IAudioCaptureService, IDisposable
{
    private readonly object syncObject = new();
    private IWaveIn? capture;
    private AudioResampler? resampler;
    private Guid sessionID;

    public bool IsCapturing { get; private set; }

    public bool IsMuted { get; private set; }

    public bool IsPaused { get; private set; }

    public void Dispose() => Stop();

    public void Mute() => SetMuted(true);

    public void Pause() => IsPaused = true;

    public void Resume() => IsPaused = false;

    public void Start(Guid sessionID)
    {
        lock (syncObject)
        {
            Stop();
            IWaveIn? device = null;

            try
            {
                device = new WasapiCapture();
                Start(sessionID, device);
                device.StartRecording();
                LoggingService.Instance.Information($"Microphone capture started ({device.WaveFormat}).");
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Warning("Could not start microphone capture.", exception);
                if (ReferenceEquals(capture, device))
                {
                    Stop();
                }
                else
                {
                    device?.Dispose();
                }
            }
        }
    }

    public void Stop()
    {
        lock (syncObject)
        {
            var device = capture;
            capture = null;
            IsCapturing = false;
            IsPaused = false;

            if (device == null)
            {
                return;
            }

            device.DataAvailable -= OnDataAvailable;
            device.RecordingStopped -= OnRecordingStopped;

            try
            {
                device.StopRecording();
            }
            catch (Exception exception)
            {
                LoggingService.Instance.Warning("Could not stop microphone capture.", exception);
            }

            device.Dispose();
            resampler?.Dispose();
            resampler = null;
        }
    }

    public void Unmute() => SetMuted(false);

    /// <summary>
    /// Follows a capture device: its buffers are resampled and published for the session.
    /// </summary>
    internal void Start(Guid sessionID, IWaveIn device)
    {
        this.sessionID = sessionID;
        resampler = new AudioResampler(device.WaveFormat);
        capture = device;
        device.DataAvailable += OnDataAvailable;
        device.RecordingStopped += OnRecordingStopped;
        IsPaused = false;
        IsCapturing = true;
    }

    internal void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (IsMuted || IsPaused || resampler is not { } current || e.BytesRecorded == 0)
        {
            return;
        }

        var (buffer, length) = current.ResampleData(e.Buffer, e.BytesRecorded);

        if (length > 0)
        {
            EventAggregator.Instance.Publish(new AudioCaptureEvent(sessionID, buffer[..length]));
        }
    }

    /// <summary>
    /// A device that stops by itself, such as a microphone unplugged, ends the capture.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (ReferenceEquals(sender, capture))
        {
            LoggingService.Instance.Warning("Microphone capture stopped by the device.", e.Exception);
            Stop();
        }
    }

    private void SetMuted(bool isMuted)
    {
        if (IsMuted == isMuted)
        {
            return;
        }

        IsMuted = isMuted;
        EventAggregator.Instance.Publish(new AudioMutedChangedEvent(isMuted));
    }
}
