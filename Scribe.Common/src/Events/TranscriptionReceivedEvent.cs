using Scribe.Common.Models.AssemblyAi.Responses;
using System;

namespace Scribe.Common.Events;

public class TranscriptionReceivedEvent
{
    /// <summary>
    /// The ID of the Agentic Capture Session that initiated transcription.
    /// This ensures responses are matched to the correct action.
    /// </summary>
    public Guid AudioSessionID { get; }
    private TranscriptionResponse TranscriptionResponse { get; }
    /// <summary>
    /// Words is read through from the wrapped response on every access rather than copied at
    /// construction.
    /// </summary>
    public TranscriptionWord[] Words => TranscriptionResponse.Words;
    /// <summary>
    /// The timestamp of when transcription was started. Used to adjust word
    /// timings within actions to account for transcription service latency.
    /// </summary>
    /// <remarks>
    /// This is set in numerous places where transcription values are reported
    /// so that we have better time accuracy. For example, instead of acquiring
    /// the start time/timestamp in the call to
    /// `TranscriptionService.StartTranscription`, we set after we have a
    /// confirmation of an async call to `WebSocket.SendAsync`  of the initial
    /// transcription request payload.
    /// </remarks>
    public long TranscriptionStartTimestamp { get; }

    /// <summary>
    /// AudioSessionID lets a listener drop responses that belong to a session other than the one it
    /// started.
    /// </summary>
    public TranscriptionReceivedEvent(
        TranscriptionResponse transcriptionResponse,
        long transcriptionStartTimestamp,
        Guid audioSessionID)
    {
        AudioSessionID = audioSessionID;
        TranscriptionResponse = transcriptionResponse;
        // Offset that word timings are shifted by, so it must come from the same clock as the
        // action timestamps it is compared with.
        TranscriptionStartTimestamp = transcriptionStartTimestamp;
    }
}
