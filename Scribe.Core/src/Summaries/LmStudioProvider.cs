/*
 * Adapts LM Studio to ILlmProvider. Model listing, loading and unloading run the lms tool as a
 * child process and parse its JSON output. Chat goes over HTTP as a streamed completion.
 * PrepareAsync starts the server and makes sure the model is loaded with enough context before
 * ChatAsync is used. ChatAsync reads the Server-Sent Event lines one by one and keeps visible text
 * apart from reasoning text. It also records when the first token arrives and turns the usage
 * counts into prompt and generation speeds.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Scribe.Core.Summaries;

/// <summary>
/// LM Studio behind <see cref="ILlmProvider"/>: the <c>lms</c> command-line tool lists, loads and
/// unloads models, and chat streams OpenAI-compatible Server-Sent Events whose usage counts give
/// the tok/s figures.
/// </summary>
public sealed class LmStudioProvider : ILlmProvider
{
    /// <summary>The <c>lms</c> tool in its default location under the user's profile.</summary>
    public static string LmsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio", "bin", "lms.exe");

    /// <summary>
    /// The timeout is infinite because a streamed generation can run for a long time, so only the
    /// cancellation token stops a request.
    /// </summary>
    private readonly HttpClient _http;

    public LmStudioProvider(string baseUrl)
        => _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = Timeout.InfiniteTimeSpan };

    public string Name => "LM Studio";

    /// <summary>
    /// Keeps only the entries whose type is "llm" and returns their modelKey values in sorted
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct = default)
        => JsonNode.Parse(await Lms(["ls", "--json"], ct))!.AsArray()
            .Where(m => (string?)m!["type"] == "llm")
            .Select(m => (string)m!["modelKey"]!)
            .Order().ToList();

    /// <summary>The server must be up (<c>lms server start</c>), the model loaded with at least the
    /// requested context, GPU offload at max and parallelism pinned to one. Reloads only when the
    /// current load doesn't already match.</summary>
    public async Task PrepareAsync(string model, LlmOptions options, CancellationToken ct = default)
    {
        await Lms(["server", "start"], ct);
        // Output that is not a JSON array is treated as meaning no model is loaded.
        var ps = JsonNode.Parse(await Lms(["ps", "--json"], ct)) as JsonArray ?? [];
        // Matches on identifier as well as modelKey, because the load below sets the identifier to
        // the model name.
        var loaded = ps.FirstOrDefault(m => (string?)m?["modelKey"] == model || (string?)m?["identifier"] == model);
        int? loadedContext = loaded?["contextLength"]?.GetValue<int>();
        // The parallel setting is read under either field name, and a missing value is accepted.
        int? loadedParallel = loaded?["parallel"]?.GetValue<int>() ?? loaded?["maxParallelPredictions"]?.GetValue<int>();
        // For example, a model loaded with 8192 context is reused for a 4096 request but reloaded
        // for a 16384 one. A missing contextLength also forces a reload, because the comparison
        // with null is false.
        if (loaded is not null && loadedContext >= options.ContextTokens && (loadedParallel is null or 1))
            return;
        // Unloads the current instance so the load below can apply the required context, GPU and
        // parallel settings.
        if (loaded is not null)
            await Lms(["unload", model], ct);
        await Lms(["load", model, "--context-length", options.ContextTokens.ToString(),
            "--gpu", "max", "--parallel", "1", "--identifier", model, "-y"], ct);
    }

    public async Task UnloadAsync(string model, CancellationToken ct = default)
    {
        // Only a non-zero exit from lms is ignored here; cancellation and process start failures
        // still propagate.
        try { await Lms(["unload", model], ct); }
        catch (InvalidOperationException) { } // unloading is best-effort
    }

    /// <summary>
    /// Unlike UnloadAsync, this throws when lms exits with an error.
    /// </summary>
    public static Task UnloadAllAsync(CancellationToken ct = default)
        => Lms(["unload", "--all"], ct);

    /// <summary>
    /// Each argument goes through ArgumentList, so no quoting is needed. A non-zero exit throws
    /// with the stderr text, and success returns stdout.
    /// </summary>
    private static async Task<string> Lms(string[] args, CancellationToken ct)
    {
        var info = new ProcessStartInfo(LmsPath) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Both pipes are drained before waiting for exit, so the child cannot block on a full
        // output buffer.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0) throw new InvalidOperationException($"lms {string.Join(' ', args)} failed ({p.ExitCode}): {await stderr}");
        return await stdout;
    }

    public async Task<LlmResult> ChatAsync(string model, IReadOnlyList<ChatMessage> messages,
        LlmOptions options, Action<string>? onToken = null, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["model"] = model,
            ["stream"] = true,
            ["stream_options"] = new JsonObject { ["include_usage"] = true },
            ["temperature"] = options.Temperature,
            ["messages"] = new JsonArray([.. messages.Select(m => (JsonNode)new JsonObject { ["role"] = m.Role, ["content"] = m.Content })]),
        };
        // When no limit is set, max_tokens is left out and the server's default applies.
        if (options.MaxTokens is { } max) body["max_tokens"] = max;

        // The clock starts before the request is sent, so time to first token includes the
        // connection and prompt processing.
        var clock = Stopwatch.StartNew();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/chat/completions") { Content = JsonContent.Create(body) };
        // Returns once the headers arrive, so the body can be read as it streams instead of being
        // buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"LM Studio {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}");

        var output = new System.Text.StringBuilder();
        var reasoning = new System.Text.StringBuilder();
        double? firstToken = null;
        int? promptTokens = null, completionTokens = null;
        var scrub = new ThinkTagFilter();
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var lines = new StreamReader(stream);
        while (await lines.ReadLineAsync(ct) is { } line)
        {
            // Blank separator lines and any other non-data lines are skipped.
            if (!line.StartsWith("data:")) continue;
            var payload = line[5..].Trim();
            if (payload == "[DONE]") break;
            if (JsonNode.Parse(payload) is not JsonObject evt) continue;
            // The usage counts come from the chunk that include_usage asks for; a later usage
            // chunk would overwrite earlier values.
            if (evt["usage"] is JsonObject usage)
            {
                promptTokens = usage["prompt_tokens"]?.GetValue<int>();
                completionTokens = usage["completion_tokens"]?.GetValue<int>();
            }
            // Only the first choice is read.
            var delta = evt["choices"]?.AsArray().FirstOrDefault()?["delta"];
            if (delta is null) continue;
            var think = delta["reasoning_content"]?.GetValue<string>() ?? delta["reasoning"]?.GetValue<string>();
            var token = delta["content"]?.GetValue<string>();
            // Time to first token counts reasoning text too.
            if (!string.IsNullOrEmpty(think) || !string.IsNullOrEmpty(token))
                firstToken ??= clock.Elapsed.TotalSeconds;
            if (!string.IsNullOrEmpty(think))
                reasoning.Append(think);
            if (string.IsNullOrEmpty(token)) continue;
            // The filter may hold back text or split it off; whatever it splits off is appended to
            // the reasoning.
            var (visible, removed) = scrub.Push(token);
            reasoning.Append(removed);
            if (visible.Length == 0) continue; // held back inside a <think> block
            output.Append(visible);
            onToken?.Invoke(visible);
        }

        var total = clock.Elapsed.TotalSeconds;
        // Generation time is the time after the first token. With no tokens it is zero, so the
        // generation speed becomes null.
        var generation = total - (firstToken ?? total);
        // For example, 1000 prompt tokens with a first token at 0.5 s gives 2000 tok/s. 300
        // completion tokens over a 6.5 s total gives 6.0 s of generation, which is 50 tok/s. Load
        // time is not measured here.
        var metrics = new LlmMetrics(
            TotalSeconds: total,
            TimeToFirstTokenSeconds: firstToken,
            LoadSeconds: null,
            PromptTokens: promptTokens,
            CompletionTokens: completionTokens,
            PromptTokensPerSecond: promptTokens > 0 && firstToken is > 0 ? promptTokens / firstToken : null,
            GenerationTokensPerSecond: completionTokens > 0 && generation > 0 ? completionTokens / generation : null);
        // The visible output is trimmed, but the reasoning text is returned as it was collected.
        return new LlmResult(output.ToString().Trim(), reasoning.ToString(), metrics);
    }
}
