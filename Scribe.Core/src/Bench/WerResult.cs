namespace Scribe.Core.Bench;

/// <summary>
/// Word error rate = (substitutions + deletions + insertions) / reference words
/// (lower → more accurate).
/// </summary>
public sealed record WerResult(int Errors, int ReferenceWords, int Substitutions, int Deletions, int Insertions)
{
    /// <summary>
    /// An empty reference yields 0 rather than dividing by zero.
    /// </summary>
    public double Rate => ReferenceWords == 0 ? 0 : Errors / (double)ReferenceWords;
}
