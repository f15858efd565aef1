using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Services;

namespace Scribe.Common.Tests;

public class TranscriptionTests : TestBase
{
    [Fact]
    public async Task AudioIsStreamedAndWordsComeBackUntilTermination()
    {
        await SignInAsync();
        var session = Guid.NewGuid();
        var received = new List<TranscriptionReceivedEvent>();
        // Subscribed before the session starts, so no early turn is missed.
        EventAggregator.Instance.Subscribe<TranscriptionReceivedEvent>(received.Add);
        using var service = new TranscriptionService(() => new WebSocketClient(Configuration.TranscriptionUrl));
        ApplicationManager.TranscriptionService = service;

        await service.StartTranscription(session);
        Assert.Equal(TranscriptionAPIState.Recording, service.State);

        // Three 300 ms sounds 200 ms apart, then a second of quiet, in 100 ms buffers.
        var audio = Sound(300).Concat(Silence(200)).Concat(Sound(300)).Concat(Silence(200)).Concat(Sound(300)).Concat(Silence(1000)).ToArray();
        // 3,200 bytes is 100 ms of 16-bit mono at 16 kHz (16,000 × 2 × 0.1). The 15 ms delay
        // spreads the buffers out in time.
        foreach (var buffer in audio.Chunk(3200))
        {
            EventAggregator.Instance.Publish(new AudioCaptureEvent(session, buffer));
            await Task.Delay(15);
        }

        // Waits for a turn that holds all three words.
        await WaitUntil(() => received.Any(i => i.Words?.Length == 3));
        var bytes = Backend.State.TranscriptionSessions.Last()["bytes_received"]!.GetValue<long>();
        // Every published byte must have reached the back end before stopping.
        Assert.Equal(audio.Length, bytes);
        await service.StopTranscription();

        var turn = received.Last();
        Assert.Equal(session, turn.AudioSessionID);
        // Times are in ms: a 300 ms sound plus a 200 ms gap puts the second word at 500–800 and
        // the third at 1000–1300.
        Assert.Equal([(0, 300), (500, 800), (1000, 1300)], turn.Words.Select(i => (i.Start, i.End)));
        Assert.True(Backend.State.TranscriptionSessions.Last()["terminated"]!.GetValue<bool>());
        Assert.Equal("true", Backend.State.TranscriptionSessions.Last()["format_turns"]!.ToString());
        Assert.Equal(TranscriptionAPIState.Idle, service.State);
        Assert.False(service.ConnectionErrored);
    }

    [Fact]
    public async Task ARefusedTokenMarksTheConnectionErrored()
    {
        var errors = new List<bool>();
        EventAggregator.Instance.Subscribe<TranscriptionServiceConnectionErroredChangedEvent>(e => errors.Add(e.ConnectionErrored));
        await SignInAsync();
        // A bad token with no refresh token leaves nothing to retry with, so the connection must
        // fail.
        Settings.Instance.Token = "not-a-token";
        Settings.Instance.Refresh = null;
        using var service = new TranscriptionService(() => new WebSocketClient(Configuration.TranscriptionUrl));
        ApplicationManager.TranscriptionService = service;

        await service.StartTranscription(Guid.NewGuid());

        Assert.Equal(TranscriptionAPIState.Idle, service.State);
        Assert.True(service.ConnectionErrored);
        // The errored change is announced exactly once.
        Assert.Equal([true], errors);
    }

    /// <summary>
    /// 32 bytes per ms: 16 samples of 2 bytes each.
    /// </summary>
    private static byte[] Silence(int milliseconds) => new byte[milliseconds * 32];

    /// <summary>
    /// A 440 Hz sine at 16 kHz with amplitude 8000, written as one 16-bit sample per step.
    /// </summary>
    private static byte[] Sound(int milliseconds) =>
        Enumerable.Range(0, milliseconds * 16).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)))).ToArray();
}
