namespace Scribe.Core.Summaries;

/// <summary>
/// A local LLM server (LM Studio, Ollama): model discovery and streaming chat.
/// </summary>
public interface ILlmProvider
{
    string Name { get; }

    /// <summary>
    /// The names returned here are what the model parameter of PrepareAsync, UnloadAsync and
    /// ChatAsync takes.
    /// </summary>
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct = default);

    /// <summary>Ensures a model is loaded with the given options.</summary>
    Task PrepareAsync(string model, LlmOptions options, CancellationToken ct = default);

    /// <summary>Unloads a model to free its memory.</summary>
    Task UnloadAsync(string model, CancellationToken ct = default);

    /// <summary>
    /// Streams a chat completion, invoking onToken for each fragment, and returns the
    /// complete reply.
    /// </summary>
    Task<LlmResult> ChatAsync(string model, IReadOnlyList<ChatMessage> messages,
        LlmOptions options, Action<string>? onToken = null, CancellationToken ct = default);
}
