/*
 * Transcribes 16-bit-free float audio with whisper.cpp through Whisper.net, loading the model
 * lazily on the first transcription. A semaphore serialises use of the single shared processor.
 * Each segment is trimmed and filtered by IsHallucination, then split into words whose timings are
 * spread evenly across the segment. DisposeAsync releases the processor, then the factory it came
 * from.
 */
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Scribe.Core.Transcription;

/// <summary>whisper.cpp backend via Whisper.net. Model file comes from tools/Get-Models.ps1.</summary>
public sealed class WhisperTranscriber(string modelPath, string language = "en") : ITranscriber
{
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A model file named "ggml-base.en.bin" gives "Whisper base.en", followed by the loaded
    /// runtime library or "not loaded".
    /// </summary>
    public string Name => $"Whisper {Path.GetFileNameWithoutExtension(modelPath).Replace("ggml-", "")} ({RuntimeOptions.LoadedLibrary?.ToString() ?? "not loaded"})";

    public Task InitialiseAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Once a processor exists, the method returns immediately.
        if (_processor is not null) return Task.CompletedTask;
        if (!File.Exists(modelPath)) throw new FileNotFoundException("Whisper model missing; run tools\\Get-Models.ps1", modelPath);
        progress?.Report("Loading Whisper...");
        // Loading runs on the thread pool. ct only stops the task if it has not started yet.
        return Task.Run(() =>
        {
            // Prefer the Vulkan build, then CUDA, then the CPU build.
            RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Vulkan, RuntimeLibrary.Cuda, RuntimeLibrary.Cpu];
            _factory = WhisperFactory.FromPath(modelPath);
            _processor = _factory.CreateBuilder()
                .WithLanguage(language)
                .WithNoContext()    // no decoder carry-over between segments
                .Build();
        }, ct);
    }

    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, CancellationToken ct = default)
    {
        await InitialiseAsync(ct: ct);
        await _gate.WaitAsync(ct);
        try
        {
            var parts = new List<string>();
            var words = new List<TranscribedWord>();
            await foreach (var segment in _processor!.ProcessAsync(samples, ct))
            {
                var text = segment.Text.Trim();
                if (text.Length == 0 || IsHallucination(text)) continue;
                parts.Add(text);
                // Whisper gives segment-level timing only; spread words evenly across it.
                var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Example: a 2.0–3.5 s segment with three tokens gives a span of 0.5 s. The words
                // then land at 2.0–2.5, 2.5–3.0 and 3.0–3.5.
                double span = (segment.End - segment.Start).TotalSeconds / Math.Max(1, tokens.Length);
                for (int i = 0; i < tokens.Length; i++)
                    words.Add(new TranscribedWord(tokens[i],
                        segment.Start.TotalSeconds + i * span,
                        segment.Start.TotalSeconds + (i + 1) * span));
            }
            // Kept segments are joined with single spaces.
            return new TranscriptionResult(string.Join(' ', parts), words);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Drops exact silence and music markers, "thank(s) for watching" openings in any case, and any
    /// text wholly wrapped in brackets or parentheses, such as "[laughs]".
    /// </summary>
    internal static bool IsHallucination(string text) =>
        text is "[BLANK_AUDIO]" or "(silence)" or "[ Silence ]" or "[Music]" or "(music)" ||
        text.StartsWith("Thank you for watching", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("Thanks for watching", StringComparison.OrdinalIgnoreCase) ||
        (text.StartsWith('[') && text.EndsWith(']')) || (text.StartsWith('(') && text.EndsWith(')'));

    public async ValueTask DisposeAsync()
    {
        // The processor is disposed before the factory that built it.
        if (_processor is not null) await _processor.DisposeAsync();
        _factory?.Dispose();
        _processor = null;
        _factory = null;
    }
}
