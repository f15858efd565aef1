namespace Scribe.Core.Transcription;

/// <summary>One word with stream-absolute timing (seconds).</summary>
public sealed record TranscribedWord(string Text, double Start, double End);
