namespace Scribe.Core.Summaries;

/// <summary>
/// Concrete providers live in this assembly, so creating one from a bare kind is
/// centralised here. The tray gets a client already bound to its own settings; tests
/// construct the classes directly to point them at a local stub.
/// </summary>
public static class LlmProviderFactory
{
    /// <summary>
    /// The Scribe server reuses the Ollama client with the paired key, so it reports the same full
    /// metric set; only it passes a key and a display name differs. An unlisted kind throws rather
    /// than falling back to a default backend.
    /// </summary>
    public static ILlmProvider Create(LlmProviderKind kind, ScribeSettings s) => kind switch
    {
        LlmProviderKind.Ollama => new OllamaProvider(s.OllamaUrl, null, "Ollama"),
        LlmProviderKind.LmStudio => new LmStudioProvider(s.LmStudioUrl),
        LlmProviderKind.Server => new OllamaProvider(s.ServerUrl, s.ServerKey, "Scribe server"),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// The server is only offered once it is paired — without a key it cannot answer,
    /// so listing it would just dare the caller to hit the 401.
    /// </summary>
    public static IReadOnlyList<LlmProviderKind> Available(ScribeSettings s) => s.ServerKeyProtected is null
        ? [LlmProviderKind.Ollama, LlmProviderKind.LmStudio]
        : [LlmProviderKind.Server, LlmProviderKind.Ollama, LlmProviderKind.LmStudio];
}
