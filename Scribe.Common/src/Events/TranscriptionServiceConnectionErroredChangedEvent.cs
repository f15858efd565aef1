/*
 * Event carrying whether the transcription service connection has entered or left an errored
 * state.
 */
namespace Scribe.Common.Events;

public class TranscriptionServiceConnectionErroredChangedEvent
{
    public bool ConnectionErrored { get; }

    public TranscriptionServiceConnectionErroredChangedEvent(bool connectionErrored)
    {
        ConnectionErrored = connectionErrored;
    }
}
