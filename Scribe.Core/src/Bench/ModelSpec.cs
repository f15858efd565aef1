using System.Linq;

namespace Scribe.Core.Bench;

/// <summary>
/// One (provider, model) cell of the benchmark matrix. <c>provider:model</c> with the
/// model id kept verbatim — ids like <c>qwen/qwen3.6-35b-a3b</c> and
/// <c>qwen2.5:14b-instruct</c> contain the same separator the spec uses.
/// </summary>
public sealed record ModelSpec(LlmProviderKind Provider, string Model)
{
    public static ModelSpec Parse(string spec)
    {
        // Splits at the first colon only, so a model id keeps any later colons:
        // "ollama:qwen2.5:14b-instruct" gives model "qwen2.5:14b-instruct".
        var idx = spec.IndexOf(':');
        if (idx < 0)
            throw new FormatException($"Expected provider:model, got '{spec}'");

        // Provider names match case-insensitively and "lms" is an alias, but ToString always
        // writes the full lowercase name.
        var kind = spec[..idx].ToLowerInvariant() switch
        {
            "ollama" => LlmProviderKind.Ollama,
            "lmstudio" or "lms" => LlmProviderKind.LmStudio,
            "server" => LlmProviderKind.Server,
            var other => throw new FormatException($"Unknown provider '{other}'"),
        };
        // An empty model after the colon is accepted as is.
        return new ModelSpec(kind, spec[(idx + 1)..]);
    }

    public static string Prefix(LlmProviderKind kind) =>
        kind is LlmProviderKind.Ollama ? "ollama" : kind is LlmProviderKind.LmStudio ? "lmstudio" : "server";

    public override string ToString() => $"{Prefix(Provider)}:{Model}";

    /// <summary>Filesystem-safe form for report file names (slashes and colons replaced).</summary>
    public string FileSafe =>
        new(ToString().Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
}
