namespace Scribe.Core.Bench;

/// <summary>
/// One (model × transcript) cell of the LLM benchmark. Reasoning and
/// Output are kept as lengths, not scored.
/// </summary>
public sealed record LlmBenchRow(
    string Model,
    double TotalSeconds,
    double? TimeToFirstTokenSeconds,
    double? LoadSeconds,
    int? PromptTokens,
    int? CompletionTokens,
    double? GenerationTokensPerSecond,
    int ReasoningChars,
    int OutputChars,
    JudgeVerdict Verdict,
    string? Error);
