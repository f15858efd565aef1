using System.Diagnostics;
using Scribe.Core.Audio;
using Serilog;
using System.Threading.Channels;

namespace Scribe.Core.Transcription;

/// <summary>Both channels feeding one transcriber through one queue, so only a single transcription runs at a time.</summary>
public sealed class LiveTranscriptionSession : IAsyncDisposable
{
    /// <summary>
    /// Shared by both channels; the single transcribe loop is its only caller, so decodes never
    /// overlap.
    /// </summary>
    private readonly ITranscriber _transcriber;
    private readonly string? _audioDir;
    private readonly CancellationTokenSource _cts = new();
    private readonly Channel<(AudioChannel Channel, SpeechChunk Chunk)> _finals
        = Channel.CreateUnbounded<(AudioChannel, SpeechChunk)>();
    private Task? _transcribeLoop;
    /// <summary>
    /// Segment ids, incremented only for committed finals; also rotates which channel's preview
    /// goes first.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// System chunks written to the queue but not yet taken; held microphone finals wait until this
    /// is zero.
    /// </summary>
    private int _systemQueued;

    /// <summary>Skip live previews while recording — only the finished transcript matters. On CPU
    /// engines the preview decodes compete with the final decodes for the same cores.</summary>
    public bool EmitPartials { get; init; } = true;

    /// <summary>Latest utterance still being spoken per channel; the transcribe loop fills these in
    /// whenever the queue runs dry, so the preview never has to compete for the final's slot.</summary>
    private readonly PartialAudio?[] _partials = new PartialAudio?[2];

    /// <summary>Committed segments, both channels together, in transcriber order.</summary>
    private readonly List<TranscriptSegment> _segments = new();
    private readonly Lock _gate = new();
    private readonly Stopwatch _clock = new();

    /// <summary>Microphone finals held back until the system side has caught up, so a
    /// speaker-leaked repeat can be dropped if it turns out to be one.</summary>
    private readonly List<(TranscriptSegment Segment, TimeSpan At)> _heldMic = new();
    /// <summary>
    /// Filled in StartAsync and not changed afterwards, so the unlocked reads in Level and Devices
    /// see a fixed list.
    /// </summary>
    private readonly List<ChannelPipe> _pipes = [];

    public LiveTranscriptionSession(ITranscriber transcriber, string? audioDir = null)
    {
        _transcriber = transcriber;
        _audioDir = audioDir;
    }

    /// <summary>Empty for the system default.</summary>
    public string? MicrophoneId { get; init; }

    /// <summary>Empty for the system default.</summary>
    public string? OutputId { get; init; }

    /// <summary>Fires for every new committed segment, on a worker thread.</summary>
    public event Action<TranscriptSegment>? SegmentAdded;

    public event Action<TranscriptSegment>? SegmentRemoved;

    /// <summary>Latest not-yet-committed text; empty once the utterance is committed. On a worker thread.</summary>
    public event Action<AudioChannel, string>? PartialUpdated;

    public event Action<string>? Error;

    private static ILogger Log => Serilog.Log.ForContext<LiveTranscriptionSession>();

    public TimeSpan Elapsed => _clock.Elapsed;

    public string TranscriberName => _transcriber.Name;

    public IReadOnlyList<TranscriptSegment> Segments
    {
        // Returns a copy sorted by start time, because the list itself holds segments in commit
        // order.
        get { using var _ = _gate.EnterScope(); return _segments.OrderBy(s => s.Start).ToList(); }
    }

    public float Level(AudioChannel channel) => _pipes.FirstOrDefault(p => p.Channel == channel)?.Level ?? 0f;

    public IEnumerable<(AudioChannel Channel, string Device)> Devices =>
        _pipes.Select(p => (p.Channel, p.DeviceName));

    public async Task StartAsync(IProgress<string>? progress = null)
    {
        var sw = Stopwatch.StartNew();
        // The engine is ready before capture starts, so the first utterances never queue behind
        // model loading.
        await _transcriber.InitialiseAsync(progress, _cts.Token);
        Log.Information("{Engine} ready in {Seconds:F2}s; recording (audio saved: {SaveAudio})",
            _transcriber.Name, sw.Elapsed.TotalSeconds, _audioDir is not null);

        foreach (var channel in new[] { AudioChannel.Microphone, AudioChannel.System })
        {
            var wav = _audioDir is null
                ? null
                : Path.Combine(_audioDir, channel == AudioChannel.Microphone ? "audio-me.wav" : "audio-them.wav");
            _pipes.Add(new ChannelPipe(this, channel, wav));
        }

        // The loop starts before the pipes so their first chunks already have a reader.
        _transcribeLoop = Task.Run(TranscribeLoop);

        _clock.Start();
        foreach (var pipe in _pipes)
            pipe.Start();
        Log.Information("Capturing {Devices}",
            string.Join(", ", Devices.Select(d => $"{d.Channel}: {d.Device}")));
        progress?.Report("Recording with " + _transcriber.Name);
    }

    /// <summary>Stops capturing and returns once every queued utterance has been transcribed.</summary>
    public async Task<IReadOnlyList<TranscriptSegment>> StopAsync()
    {
        // Pipes stop first and flush their last speech, then the queue is completed, so the loop
        // drains every final before ending.
        _clock.Stop();
        foreach (var pipe in _pipes)
            await pipe.StopAsync();

        _finals.Writer.TryComplete();
        if (_transcribeLoop is not null)
            await _transcribeLoop;

        var result = Segments;
        Log.Information("Recording stopped after {Elapsed}: {Segments} segments with {Engine}",
            _clock.Elapsed, result.Count, _transcriber.Name);
        return result;
    }

    private async Task TranscribeLoop()
    {
        var reader = _finals.Reader;
        while (true)
        {
            // Runs every pass, including idle ones, so held microphone finals are released at most
            // about 100 ms late.
            ReleaseHeldMic(force: false);

            if (reader.TryRead(out var item))
            {
                // Decremented before decoding, so a chunk being decoded no longer counts as
                // waiting.
                if (item.Channel == AudioChannel.System)
                    Interlocked.Decrement(ref _systemQueued);
                ClearPartial(item.Channel);
                await TranscribeFinal(item.Channel, item.Chunk);
                continue;
            }

            // Only checked once the queue is empty, so every queued final is still decoded after
            // completion.
            if (reader.Completion.IsCompleted)
            {
                // No more system finals can arrive, so every held microphone segment is released.
                ReleaseHeldMic(force: true);
                break;
            }

            // The queue is empty, so nothing waits on this decode: preview what is being said now
            // instead, and come back for the final the moment a real utterance lands.
            var partial = TakePartial();
            if (partial is not null)
            {
                try
                {
                    var preview = await _transcriber.TranscribeAsync(partial.Samples, _cts.Token);
                    // Drop the preview if a final queued for this channel while it was decoding.
                    if (!reader.TryPeek(out var next) || next.Channel != partial.Channel)
                        PartialUpdated?.Invoke(partial.Channel, preview.Text);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Debug(ex, "Partial transcription failed");
                    Error?.Invoke($"Partial transcription failed: {ex.Message}");
                }
                continue;
            }

            try
            {
                // The 100 ms timeout brings the loop back to release held microphone finals and
                // pick up new previews even when nothing is queued.
                await Task.WhenAny(reader.WaitToReadAsync(_cts.Token).AsTask(), Task.Delay(100, _cts.Token));
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TranscribeFinal(AudioChannel channel, SpeechChunk chunk)
    {
        TranscriptionResult result;
        try
        {
            result = await _transcriber.TranscribeAsync(chunk.Samples, _cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "Transcription of a {Channel} utterance at {Start:F1}s failed",
                channel.ToString(), chunk.StartSeconds);
            Error?.Invoke($"Transcription failed: {ex.Message}");
            return;
        }

        // Clears the preview even when the text is blank, so no stale preview stays on screen.
        PartialUpdated?.Invoke(channel, "");
        if (string.IsNullOrWhiteSpace(result.Text))
            return;

        var seg = TranscriptSegment.From(Interlocked.Increment(ref _nextId), channel, chunk.StartSeconds, chunk.EndSeconds, result);

        // Hold microphone finals until the system side has caught up, then check them for an echo.
        if (channel == AudioChannel.Microphone)
        {
            // Held with the time of its decode; ReleaseHeldMic later checks it for echo against
            // system segments and commits it.
            _heldMic.Add((seg, _clock.Elapsed));
            return;
        }

        TranscriptSegment? replaced;
        using (_gate.EnterScope())
        {
            // A system final replaces a segment of the last thirty seconds that it echoes.
            replaced = _segments.Where(s => s.End > seg.Start - 30)
                .FirstOrDefault(s => EchoFilter.IsEcho(s, seg, 0.6));
            // The replaced segment is removed under the lock, and listeners are told outside it.
            if (replaced is not null) _segments.Remove(replaced);
            _segments.Add(seg);
        }

        if (replaced is not null)
            SegmentRemoved?.Invoke(replaced);
        SegmentAdded?.Invoke(seg);
    }

    /// <summary>Releases held microphone finals once the system side has processed a second past
    /// them with no system utterance overlapping and nothing left queued, or after fifteen seconds.</summary>
    private void ReleaseHeldMic(bool force)
    {
        if (_heldMic.Count == 0)
            return;

        var system = _pipes.FirstOrDefault(p => p.Channel == AudioChannel.System);

        foreach (var held in _heldMic.ToList())
        {
            var (seg, _) = held;
            // With no system pipe, nothing could echo, so microphone finals are released at once.
            var systemCaughtUp = system is null
                || (system.ProcessedSeconds >= seg.End + 1
                    && !(system.SpeechStartSeconds is { } s && s <= seg.End)
                    && Volatile.Read(in _systemQueued) == 0);

            // A segment held for 15 seconds is released even if the system side still lags, so a
            // stalled system channel cannot hold it forever.
            if (!force && !systemCaughtUp
                && _clock.Elapsed - held.At < TimeSpan.FromSeconds(15))
                continue;

            _heldMic.Remove(held);

            TranscriptSegment? cleaned;
            using (_gate.EnterScope())
            {
                // Compares only against segments ending within thirty seconds before this one
                // starts; a null result means nothing was left after trimming.
                cleaned = EchoFilter.Clean(seg, _segments.Where(x => x.End > seg.Start - 30));
                if (cleaned is not null)
                    _segments.Add(cleaned);
            }
            // A fully-trimmed segment is simply not reported: it never was on screen.

            if (cleaned is not null)
                SegmentAdded?.Invoke(cleaned);
        }
    }

    private void SetPartial(AudioChannel channel, float[] samples)
        => Interlocked.Exchange(ref _partials[(int)channel], new PartialAudio(channel, samples));

    private void ClearPartial(AudioChannel channel)
        => Interlocked.Exchange(ref _partials[(int)channel], null);

    private PartialAudio? TakePartial()
    {
        // The starting channel moves with the segment count, so neither side's preview starves the other.
        for (var i = 0; i < _partials.Length; i++)
        {
            // Example: with _nextId 5 and two slots, slot 1 is tried first, then slot 0.
            var index = (int)((_nextId + i) % _partials.Length);
            // The exchange empties the slot, so each preview is decoded at most once, and a newer
            // one may replace it meanwhile.
            var taken = Interlocked.Exchange(ref _partials[index], null);
            if (taken is not null) return taken;
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels any decode still running before the pipes and capture are torn down.
        await _cts.CancelAsync();
        foreach (var pipe in _pipes)
            pipe.Dispose();
        _cts.Dispose();
    }

    private sealed record PartialAudio(AudioChannel Channel, float[] Samples);

    private sealed class ChannelPipe : IDisposable
    {
        private readonly LiveTranscriptionSession _owner;
        private readonly AudioCaptureSource _capture;
        private readonly SpeechSegmenter _segmenter;
        private readonly WavRecorder? _wav;
        private readonly Channel<float[]> _incoming = System.Threading.Channels.Channel.CreateUnbounded<float[]>();
        private Task? _loop;
        private long _lastPartialAt;

        public ChannelPipe(LiveTranscriptionSession owner, AudioChannel channel, string? wavPath)
        {
            _owner = owner;
            Channel = channel;

            _capture = new AudioCaptureSource(channel,
                AudioCaptureSource.FindDevice(channel == AudioChannel.Microphone ? owner.MicrophoneId : owner.OutputId));
            _segmenter = new SpeechSegmenter(ScribePaths.SileroVad, 12f, 0.5f);
            _wav = wavPath is null ? null : new WavRecorder(wavPath);

            // The capture callback only queues the block, so segmenting and WAV writing stay off
            // the capture thread.
            _capture.SamplesAvailable += (_, s) => _incoming.Writer.TryWrite(s);
            _capture.Stopped += (_, ex) =>
            {
                if (ex is not null) Log.Error(ex, "{Channel} capture stopped", channel.ToString());
                if (ex is not null) owner.Error?.Invoke($"{channel} capture stopped: {ex.Message}");
            };
        }

        public AudioChannel Channel { get; }
        public string DeviceName => _capture.DeviceName;
        public float Level { get; private set; }

        public void Start()
        {
            _loop = Task.Run(async () =>
            {
                try { await Loop(); }
                catch (Exception ex)
                {
                    Log.Error(ex, "{Channel} pipeline failed", Channel.ToString());
                    _owner.Error?.Invoke($"{Channel} pipeline failed: {ex.Message}");
                }
            });
            _capture.Start();
        }

        private async Task Loop()
        {
            // Ends only when StopAsync completes the incoming channel.
            await foreach (var block in _incoming.Reader.ReadAllAsync())
            {
                // The full input is written, silence included, before segmenting.
                _wav?.Append(block);

                float peak = 0;
                foreach (var v in block)
                    peak = Math.Max(peak, Math.Abs(v));
                Level = peak;

                foreach (var chunk in _segmenter.Accept(block))
                {
                    // Counted before the write, so the loop never sees the chunk queued while the
                    // counter reads zero.
                    if (Channel == AudioChannel.System)
                        Interlocked.Increment(ref _owner._systemQueued);
                    _owner._finals.Writer.TryWrite((Channel, chunk));
                    _lastPartialAt = _segmenter.Position;
                }

                // Positions count 16 kHz samples: 24000 samples is 1.5 s.
                ProcessedSeconds = _segmenter.Position / 16000d;
                SpeechStartSeconds = _segmenter.InProgressStart is { } s ? s / 16000d : null;

                // Every second and a half without a final, preview the utterance in progress once it
                // is at least a second long, so the transcript keeps pace with what is being said.
                if (_owner.EmitPartials && _segmenter.Position - _lastPartialAt >= 24000)
                {
                    var inProgress = _segmenter.InProgress;
                    // 16000 samples is one second of audio.
                    if (inProgress.Length >= 16000)
                    {
                        _owner.SetPartial(Channel, inProgress);
                        _lastPartialAt = _segmenter.Position;
                    }
                }
            }

            // Input ended (stopped): flush whatever speech is still in progress.
            foreach (var chunk in _segmenter.Flush())
            {
                if (Channel == AudioChannel.System)
                    Interlocked.Increment(ref _owner._systemQueued);
                _owner._finals.Writer.TryWrite((Channel, chunk));
            }

            // Nothing will process this channel any more, so no held microphone echo is left
            // waiting on it.
            ProcessedSeconds = double.MaxValue;
            SpeechStartSeconds = null;
        }

        public double ProcessedSeconds { get; private set; }

        public double? SpeechStartSeconds { get; private set; }

        public async Task StopAsync()
        {
            _capture.Stop();
            // Completing the channel any sooner would drop blocks the capture still delivers after
            // Stop.
            await Task.Delay(150); // let the last WASAPI buffers drain into the segmenter
            _incoming.Writer.TryComplete();
            if (_loop is not null)
                await _loop;
            _wav?.Dispose();
        }

        public void Dispose()
        {
            _capture.Dispose();
            _segmenter.Dispose();
            _wav?.Dispose();
        }
    }
}
