using NAudio.Wave;

namespace Scribe.Common.Windows.Utilities;

/// <summary>
/// Down-mixes interleaved audio of any channel count to mono by averaging each frame's channels.
/// </summary>
internal class MultiChannelToMonoSampleProvider : ISampleProvider
{
    private readonly int channels;
    private readonly ISampleProvider source;
    private float[] sourceBuffer = [];

    public MultiChannelToMonoSampleProvider(ISampleProvider source)
    {
        this.source = source;
        this.channels = source.WaveFormat.Channels;
        this.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        int sourceCount = count * this.channels;
        if (this.sourceBuffer.Length < sourceCount)
        {
            this.sourceBuffer = new float[sourceCount];
        }

        // A partial frame at the end of the source is dropped.
        int frames = this.source.Read(this.sourceBuffer, 0, sourceCount) / this.channels;

        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (int channel = 0; channel < this.channels; channel++)
            {
                sum += this.sourceBuffer[(frame * this.channels) + channel];
            }

            buffer[offset + frame] = sum / this.channels;
        }

        return frames;
    }
}
