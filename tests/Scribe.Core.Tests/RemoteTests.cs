using System.Net;
using System.Net.Sockets;
using Scribe.Core.Remote;
using Scribe.Core.Transcription;
using Xunit;

namespace Scribe.Core.Tests;

public class RemoteTests
{
    [Fact]
    public async Task ServerTestChecksHealthAndTranscribesASecondOfSilence()
    {
        await using var remote = new RemoteTranscriber(TestEnv.Url, TestEnv.Key);

        await remote.InitialiseAsync();
        // 16_000 zero samples are 1 s of silence, which must come back as empty text with no
        // words.
        var result = await remote.TranscribeAsync(new float[16_000]);

        Assert.Equal("stand-in energy detector on 127.0.0.1", remote.Name);
        Assert.Equal("", result.Text);
        Assert.Empty(result.Words);
    }

    [Fact]
    public async Task SpeechComesBackAsTimedWords()
    {
        var speech = TestEnv.Speak("Send the slides by Friday.");
        await using var remote = new RemoteTranscriber(TestEnv.Url, TestEnv.Key);

        var result = await remote.TranscribeAsync(speech);

        Assert.NotEmpty(result.Words);
        // The joined words must equal the text, ignoring case and the final full stop.
        Assert.Equal(result.Text.TrimEnd('.'), string.Join(' ', result.Words.Select(w => w.Text)), ignoreCase: true);
        Assert.All(result.Words, w => Assert.InRange(w.Start, 0, w.End));
        // The last word may end at most 20 ms past the audio's end.
        Assert.InRange(result.Words[^1].End, 0, speech.Length / 16_000.0 + 0.02);
    }

    [Fact]
    public async Task AWrongKeyIsRefused()
    {
        await using var remote = new RemoteTranscriber(TestEnv.Url, "wrong");

        var health = await Assert.ThrowsAsync<HttpRequestException>(() => remote.InitialiseAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, health.StatusCode);
    }

    [Fact]
    public async Task AnUnreachableServerFallsBackToTheLocalEngineForTheRestOfTheJob()
    {
        var notices = new List<string>();
        // The first transcriber points at a port nothing listens on. The factory builds the
        // replacement only when needed.
        await using var fallback = new FallbackTranscriber(new RemoteTranscriber(ClosedPort(), TestEnv.Key),
            () => new RemoteTranscriber(TestEnv.Url, TestEnv.Key), new SyncProgress(notices));

        await fallback.InitialiseAsync();
        var result = await fallback.TranscribeAsync(TestEnv.Speak("Hello again."));

        // Exactly one notice is given, not one per call.
        Assert.StartsWith("Scribe server unavailable (", Assert.Single(notices));
        Assert.EndsWith("); transcribing locally.", notices[0]);
        Assert.Equal("stand-in energy detector on 127.0.0.1 (server unreachable)", fallback.Name);
        Assert.NotEmpty(result.Words);
    }

    [Fact]
    public async Task WithoutAFallbackOrWithARefusedKeyTheErrorStands()
    {
        // The factory is null, so there is nothing to fall back to.
        await using var alone = new FallbackTranscriber(new RemoteTranscriber(ClosedPort(), TestEnv.Key), null!);
        await using var refused = new FallbackTranscriber(new RemoteTranscriber(TestEnv.Url, "wrong"),
            () => throw new InvalidOperationException("no fallback for a refused key"));

        Assert.False(alone.HasFallback);
        await Assert.ThrowsAsync<HttpRequestException>(() => alone.TranscribeAsync(new float[1_600]));
        // A refused key must surface as UnauthorizedAccessException, not be treated as an
        // unreachable server.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => refused.TranscribeAsync(new float[1_600]));
    }

    private static string ClosedPort()
    {
        // Port 0 lets the OS pick a free port. Stopping the listener releases it, so connections
        // to it are refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
