using NAudio.Wave;
using Scribe.Common.Events;
using Scribe.Common.Services;
using Scribe.Common.Windows.Services;
using Scribe.Common.Windows.Utilities;

namespace Scribe.Common.Windows.Tests;

public class AudioTests : TestBase
{
    [Fact]
    public void MicrophoneBuffersArePublishedAs16KilohertzMonoForTheSession()
    {
        var session = Guid.NewGuid();
        var published = new List<AudioCaptureEvent>();
        EventAggregator.Instance.Subscribe<AudioCaptureEvent>(published.Add);
        // 48 kHz stereo float input forces the service to both resample and downmix.
        var device = new Microphone(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        var service = new WindowsAudioCaptureService();
        service.Start(session, device);

        // 100 ms of 48 kHz stereo is 1,600 samples at 16 kHz, 3,200 bytes.
        device.Record(Tone(48000, 2, 4800));

        // One input buffer must give exactly one event.
        var audio = Assert.Single(published);
        Assert.Equal(session, audio.SessionID);
        Assert.Equal(3200, audio.Buffer.Length);
        Assert.True(service.IsCapturing);

        // An unplugged microphone ends the capture.
        device.StopRecording();
        // Input after the device stops must not be published; the Single below checks that.
        device.Record(Tone(48000, 2, 4800));
        Assert.False(service.IsCapturing);
        Assert.Single(published);
    }

    [Fact]
    public void MutedOrPausedAudioIsDroppedAndMuteIsAnnounced()
    {
        var published = new List<AudioCaptureEvent>();
        var muted = new List<bool>();
        EventAggregator.Instance.Subscribe<AudioCaptureEvent>(published.Add);
        EventAggregator.Instance.Subscribe<AudioMutedChangedEvent>(e => muted.Add(e.IsMuted));
        var device = new Microphone(WaveFormat.CreateIeeeFloatWaveFormat(16000, 1));
        var service = new WindowsAudioCaptureService();
        service.Start(Guid.NewGuid(), device);

        // The second Mute must not announce again, so the list ends as [true, false].
        service.Mute();
        service.Mute();
        device.Record(Tone(16000, 1, 1600));
        service.Unmute();
        // Pausing drops audio without announcing a mute change.
        service.Pause();
        device.Record(Tone(16000, 1, 1600));
        service.Resume();
        // Only this buffer is published.
        device.Record(Tone(16000, 1, 1600));

        Assert.Single(published);
        Assert.Equal([true, false], muted);
    }

    [Fact]
    public void MoreThanTwoChannelsAreAveragedToMono()
    {
        var resampler = new AudioResampler(WaveFormat.CreateIeeeFloatWaveFormat(16000, 4));
        // Input and output are both 16 kHz, so the frame count holds: 3,200 frames become 6,400
        // bytes of 16-bit mono.
        var frames = 3200;
        var samples = new float[frames * 4];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = (i % 4) * 0.2f;
        }

        // The length is in bytes, 4 per float sample.
        var (bytes, length) = resampler.ResampleData(ToBytes(samples), samples.Length * 4);

        // (0 + 0.2 + 0.4 + 0.6) / 4 = 0.3 once the resampler has settled.
        Assert.Equal(frames * 2, length);
        // The last sample is read because the start may not have settled. Dividing by 32767 gives
        // back the level to 2 decimal places.
        Assert.Equal(0.3, BitConverter.ToInt16(bytes, length - 2) / 32767.0, 2);
    }

    private static byte[] Tone(int sampleRate, int channels, int frames)
    {
        var samples = new float[frames * channels];
        for (var i = 0; i < samples.Length; i++)
        {
            // i / channels is the frame index, so every channel of a frame carries the same value.
            samples[i] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * (i / channels) / sampleRate);
        }

        return ToBytes(samples);
    }

    private static byte[] ToBytes(float[] samples)
    {
        var bytes = new byte[samples.Length * 4];
        // Copies the floats' raw bytes, the layout an IEEE float wave format is read in.
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);

        return bytes;
    }

    /// <summary>
    /// A capture device that delivers the buffers a test hands it.
    /// </summary>
    private sealed class Microphone(WaveFormat format) : IWaveIn
    {
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public WaveFormat WaveFormat { get; set; } = format;

        public void Dispose()
        {
        }

        /// <summary>
        /// Raises DataAvailable on the calling thread, and the tests assert right after Record
        /// returns.
        /// </summary>
        public void Record(byte[] buffer) => DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));

        public void StartRecording()
        {
        }

        /// <summary>
        /// Raising RecordingStopped stands for an unplugged device.
        /// </summary>
        public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }
}
