using System.Text;
using SherpaOnnx;

namespace Scribe.Core.Transcription;

/// <summary>
/// Parakeet TDT 0.6B v3, int8, via sherpa-onnx, decoded with <c>greedy_search</c>.
/// </summary>
public sealed class ParakeetTranscriber(string modelDir, int threads = 8) : ITranscriber
{
    public string Name => "Parakeet TDT 0.6B v3 (int8, sherpa-onnx)";

    private OfflineRecognizer? _recognizer;

    /// <summary>
    /// sherpa-onnx's native recognizer is not documented as thread-safe. Chunks are multi-second
    /// and slower than real time, so serialising them is a backlog bound rather than a throughput
    /// loss; without it, the next chunk goes in before <see cref="OfflineStream.Result"/> is read.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task InitialiseAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Once loaded, this returns at once, so the call at the top of every TranscribeAsync costs
        // nothing after the first.
        if (_recognizer is not null) return Task.CompletedTask;
        progress?.Report("Loading Parakeet...");

        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = 16000;
        config.FeatConfig.FeatureDim = 128;         // Parakeet's mel width, not the 80 the API defaults to.
        config.ModelConfig.Transducer.Encoder = Path("encoder.int8.onnx");
        config.ModelConfig.Transducer.Decoder = Path("decoder.int8.onnx");
        config.ModelConfig.Transducer.Joiner = Path("joiner.int8.onnx");
        config.ModelConfig.Tokens = Path("tokens.txt");
        // NeMo transducer export.
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.NumThreads = threads;
        config.ModelConfig.Provider = "cpu";
        config.DecodingMethod = "greedy_search";

        // The field is set only when construction finishes, so a load that fails or is cancelled
        // before it starts leaves it null and the next call tries again.
        return Task.Run(() => _recognizer = new OfflineRecognizer(config), ct);

        string Path(string name)
        {
            var path = System.IO.Path.Combine(modelDir, name);
            // Each file is checked here so a missing one fails with its own path before the native
            // loader sees it.
            if (!System.IO.File.Exists(path))
                throw new System.IO.FileNotFoundException("Parakeet model file missing; run tools\\Get-Models.ps1", path);
            return path;
        }
    }

    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, CancellationToken ct = default)
    {
        await InitialiseAsync(ct: ct);
        await _gate.WaitAsync(ct);
        try
        {
            return await Task.Run(() =>
            {
                using var stream = _recognizer!.CreateStream();
                // This rate must match FeatConfig.SampleRate; samples are taken as 16 kHz mono.
                stream.AcceptWaveform(16000, samples);
                _recognizer.Decode(stream);

                var result = stream.Result;
                // The chunk length in seconds, e.g. 48,000 samples gives 3.0 s. It ends the last
                // word and stands in for tokens that have no timestamp.
                return new TranscriptionResult(result.Text.Trim(), ToWords(result.Tokens, result.Timestamps, samples.Length / 16000.0));
            }, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Assemble word-level timings from SentencePiece tokens: a token beginning with
    /// U+2581 ("▁", printed as a space prefix) opens a new word. Internal so it can be
    /// unit-tested without the native engine.
    /// </summary>
    internal static List<TranscribedWord> ToWords(string[] tokens, float[] times, double duration)
    {
        var words = new List<TranscribedWord>();
        var word = new StringBuilder();
        double start = 0;

        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            // Tokens beyond the end of the timestamp array are stamped at the chunk's end.
            var time = i < times.Length ? times[i] : duration;

            if (token.StartsWith('▁') || token.StartsWith(' '))
            {
                // A word ends where the next word's first token starts. For example, "▁hel" at
                // 0.40, "lo" at 0.56 and "▁world" at 0.80 give "hel"+"lo" as one word from 0.40 to
                // 0.80.
                if (word.Length > 0) { words.Add(new TranscribedWord(word.ToString(), start, time)); word.Clear(); }
            }
            // A first token without the marker still opens a word at its own time.
            if (word.Length == 0) start = time;
            word.Append(token.TrimStart('▁', ' '));
        }
        // The last word has no following token, so it runs to the end of the chunk.
        if (word.Length > 0) words.Add(new TranscribedWord(word.ToString(), start, duration));
        return words;
    }

    public ValueTask DisposeAsync()
    {
        // After this, the next TranscribeAsync loads the model again through InitialiseAsync.
        _recognizer?.Dispose();
        _recognizer = null;
        return ValueTask.CompletedTask;
    }
}
