using System.Diagnostics;
using Scribe.Core.Audio;

namespace Scribe.Core.Transcription;

/// <summary>Timed VAD segments for one file, plus how fast the engine worked on them.</summary>
public sealed record FileTranscriptionResult(
    IReadOnlyList<TranscriptSegment> Segments,
    double AudioSeconds,
    double ProcessingSeconds)
{
    /// <summary>Audio seconds decoded per wall-clock second (1.0 = realtime).</summary>
    public double RealtimeFactor => ProcessingSeconds > 0 ? AudioSeconds / ProcessingSeconds : 0;
    public string Text => string.Join(' ', Segments.Select(s => s.Text));
}

/// <summary>
/// Offline file transcription with the VAD segmentation of <see cref="SpeechSegmenter"/>
/// (12s cap / 0.5s pad). Segment timestamps are real stream times, so the output is
/// directly a time-based transcript.
/// </summary>
public static class FileTranscription
{
    public static async Task<FileTranscriptionResult> TranscribeAsync(
        ITranscriber transcriber, float[] samples, AudioChannel channel = AudioChannel.System,
        CancellationToken ct = default)
    {
        using var segmenter = new SpeechSegmenter(ScribePaths.SileroVad, 12f, 0.5f);
        var chunks = new List<SpeechChunk>();
        // Short blocks, as the live capture delivers: the VAD dates a segment's start from the end
        // of the block it was fed, so a long block would push the start past the pre-roll and clip
        // the first word. Samples are 16 kHz mono, matching the divisor used for AudioSeconds.
        const int block = 1600;   // 100 ms of 16 kHz per VAD accept
        for (var i = 0; i < samples.Length; i += block)
            chunks.AddRange(segmenter.Accept(samples[i..Math.Min(samples.Length, i + block)]));
        // Flush emits speech still buffered at the end of the stream.
        chunks.AddRange(segmenter.Flush());

        // Timing starts after segmentation, so ProcessingSeconds covers transcription only.
        var sw = Stopwatch.StartNew();
        var segments = new List<TranscriptSegment>();
        var id = 0;
        foreach (var chunk in chunks)
        {
            var result = await transcriber.TranscribeAsync(chunk.Samples, ct);
            // Empty results are skipped without consuming an id, so ids stay consecutive.
            if (string.IsNullOrWhiteSpace(result.Text)) continue;
            segments.Add(TranscriptSegment.From(
                ++id, channel, chunk.StartSeconds, chunk.EndSeconds, result));
        }
        return new FileTranscriptionResult(segments, samples.Length / 16000d, sw.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// The whole two-channel meeting pipeline, offline, from the saved wavs: decode each
    /// stream, VAD → transcribe → echo-filter the mic against the system stream, interleave
    /// by time.
    /// </summary>
    public static async Task<IReadOnlyList<TranscriptSegment>> TranscribeMeetingAsync(
        ITranscriber transcriber, string meWav, string themWav, CancellationToken ct = default)
    {
        // A missing wav yields no segments for that side rather than an error; the system side is
        // transcribed first because the mic is cleaned against it.
        var them = File.Exists(themWav) ? (await TranscribeAsync(transcriber, AudioFile.Read16kMono(themWav), AudioChannel.System, ct)).Segments : [];
        var mic = File.Exists(meWav) ? (await TranscribeAsync(transcriber, AudioFile.Read16kMono(meWav), AudioChannel.Microphone, ct)).Segments : [];
        var id = 0L;
        // Ids are reassigned after sorting by start, so they follow time order across both
        // channels.
        return them
            .Concat(mic.Select(m => EchoFilter.Clean(m, them)).OfType<TranscriptSegment>())
            .OrderBy(s => s.Start)
            .Select(s => s with { Id = ++id })
            .ToList();
    }
}
