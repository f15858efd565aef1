using SherpaOnnx;

namespace Scribe.Core.Transcription;

/// <summary>
/// A speech chunk carrying up to 500 ms of audio from before the VAD's own start offset,
/// so the onset of the first word is not clipped.
/// </summary>
public sealed record SpeechChunk(long StartSample, float[] Samples)
{
    public double StartSeconds => StartSample / 16000.0;
    public double EndSeconds => (StartSample + Samples.Length) / 16000.0;
}

/// <summary>
/// Wraps the Silero VAD model for streaming use.
/// </summary>
public sealed class SpeechSegmenter : IDisposable
{
    private readonly VoiceActivityDetector _vad;
    private int _lookBackFill;
    private bool _inSpeech;
    private const int PreRollSamples = 8_000;   // 500 ms.
    /// <summary>
    /// 30 s at 16 kHz, which is 480,000 samples.
    /// </summary>
    private const int HistorySamples = 30 * 16_000;

    public SpeechSegmenter(string sileroModel, float maxSpeechSeconds = 12f, float minSilenceSeconds = 0.5f)
    {
        if (!File.Exists(sileroModel))
            throw new FileNotFoundException("Silero VAD model missing; run tools\\Get-Models.ps1", sileroModel);

        var config = new VadModelConfig
        {
            SampleRate = 16000,
            NumThreads = 1,
            Provider = "cpu",
        };
        config.SileroVad.Model = sileroModel;
        config.SileroVad.Threshold = 0.5f;
        config.SileroVad.MinSilenceDuration = minSilenceSeconds;
        config.SileroVad.MinSpeechDuration = 0.25f;
        config.SileroVad.MaxSpeechDuration = maxSpeechSeconds;
        config.SileroVad.WindowSize = 512;

        _vad = new VoiceActivityDetector(config, bufferSizeInSeconds: 60);
    }

    private readonly List<float> _inProgress = new(16000 * 15);
    /// <summary>
    /// This is the same length as PreRollSamples, so interim output gets the same 500 ms lead-in as
    /// finished chunks.
    /// </summary>
    private readonly float[] _lookBack = new float[8_000];

    /// <summary>
    /// Audio retained for pre-roll. Bounded so the history reliably covers anything the VAD is
    /// still holding behind <c>minSilenceDuration</c>; must stay comfortably above it plus
    /// <see cref="PreRollSamples"/>, and the Silero VAD's <c>max_speech_duration</c> keeps any
    /// segment far shorter than that.
    /// </summary>
    private readonly List<float> _history = new(HistorySamples + 16_000);
    private long _historyStart;

    /// <summary>Absolute sample position at which the current (unfinished) utterance began.</summary>
    public long? InProgressStart { get; private set; }

    /// <summary>
    /// The speech of the utterance still in progress, read WITHOUT resetting the VAD, so a
    /// caller can produce interim output while recording continues. Empty once the
    /// utterance ends -- the finished result arrives through <see cref="Accept"/> instead.
    /// </summary>
    public float[] InProgress => _inSpeech ? _inProgress.ToArray() : [];

    public long Position { get; private set; }

    /// <summary>
    /// Feeds 16 kHz mono float samples; returns any chunks that finished on this call.
    /// </summary>
    public IReadOnlyList<SpeechChunk> Accept(float[] samples)
    {
        // History is extended before draining, so pre-roll for a segment found on this call can
        // reach this call's own samples.
        AddHistory(samples);
        _vad.AcceptWaveform(samples);
        Position += samples.Length;

        var completed = Drain();
        var detected = _vad.IsSpeechDetected();

        if (detected && !_inSpeech)
        {
            _inProgress.Clear();
            _inProgress.AddRange(_lookBack.AsSpan(0, _lookBackFill));
            // Interim output starts where the look-back starts. For example, after a 1,600-sample
            // call at Position 48,000 with a full 8,000-sample look-back, it starts at 38,400.
            InProgressStart = Position - samples.Length - _lookBackFill;
        }
        // Silero needs ~250 ms to confirm speech, so without _lookBack a word's first ~250 ms
        // never reaches the interim output.
        if (!detected) InProgressStart = null;
        _inSpeech = detected;
        if (_inSpeech) _inProgress.AddRange(samples);
        // A segment finished on this call while speech continues: the in-progress
        // utterance restarts with this call's samples.
        if (completed.Count > 0 && _inSpeech)
        {
            _inProgress.Clear();
            _inProgress.AddRange(samples);
            InProgressStart = Position - samples.Length;
        }

        // This must run last. The look-back then holds only audio from before the next call, and
        // this call's samples are not added twice above.
        Remember(samples);
        return completed;
    }

    /// <summary>Force out any buffered speech at end of recording; nothing is dropped.</summary>
    public IReadOnlyList<SpeechChunk> Flush()
    {
        // This pushes any speech still held behind the silence timeout into the queue, so Drain
        // returns it.
        _vad.Flush();
        _inSpeech = false;
        InProgressStart = null;
        return Drain();
    }

    private List<SpeechChunk> Drain()
    {
        var chunks = new List<SpeechChunk>();
        while (!_vad.IsEmpty())
        {
            var segment = _vad.Front();
            chunks.Add(WithPreRoll(segment.Start, segment.Samples));
            // The segment is copied into a chunk before Pop removes it from the queue.
            _vad.Pop();
        }
        return chunks;
    }

    private SpeechChunk WithPreRoll(long start, float[] samples)
    {
        // Pre-roll never starts before sample 0 or before the oldest retained sample. A start of
        // 5,000 gives begin 0 and 5,000 padded samples. A start of 100,000 gives begin 92,000.
        var begin = Math.Max(Math.Max(0, start - PreRollSamples), _historyStart);
        var padded = (int)(start - begin);
        // There is nothing to prepend when the segment already starts at the edge of the retained
        // history.
        if (padded <= 0) return new SpeechChunk(start, samples);

        var extended = new float[padded + samples.Length];
        // History indices are relative to _historyStart, not to absolute positions.
        _history.CopyTo((int)(begin - _historyStart), extended, 0, padded);
        samples.CopyTo(extended, padded);
        return new SpeechChunk(begin, extended);
    }

    private void AddHistory(float[] samples)
    {
        _history.AddRange(samples);
        var surplus = _history.Count - HistorySamples;
        // Discard in a batch so the list is not shifted on every call.
        if (surplus > 16000)
        {
            _history.RemoveRange(0, surplus);
            _historyStart += surplus;
        }
    }

    private void Remember(float[] samples)
    {
        // Shift the window left, then append: keeps the most recent 8,000 samples in order.
        var take = Math.Min(samples.Length, _lookBack.Length);
        // For example, with a full window of 8,000 and 1,600 new samples, 6,400 are kept, copied
        // from index 1,600.
        var keep = Math.Min(_lookBackFill, _lookBack.Length - take);
        Array.Copy(_lookBack, _lookBackFill - keep, _lookBack, 0, keep);
        // A call longer than the window leaves only its last 8,000 samples.
        Array.Copy(samples, samples.Length - take, _lookBack, keep, take);
        _lookBackFill = keep + take;
    }

    public void Dispose() => _vad.Dispose();
}
