/*
 * Immutable records for a chat message and language-model options with defaults.
 */
namespace Scribe.Core.Summaries;

public sealed record ChatMessage(string Role, string Content);

public sealed record LlmOptions(int ContextTokens = 32_768, double Temperature = 0.2, int? MaxTokens = null);
