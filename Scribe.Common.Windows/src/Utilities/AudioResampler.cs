using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// Turns captured audio chunks of one fixed input format into 16 kHz mono 16-bit little-endian PCM
/// bytes.
/// </summary>
public class AudioResampler : IDisposable
{
    private const int outputSampleRate = 16000;
    private BufferedWaveProvider? waveProvider;
    private ISampleProvider? resampler;
    private int bytesPerSampleInput;
    private int channelsInput;
    private int inputSampleRate;

    public AudioResampler(WaveFormat inputFormat)
    {
        // Overflowing input is dropped rather than throwing, so a slow reader loses audio instead
        // of failing capture.
        this.waveProvider = new BufferedWaveProvider(inputFormat)
        {
            DiscardOnBufferOverflow = true,
        };

        ISampleProvider sampleProvider = this.waveProvider.ToSampleProvider();

        if (sampleProvider.WaveFormat.Channels == 2)
        {
            sampleProvider = new StereoToMonoSampleProvider(sampleProvider);
        }

        // Stereo is handled above; this covers three or more channels, so the resampler always
        // sees mono.
        if (sampleProvider.WaveFormat.Channels > 2)
        {
            sampleProvider = new MultiChannelToMonoSampleProvider(sampleProvider);
        }

        this.resampler = new WdlResamplingSampleProvider(sampleProvider, AudioResampler.outputSampleRate);

        this.bytesPerSampleInput = this.waveProvider.WaveFormat.BitsPerSample / 8;
        this.channelsInput = this.waveProvider.WaveFormat.Channels;
        this.inputSampleRate = this.waveProvider.WaveFormat.SampleRate;
    }

    public void Dispose()
    {
        this.waveProvider = null;
        this.resampler = null;
    }

    public (byte[], int) ResampleData(byte[] bufferData, int count)
    {
        try
        {
            this.waveProvider!.AddSamples(bufferData, 0, count);

            // Output size scales by frame count, e.g. 1920 bytes of 48 kHz 16-bit stereo is 480
            // frames, giving 160 samples.
            int expectedOutputSampleCount = this.GetExpectedOutputSamples(count);
            float[] floatBuffer = new float[expectedOutputSampleCount];
            int samplesRead = this.resampler!.Read(floatBuffer, 0, floatBuffer.Length);

            // Any failure yields an empty result with length zero, the same as having nothing to
            // read.
            if (samplesRead == 0)
            {
                return ([], 0);
            }

            byte[] byteBuffer = new byte[samplesRead * 2];

            for (int i = 0; i < samplesRead; i++)
            {
                // Samples are clamped to [-1, 1] first so the cast to short cannot wrap on loud
                // input.
                short value = (short)(Math.Max(-1f, Math.Min(1f, floatBuffer[i])) * 32767f);
                byteBuffer[i * 2] = (byte)(value & 0xFF);
                byteBuffer[(i * 2) + 1] = (byte)((value >> 8) & 0xFF);
            }

            return (byteBuffer, byteBuffer.Length);
        }
        catch (Exception)
        {
            return ([], 0);
        }
    }

    private int GetExpectedOutputSamples(int count)
    {
        // Integer division truncates, so very small chunks can ask for zero samples.
        return (count / (this.bytesPerSampleInput * this.channelsInput)) * AudioResampler.outputSampleRate / this.inputSampleRate;
    }
}
