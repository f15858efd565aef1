namespace Scribe.Core.Summaries;

/// <summary>
/// Measurements from a completed LLM run, surfaced to the user afterwards —
/// how long it took, how fast tokens came, and how much context it used. Every backend
/// reports a subset: Ollama and Scribe server report the full set (load, eval and
/// prompt durations), LM Studio's OpenAI-compatible API reports only counts — so each
/// field is optional rather than zeroed.
/// </summary>
/// <param name="TotalSeconds">Wall-clock time for the whole request, including the model load.</param>
/// <param name="TimeToFirstTokenSeconds">When the first answer token arrived — the readiness wait
/// the user actually perceives.</param>
/// <param name="LoadSeconds">Time spent getting the model into memory (zero once it is already warm).</param>
/// <param name="PromptTokens">Tokens the prompt plus context occupied.</param>
/// <param name="CompletionTokens">Tokens the model generated.</param>
public sealed record LlmMetrics(
    double TotalSeconds,
    double? TimeToFirstTokenSeconds,
    double? LoadSeconds,
    int? PromptTokens,
    int? CompletionTokens,
    double? PromptTokensPerSecond,
    double? GenerationTokensPerSecond);
