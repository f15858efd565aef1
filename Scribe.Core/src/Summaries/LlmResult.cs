namespace Scribe.Core.Summaries;

/// <summary>
/// What a completion returns: the answer itself, the model's working when it showed
/// any, and the measurements it reported about the run.
/// </summary>
public sealed record LlmResult(string Text, string? Reasoning, LlmMetrics Metrics);
