using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Scribe.Core.Audio;

/// <summary>Which side of the conversation a stream carries. The channel is the diariser.</summary>
public enum AudioChannel
{
    /// <summary>The user's microphone.</summary>
    Microphone,

    /// <summary>System loopback, i.e. the remote participants.</summary>
    System,
}

/// <summary>
/// One audio input, captured into 16 kHz mono float samples.
/// </summary>
public sealed class AudioCaptureSource : IDisposable
{
    /// <summary>
    /// Every sample leaving this class is at this rate, and the gap arithmetic in OnDataAvailable
    /// counts in it.
    /// </summary>
    public const int SampleRate = 16_000;

    private readonly IWaveIn _capture;
    private readonly BufferedWaveProvider _buffer;
    private readonly ISampleProvider _pipeline;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Holds one second of output per pipeline read, and is reused for every read.
    /// </summary>
    private readonly float[] _readBuffer = new float[SampleRate];
    private long _samplesEmitted;

    public AudioCaptureSource(AudioChannel channel, MMDevice? device = null)
    {
        Channel = channel;

        using var enumerator = new MMDeviceEnumerator();
        if (channel == AudioChannel.Microphone)
        {
            // The default capture device for the Communications role, which can differ from the
            // Multimedia default.
            device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            // Event-driven capture with a 50 ms device buffer.
            _capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 50);
        }
        else
        {
            device ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Loopback records whatever the render device plays.
            _capture = new WasapiLoopbackCapture(device);
        }

        DeviceName = device.FriendlyName;
        // Overflow drops audio instead of throwing. Because ReadFully is false, Read returns only
        // buffered data, which lets the drain loop in OnDataAvailable end.
        _buffer = new BufferedWaveProvider(_capture.WaveFormat, TimeSpan.FromSeconds(10))
        {
            DiscardOnBufferOverflow = true,
            ReadFully = false,
        };

        // Resample and collapse to mono on the way through, so everything downstream sees one
        // layout regardless of what the device actually delivers.
        ISampleProvider pipeline = _buffer.ToSampleProvider();
        // Downmixing before resampling means the resampler handles a single channel.
        if (pipeline.WaveFormat.Channels > 1)
        {
            pipeline = new DownmixToMono(pipeline);
        }

        if (pipeline.WaveFormat.SampleRate != SampleRate)
        {
            pipeline = new WdlResamplingSampleProvider(pipeline, SampleRate);
        }

        _pipeline = pipeline;
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += (_, e) => Stopped?.Invoke(Channel, e.Exception);
    }

    public AudioChannel Channel { get; }

    public string DeviceName { get; }

    /// <summary>Mono 16 kHz float samples, newly captured. On a capture thread.</summary>
    public event Action<AudioChannel, float[]>? SamplesAvailable;

    /// <summary>Capture stopped, with the exception that stopped it, if any.</summary>
    public event Action<AudioChannel, Exception?>? Stopped;

    /// <summary>Active devices of the given kind, id and friendly name, ordered by name.</summary>
    public static IReadOnlyList<(string Id, string Name)> Devices(AudioChannel channel)
    {
        using var enumerator = new MMDeviceEnumerator();
        var flow = channel == AudioChannel.Microphone ? DataFlow.Capture : DataFlow.Render;
        return enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .Select(d => (d.ID, d.FriendlyName))
            .OrderBy(d => d.FriendlyName)
            .ToList();
    }

    /// <summary>The saved device if it is still active, otherwise null for the system default.</summary>
    public static MMDevice? FindDevice(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(id);
            // A device that exists but is disabled or unplugged also falls back to the default.
            return device.State == DeviceState.Active ? device : null;
        }

        // No device with that id is a lookup miss, not a fault: null means "not there,
        // fall back to the default".
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts capture. Sample timestamps follow capture time rather than delivery time, because
    /// WASAPI loopback stops delivering buffers while nothing is playing: those silences are
    /// padded back in, keeping the two channels aligned for interleaving.
    /// </summary>
    public void Start()
    {
        // The clock and the emitted count are reset together, because the gap check compares the
        // two from the same start.
        _clock.Restart();
        _samplesEmitted = 0;
        _capture.StartRecording();
    }

    public void Stop() => _capture.StopRecording();

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0)
        {
            return;
        }

        _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

        var read = new List<float>(SampleRate / 10);
        int n;
        // This ends when the buffer is empty. Because ReadFully is false, Read then returns 0
        // rather than padding with zeros.
        while ((n = _pipeline.Read(_readBuffer.AsSpan())) > 0)
        {
            read.AddRange(_readBuffer.AsSpan(0, n));
        }

        if (read.Count == 0)
        {
            return;
        }

        // Where the wall clock says this chunk belongs; anything short of that is silence the
        // device never delivered.
        var expectedEnd = (long)(_clock.Elapsed.TotalSeconds * SampleRate);
        // Example: 3.0 s elapsed gives expectedEnd 48,000. A chunk of 800 samples then starts at
        // 47,200. With 40,000 already emitted, the gap is 7,200 samples (450 ms).
        var expectedStart = expectedEnd - read.Count;
        var gap = expectedStart - _samplesEmitted;
        // Fill only real gaps (over 200 ms) so the channels stay aligned.
        if (gap > SampleRate / 5)
        {
            var filled = new float[gap];
            // Counted before raising, so the silence and the chunk that follows it are both
            // accounted for.
            _samplesEmitted += gap;
            SamplesAvailable?.Invoke(Channel, filled);
        }

        _samplesEmitted += read.Count;
        // A new array each time, because _readBuffer is overwritten on the next read.
        SamplesAvailable?.Invoke(Channel, read.ToArray());
    }

    public void Dispose()
    {
        // Unsubscribed first so no callback reaches the pipeline while the capture is being torn
        // down.
        _capture.DataAvailable -= OnDataAvailable;
        _capture.Dispose();
    }

    /// <summary>
    /// Averages interleaved channels down to one.
    /// </summary>
    private sealed class DownmixToMono : ISampleProvider
    {
        private ISampleProvider _source;
        private readonly int _channels;
        private float[] _scratch = [];

        public DownmixToMono(ISampleProvider source)
        {
            _source = source;
            _channels = _source.WaveFormat.Channels;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_source.WaveFormat.SampleRate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer)
        {
            // The source delivers interleaved samples, so one output frame takes _channels input
            // samples.
            var needed = buffer.Length * _channels;
            if (_scratch.Length < needed)
            {
                _scratch = new float[needed];
            }

            // Integer division drops a trailing partial frame.
            var framesRead = _source.Read(_scratch.AsSpan(0, needed)) / _channels;
            for (var f = 0; f < framesRead; f++)
            {
                var sum = 0f;
                for (var c = 0; c < _channels; c++)
                {
                    sum += _scratch[f * _channels + c];
                }

                // Averaging rather than summing keeps the mix inside the input range.
                buffer[f] = sum / _channels;
            }

            return framesRead;
        }
    }
}
