/*
 * Talks to an Ollama-style HTTP server to list model names, unload a model and run a streaming
 * chat. ChatAsync posts the messages with stream on and reads the newline-delimited JSON reply one
 * line at a time. It separates reasoning from visible text, using both a thinking field and inline
 * tags passed through ThinkTagFilter, and forwards the visible text to onToken as it arrives. It
 * then builds timing and token metrics from the chunk marked done. All calls share one HttpClient
 * with no timeout, so only the cancellation token ends a call.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Scribe.Core.Remote;

namespace Scribe.Core.Summaries;

/// <summary>
/// Ollama chat provider. Streams /api/chat; keep_alive keeps the model warm
/// between calls so activation only pays for load once per session.
/// `baseUrl` points at the local daemon or at a remote box — the app can't tell the difference.
/// </summary>
public sealed class OllamaProvider : ILlmProvider
{
    private readonly HttpClient _http;

    public OllamaProvider(string baseUrl, string? scribeKey = null, string name = "Ollama")
    {
        // With an infinite timeout, a long generation is never cut off by the client, and only ct
        // can stop a call.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = Timeout.InfiniteTimeSpan };
        // When a key is given, every request carries it under the header named by
        // RemoteProtocol.KeyHeader.
        if (scribeKey != null) _http.DefaultRequestHeaders.Add(RemoteProtocol.KeyHeader, scribeKey);
        Name = name;
    }
    public string Name { get; }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetFromJsonAsync<JsonObject>("/api/tags", ct);
        // Each entry must have a string name, or the null-forgiving access throws. A reply without
        // "models" yields an empty list.
        var models = resp?["models"]?.AsArray().Select(m => m!["name"]!.GetValue<string>()).Order().ToList();
        return models ?? new List<string>();
    }

    // no pre-paging for Ollama: keep_alive on every call already keeps the model warm
    public Task PrepareAsync(string model, LlmOptions options, CancellationToken ct = default) => Task.CompletedTask;

    // unload = keep_alive 0 with no prompt: drops the weights, frees the context
    public async Task UnloadAsync(string model, CancellationToken ct = default)
    {
        // The response is disposed at once, and its body is ignored.
        using var _ = await _http.PostAsJsonAsync("/api/generate", new { model, keep_alive = 0 }, ct);
    }

    public async Task<LlmResult> ChatAsync(string model, IReadOnlyList<ChatMessage> messages,
        LlmOptions options, Action<string>? onToken = null, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["model"] = model,
            ["stream"] = true,
            ["messages"] = new JsonArray(messages.Select(m => (JsonNode)new JsonObject
            {
                ["role"] = m.Role,
                ["content"] = m.Content
            }).ToArray()),
            ["options"] = new JsonObject
            {
                ["num_ctx"] = options.ContextTokens,
                ["temperature"] = options.Temperature,
                ["num_predict"] = options.MaxTokens ?? -1
            },
            ["keep_alive"] = "10m"
        };

        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/chat")
        {
            Content = JsonContent.Create(body)
        };
        // ResponseHeadersRead lets the body be read while it streams instead of being buffered
        // whole.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Ollama {(int)resp.StatusCode}: {await resp.Content.ReadAsStringAsync(ct)}");

        var content = new StringBuilder();
        var thinking = new StringBuilder();
        double? firstTokenSeconds = null;
        JsonObject? final = null;

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        var think = new ThinkTagFilter();
        // streaming keeps reasoning out of content: some models split it into their own field
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0) continue;
            if (JsonNode.Parse(line) is not JsonObject chunk) continue;
            // An error chunk mid-stream throws, and any text gathered so far is discarded.
            if (chunk["error"] is { } err)
                throw new InvalidOperationException($"Ollama: {err}");

            var msg = chunk["message"];
            var think_part = msg?["thinking"]?.GetValue<string>();
            var text_part = msg?["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(think_part) || !string.IsNullOrEmpty(text_part))
                firstTokenSeconds ??= sw.Elapsed.TotalSeconds;
            if (!string.IsNullOrEmpty(think_part)) thinking.Append(think_part);
            if (!string.IsNullOrEmpty(text_part))
            {
                // some models still inline reasoning as <think> tags inside content
                var (visible, reasoned) = think.Push(text_part);
                thinking.Append(reasoned);
                if (visible.Length > 0) { content.Append(visible); onToken?.Invoke(visible); }
            }
            // If the stream ends without a done chunk, final stays null, so token counts and load
            // time come out null.
            if (chunk["done"]?.GetValue<bool>() == true) final = chunk;
        }

        // Ollama reports durations in nanoseconds, so 2500000000 becomes 2.5 seconds. A missing
        // field counts as 0.
        static double Ns(string k, JsonObject? o) => (o?[k]?.GetValue<long>() ?? 0) / 1e9;
        static int? Num(string k, JsonObject? o) => o?[k]?.GetValue<int>();

        var inTok = Num("prompt_eval_count", final);
        var outTok = Num("eval_count", final);
        var total = sw.Elapsed.TotalSeconds;
        var metrics = new LlmMetrics(
            TotalSeconds: total,
            TimeToFirstTokenSeconds: firstTokenSeconds,
            LoadSeconds: final is not null ? Ns("load_duration", final) : null,
            PromptTokens: inTok,
            CompletionTokens: outTok,
            PromptTokensPerSecond: inTok is > 0 && Ns("prompt_eval_duration", final) > 0
                ? inTok / Ns("prompt_eval_duration", final)
                : null,
            GenerationTokensPerSecond: outTok is > 0 && Ns("eval_duration", final) > 0
                ? outTok / Ns("eval_duration", final)
                : null);
        // Content is trimmed of surrounding whitespace, while thinking is returned as gathered.
        return new LlmResult(content.ToString().Trim(), thinking.ToString(), metrics);
    }
}
