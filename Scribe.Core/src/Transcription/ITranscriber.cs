namespace Scribe.Core.Transcription;

/// <summary>A speech recogniser: loads its model, then turns a sample window into text.</summary>
public interface ITranscriber : IAsyncDisposable
{
    /// <summary>
    /// Implementations are IAsyncDisposable, so release them with await using or DisposeAsync.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Loads the model. Callers await this before the first TranscribeAsync.
    /// </summary>
    Task InitialiseAsync(IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>Transcribes a window of samples.</summary>
    Task<TranscriptionResult> TranscribeAsync(float[] samples, CancellationToken ct = default);
}
