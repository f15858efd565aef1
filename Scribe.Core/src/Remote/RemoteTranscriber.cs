/*
 * Sends 16 kHz mono audio to a remote transcription server over HTTP and, through
 * FallbackTranscriber, can switch to a local engine when that server fails. RemoteTranscriber
 * checks the health endpoint in InitialiseAsync and adopts the server's engine name. It then posts
 * each chunk as PCM16 and turns the JSON reply into a TranscriptionResult. FallbackTranscriber
 * wraps a primary; the first network-type failure builds the fallback from its factory, and every
 * later call goes to that fallback.
 */
using System.Net.Http.Json;
using Scribe.Core.Transcription;

namespace Scribe.Core.Remote;

/// <summary>
/// An <see cref="ITranscriber"/> that speaks the Scribe wire protocol to a remote server over
/// HTTP. The client's machine spends nothing on speech recognition and the same model serves
/// every machine on the LAN.
/// </summary>
public sealed class RemoteTranscriber : ITranscriber
{
    /// <summary>
    /// Web defaults bind camelCase, case-insensitive names, so the server's "text", "words",
    /// "audioSeconds" and "processingSeconds" fill the RemoteTranscription record.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly string _serverUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// Stays "remote" until InitialiseAsync reads an engine name from the health reply; Name joins
    /// it with the server's host.
    /// </summary>
    private string _engine = "remote";

    public RemoteTranscriber(string serverUrl, string apiKey)
    {
        _serverUrl = serverUrl;
        _http = CreateClient(_serverUrl, apiKey);
    }

    public string Name => _engine + " on " + new Uri(_serverUrl).Host;

    /// <summary>
    /// The trailing slash is normalised to exactly one so the relative paths "health" and
    /// "v1/transcribe" append to any path in the server URL instead of replacing its last segment.
    /// A request running past 60 s throws a TaskCanceledException wrapping a TimeoutException,
    /// which FallbackTranscriber accepts as a reason to switch.
    /// </summary>
    internal static HttpClient CreateClient(string serverUrl, string apiKey) =>
        new()
        {
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60),
            DefaultRequestHeaders = { { RemoteProtocol.KeyHeader, apiKey } }
        };

    /// <summary>Reach the server and adopt its engine name. Throws if it can't be reached.</summary>
    public async Task InitialiseAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report("Connecting to Scribe server " + _serverUrl + "...");
        // The linked source adds a 5 s limit while still honouring the caller's token; only a
        // cancellation the caller did not ask for becomes a TimeoutException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        System.Text.Json.JsonElement health;
        try { health = await _http.GetFromJsonAsync<System.Text.Json.JsonElement>("health", timeout.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("No answer from " + _serverUrl + " within 5 s."); }
        if (health.TryGetProperty("engine", out var e)) _engine = e.GetString() ?? _engine;
        // A reply without "ready" counts as ready; a server still loading its model is reported,
        // not treated as a failure.
        var ready = !health.TryGetProperty("ready", out var r) || r.GetBoolean();
        Serilog.Log.ForContext<RemoteTranscriber>()
            .Information("Scribe server {Server}: {Engine}, ready {Ready}, LLM upstream {Ollama}",
                         _serverUrl, _engine, ready, health.TryGetProperty("ollama", out var o) ? o.GetString() : null);
        if (!ready) progress?.Report("Scribe server is still loading its model...");
    }

    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, CancellationToken ct = default)
    {
        using var content = new ByteArrayContent(RemoteProtocol.ToPcm16(samples));
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/L16");
        using var resp = await _http.PostAsync("v1/transcribe", content, ct);
        // A rejected key becomes UnauthorizedAccessException, which CanFallBack refuses; any other
        // error status throws HttpRequestException, which does trigger the fallback.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Scribe server rejected the key (Settings > Server key).");
        resp.EnsureSuccessStatusCode();
        var reply = await resp.Content.ReadFromJsonAsync<RemoteTranscription>(Json, ct)
                    ?? throw new InvalidDataException("Empty reply from Scribe server.");
        return new TranscriptionResult(reply.Text, reply.Words);
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Tries the remote server first and falls back to a (lazily constructed) local engine if the
/// server is unreachable, and stays there for the rest of the job. A mid-meeting network blip must
/// cost a few seconds of caption delay, never lose a meeting.
/// </summary>
public sealed class FallbackTranscriber : ITranscriber
{
    private readonly ITranscriber _primary;
    private readonly Func<ITranscriber> _fallbackFactory;
    private readonly IProgress<string>? _notices;
    private ITranscriber? _fallback;

    public FallbackTranscriber(ITranscriber primary, Func<ITranscriber> fallbackFactory,
                               IProgress<string>? notices = null)
    {
        _primary = primary;
        _fallbackFactory = fallbackFactory;
        _notices = notices;
    }

    /// <summary>
    /// After a switch the local engine's name shows, so the engine saved with an imported meeting
    /// reveals that the server was not used.
    /// </summary>
    public string Name => _fallback is { } f ? f.Name + " (server unreachable)" : _primary.Name;

    public bool HasFallback => _fallbackFactory is not null;

    public async Task InitialiseAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (_fallback is not null) return;
        try { await _primary.InitialiseAsync(progress, ct); }
        catch (Exception e) when (CanFallBack(e) && _fallbackFactory is not null)
        { await SwitchAsync(e, progress, ct); }
    }

    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, CancellationToken ct = default)
    {
        if (_fallback is not null) return await _fallback.TranscribeAsync(samples, ct);
        // The chunk that failed on the primary is sent again to the fallback, so it is transcribed
        // rather than dropped.
        try { return await _primary.TranscribeAsync(samples, ct); }
        catch (Exception e) when (CanFallBack(e) && _fallbackFactory is not null)
        {
            await SwitchAsync(e, null, ct);
            return await _fallback!.TranscribeAsync(samples, ct);
        }
    }

    /// <summary>
    /// TranscribeAsync passes no progress, so its notice goes to the sink given at construction.
    /// </summary>
    private async Task SwitchAsync(Exception why, IProgress<string>? progress, CancellationToken ct)
    {
        _fallback = _fallbackFactory!();
        Serilog.Log.ForContext<FallbackTranscriber>()
            .Warning(why, "Scribe server {Server} failed; falling back to {Local} for the rest of this job",
                     _primary.Name, _fallback.Name);
        (progress ?? _notices)?.Report("Scribe server unavailable (" + why.Message + "); transcribing locally.");
        await _fallback.InitialiseAsync(progress, ct);
    }

    /// <summary>
    /// A caller's own cancellation and all other errors propagate unchanged.
    /// </summary>
    private static bool CanFallBack(Exception ex)
        => ex is HttpRequestException || ex is TimeoutException
           || (ex is TaskCanceledException && ex.InnerException is TimeoutException);

    public async ValueTask DisposeAsync()
    {
        await _primary.DisposeAsync();
        if (_fallback is not null) await _fallback.DisposeAsync();
    }
}
