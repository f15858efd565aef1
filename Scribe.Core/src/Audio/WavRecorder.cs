using System.IO;
using NAudio.Wave;

namespace Scribe.Core.Audio;

/// <summary>
/// A 16 kHz mono 16-bit PCM copy of the recording, written live as samples arrive.
/// Dispose finalises the file, writing the WAV header's lengths.
/// </summary>
public sealed class WavRecorder : IDisposable
{
    private readonly WaveFileWriter _writer;
    private readonly Lock _gate = new();

    /// <param name="path">The .wav to write.</param>
    public WavRecorder(string path)
    {
        // The format must match WriteSamples, which writes 2 bytes per sample.
        _writer = new WaveFileWriter(path, new WaveFormat(16_000, bits: 16, channels: 1));
        Path = path;
    }

    public string Path { get; }

    /// <summary>Appends 16 kHz mono float samples as 16-bit PCM.</summary>
    public void Append(ReadOnlySpan<float> samples)
    {
        // Appends and Dispose may come from different threads; the writer is shared.
        using (_gate.EnterScope())
        {
            AudioFile.WriteSamples(_writer, samples);
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // Taken under the lock so the header is never finalised in the middle of an Append.
            _writer.Dispose();
        }
    }

}
