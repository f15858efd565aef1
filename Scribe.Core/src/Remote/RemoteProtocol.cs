using Scribe.Core.Transcription;

namespace Scribe.Core.Remote;

/// <summary>
/// The wire protocol of the Scribe transcription server. Deliberately small and one-directional:
/// the client ships a finalised PCM chunk, the server returns the transcript with its word
/// timings. Audio is raw little-endian 16-bit PCM at 16 kHz mono, so neither end needs an
/// audio codec or a streaming library.
///
///   POST /v1/transcribe   body: PCM16 16 kHz mono
///                           -> { "text", "words": [{text,start,end}], "audioSeconds",
///                                "processingSeconds" }
///   GET  /health          -> { "engine", "ready", "ollama" }
///
/// Every request carries X-Scribe-Key.
/// </summary>
public static class RemoteProtocol
{
    public const string KeyHeader = "X-Scribe-Key";
    public const int Version = 1;

    /// <summary>float samples [-1, 1] -> PCM16 LE bytes (what the server transcribes).</summary>
    public static byte[] ToPcm16(ReadOnlySpan<float> samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Clamp rather than wrap: a rare over-range sample must clip, not click.
            var v = (short)Math.Clamp(samples[i] * 32_767f, short.MinValue, short.MaxValue);
            // Low byte first, then high byte: little-endian as the protocol requires.
            bytes[2 * i] = (byte)v;
            bytes[2 * i + 1] = (byte)(v >> 8);
        }
        return bytes;
    }

    public static float[] FromPcm16(ReadOnlySpan<byte> bytes)
    {
        // An odd trailing byte is dropped by the integer division.
        var samples = new float[bytes.Length / 2];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8) / 32_768f;
        return samples;
    }
}

/// <summary>
/// One transcript the way the wire carries it. This is the HTTP body the server returns and the
/// one the client parses, so it lives in shared code: the two can never drift apart, and the
/// round-trip is testable without a network.
/// </summary>
public sealed record RemoteTranscription(
    string Text,
    IReadOnlyList<TranscribedWord> Words,
    double AudioSeconds,
    double ProcessingSeconds);
