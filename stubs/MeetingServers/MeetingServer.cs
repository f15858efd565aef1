// Stand-in for the three servers Scribe.Core talks to, on one loopback port:
//   Scribe server  GET /health, POST /v1/transcribe (PCM16, X-Scribe-Key)
//   Ollama         GET /api/tags, POST /api/chat (NDJSON stream), POST /api/generate (unload)
//   LM Studio      POST /v1/chat/completions (SSE), and /lms/* for the lms command stand-in
// No speech or language model can be had here: transcripts come from the voiced stretches of the
// posted audio and notes from the lines of the prompt (see Speech and Notes).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeetingServers;

public sealed class MeetingServer : IDisposable
{
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();
    private readonly string _key;

    public MeetingServer(string key, int port = 0)
    {
        _key = key;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Url.ToString());
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public Uri Url { get; }

    /// <summary>
    /// Models each server offers. Names with "qwen3" answer with a separate reasoning field, names
    /// with "r1" put their reasoning inline in &lt;think&gt; tags; names with "embed" are not chat models.
    /// </summary>
    public List<string> OllamaModels { get; } = ["gemma3:4b", "qwen3:8b", "deepseek-r1:8b", "nomic-embed-text"];
    public List<string> LmStudioModels { get; } = ["google/gemma-3-4b", "qwen/qwen3-8b", "text-embedding-nomic-embed-text-v1.5"];

    /// <summary>Models held in memory: Ollama's after a chat until unloaded, LM Studio's as lms loads them.</summary>
    public Dictionary<string, JsonObject> Loaded { get; } = new();

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var key = request.Headers["X-Scribe-Key"];
            var path = request.Url!.AbsolutePath;
            // The Scribe server always wants its key; Ollama's routes check it only when one is sent.
            if ((path is "/health" or "/v1/transcribe" || key is not null) && key != _key)
            {
                await WriteAsync(response, 401, new JsonObject { ["error"] = "unknown key" });
                return;
            }

            switch (request.HttpMethod + " " + path)
            {
                case "GET /health":
                    await WriteAsync(response, 200, new JsonObject { ["engine"] = Speech.Engine, ["ready"] = true, ["ollama"] = Url.ToString() });
                    break;
                case "POST /v1/transcribe":
                    await TranscribeAsync(request, response);
                    break;
                case "GET /api/tags":
                    await WriteAsync(response, 200, new JsonObject { ["models"] = new JsonArray(OllamaModels.Select(m => (JsonNode)new JsonObject { ["name"] = m }).ToArray()) });
                    break;
                case "POST /api/generate":
                    await GenerateAsync(await ReadJsonAsync(request), response);
                    break;
                case "POST /api/chat":
                    await OllamaChatAsync(await ReadJsonAsync(request), response);
                    break;
                case "POST /v1/chat/completions":
                    await LmStudioChatAsync(await ReadJsonAsync(request), response);
                    break;
                default:
                    if (path.StartsWith("/lms/"))
                        await LmsAsync(path[5..], await ReadJsonAsync(request), response);
                    else
                        await WriteAsync(response, 404, new JsonObject { ["error"] = "no route " + path });
                    break;
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            await WriteAsync(response, 400, new JsonObject { ["error"] = e.Message });
        }
        finally
        {
            response.Close();
        }
    }

    private async Task TranscribeAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.ContentType != "audio/L16")
        {
            await WriteAsync(response, 415, new JsonObject { ["error"] = "expected audio/L16" });
            return;
        }

        var clock = Stopwatch.StartNew();
        using var body = new MemoryStream();
        await request.InputStream.CopyToAsync(body);
        var pcm = body.ToArray();
        var samples = new float[pcm.Length / 2];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;

        var words = Speech.Words(samples);
        var text = string.Join(' ', words.Select(w => w.Text));
        await WriteAsync(response, 200, new JsonObject
        {
            ["text"] = text.Length == 0 ? "" : char.ToUpperInvariant(text[0]) + text[1..] + ".",
            ["words"] = new JsonArray(words.Select(w => (JsonNode)new JsonObject { ["text"] = w.Text, ["start"] = w.Start, ["end"] = w.End }).ToArray()),
            ["audioSeconds"] = samples.Length / 16000.0,
            ["processingSeconds"] = clock.Elapsed.TotalSeconds,
        });
    }

    /// <summary>Ollama's unload: a generate call with keep_alive 0 and no prompt.</summary>
    private async Task GenerateAsync(JsonObject body, HttpListenerResponse response)
    {
        var model = (string?)body["model"] ?? "";
        if (!OllamaModels.Contains(model))
        {
            await WriteAsync(response, 404, new JsonObject { ["error"] = $"model '{model}' not found" });
            return;
        }

        // Any prompt is ignored: this stub only loads or unloads the model, while Ollama also
        // generates a reply to the prompt.
        var unload = body["keep_alive"]?.ToString() == "0";
        lock (Loaded)
        {
            if (unload) Loaded.Remove(model);
            else Loaded[model] = new JsonObject { ["modelKey"] = model };
        }

        await WriteAsync(response, 200, new JsonObject { ["model"] = model, ["response"] = "", ["done"] = true, ["done_reason"] = unload ? "unload" : "load" });
    }

    private async Task OllamaChatAsync(JsonObject body, HttpListenerResponse response)
    {
        var model = (string?)body["model"] ?? "";
        if (!OllamaModels.Contains(model) || model.Contains("embed"))
        {
            await WriteAsync(response, 404, new JsonObject { ["error"] = $"model '{model}' not found" });
            return;
        }

        var clock = Stopwatch.StartNew();
        var loadNs = 0L;
        lock (Loaded)
        {
            if (Loaded.TryAdd(model, new JsonObject { ["modelKey"] = model }))
                loadNs = clock.Elapsed.Ticks * 100;
        }

        var messages = body["messages"]!.AsArray();
        var reply = Notes.Answer(messages, model, (int?)body["options"]?["num_predict"] is > 0 and var n ? n : null);
        var promptNs = clock.Elapsed.Ticks * 100 - loadNs;
        // The reply always streams as NDJSON, because the "stream" field is never read; Ollama
        // sends one JSON object when "stream" is false.
        response.ContentType = "application/x-ndjson";
        response.SendChunked = true;
        foreach (var part in reply.Reasoning)
            await WriteLineAsync(response, new JsonObject { ["model"] = model, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = "", ["thinking"] = part }, ["done"] = false });
        foreach (var part in reply.Content)
            await WriteLineAsync(response, new JsonObject { ["model"] = model, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = part }, ["done"] = false });
        await WriteLineAsync(response, new JsonObject
        {
            ["model"] = model,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = "" },
            ["done"] = true,
            ["done_reason"] = "stop",
            ["prompt_eval_count"] = reply.PromptTokens,
            ["eval_count"] = reply.CompletionTokens,
            ["load_duration"] = loadNs,
            ["prompt_eval_duration"] = Math.Max(1, promptNs),
            ["eval_duration"] = Math.Max(1, clock.Elapsed.Ticks * 100 - loadNs - promptNs),
        });
    }

    private async Task LmStudioChatAsync(JsonObject body, HttpListenerResponse response)
    {
        var model = (string?)body["model"] ?? "";
        if (!LmStudioModels.Contains(model) || model.Contains("embed"))
        {
            await WriteAsync(response, 404, new JsonObject { ["error"] = new JsonObject { ["message"] = $"Model '{model}' not found" } });
            return;
        }

        var reply = Notes.Answer(body["messages"]!.AsArray(), model, (int?)body["max_tokens"]);
        // Always answers as a server-sent event stream, because "stream" is never read; LM Studio
        // sends one JSON completion unless "stream" is true.
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        foreach (var part in reply.Reasoning)
            await WriteEventAsync(response, Delta(model, "reasoning_content", part));
        foreach (var part in reply.Content)
            await WriteEventAsync(response, Delta(model, "content", part));
        if (body["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
        {
            await WriteEventAsync(response, new JsonObject
            {
                ["object"] = "chat.completion.chunk",
                ["model"] = model,
                ["choices"] = new JsonArray(),
                ["usage"] = new JsonObject { ["prompt_tokens"] = reply.PromptTokens, ["completion_tokens"] = reply.CompletionTokens, ["total_tokens"] = reply.PromptTokens + reply.CompletionTokens },
            });
        }

        await WriteTextAsync(response, "data: [DONE]\n\n");
    }

    private static JsonObject Delta(string model, string field, string text) => new()
    {
        ["object"] = "chat.completion.chunk",
        ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { [field] = text } }),
    };

    /// <summary>The lms command's verbs, answered from <see cref="LmStudioModels"/> and <see cref="Loaded"/>.</summary>
    private Task LmsAsync(string verb, JsonObject body, HttpListenerResponse response)
    {
        var args = body["args"]!.AsArray().Select(a => (string)a!).ToList();
        string? Option(string name) => args.IndexOf(name) is var i and >= 0 && i + 1 < args.Count ? args[i + 1] : null;
        var model = args.FirstOrDefault() is { } first && !first.StartsWith('-') ? first : null;
        lock (Loaded)
        {
            switch (verb)
            {
                case "ls":
                    return WriteAsync(response, 200, new JsonArray(LmStudioModels.Select(m => (JsonNode)new JsonObject
                    {
                        ["type"] = m.Contains("embed") ? "embedding" : "llm",
                        ["modelKey"] = m,
                    }).ToArray()));
                case "ps":
                    return WriteAsync(response, 200, new JsonArray(Loaded.Values.Where(m => m["identifier"] is not null).Select(m => m.DeepClone()).ToArray()));
                case "server":
                    // Reports success without starting anything, whereas the real "lms server
                    // start" starts LM Studio's server.
                    return WriteTextAsync(response, "Success! Server is now running on port " + Url.Port);
                case "load" when model is not null && LmStudioModels.Contains(model):
                    Loaded[Option("--identifier") ?? model] = new JsonObject
                    {
                        ["modelKey"] = model,
                        ["identifier"] = Option("--identifier") ?? model,
                        ["contextLength"] = int.Parse(Option("--context-length") ?? "4096"),
                        ["parallel"] = int.Parse(Option("--parallel") ?? "4"),
                    };
                    return WriteTextAsync(response, "Model loaded: " + model);
                case "unload" when args.Contains("--all"):
                    Loaded.Clear();
                    return WriteTextAsync(response, "Unloaded all models.");
                case "unload" when model is not null && Loaded.Remove(model):
                    return WriteTextAsync(response, "Unloaded " + model);
                default:
                    response.StatusCode = 400;
                    return WriteTextAsync(response, $"Error: cannot {verb} {model}".Trim());
            }
        }
    }

    private static async Task<JsonObject> ReadJsonAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? throw new FormatException("Expected a JSON object.");
    }

    private static Task WriteAsync(HttpListenerResponse response, int status, JsonNode body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        return WriteTextAsync(response, body.ToJsonString(Plain));
    }

    private static Task WriteLineAsync(HttpListenerResponse response, JsonNode line) => WriteTextAsync(response, line.ToJsonString(Plain) + "\n");

    private static Task WriteEventAsync(HttpListenerResponse response, JsonNode data) => WriteTextAsync(response, "data: " + data.ToJsonString(Plain) + "\n\n");

    private static async Task WriteTextAsync(HttpListenerResponse response, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await response.OutputStream.WriteAsync(bytes);
        await response.OutputStream.FlushAsync();
    }

    public void Dispose() => _listener.Close();
}
