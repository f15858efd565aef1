namespace Scribe.Core.Transcription;

/// <summary>Text of one transcribed utterance with its words.</summary>
public sealed record TranscriptionResult(string Text, IReadOnlyList<TranscribedWord> Words)
{
    /// <summary>
    /// Shared instance with empty text and no words; a final with blank text is never committed as
    /// a segment.
    /// </summary>
    public static TranscriptionResult Empty { get; } = new("", Array.Empty<TranscribedWord>());
}
