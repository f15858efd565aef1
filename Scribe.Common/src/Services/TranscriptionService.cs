/*
 * Streams captured PCM audio for one recording to a streaming transcription server over a
 * WebSocket, and republishes the server's turns as events. StartTranscription fetches a token,
 * connects, moves to Recording and starts a background receive loop. OnAudioCaptureEvent,
 * subscribed for the service's lifetime, queues buffers for the matching audio session and sends
 * them in batches. StopTranscription waits out any send in flight, sends a completion message,
 * waits for Termination and closes. Per-connection state sits on a TranscriptionSession reached
 * through ActiveSession and guarded by SyncObject, and background paths recheck by reference that
 * their session is still active before touching shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Scribe.Common.Events;
using Scribe.Common.Extensions;
using Scribe.Common.Models.AssemblyAi;
using Scribe.Common.Models.AssemblyAi.Requests;
using Scribe.Common.Models.AssemblyAi.Responses;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Models.WebAPI.Responses;

namespace Scribe.Common.Services;

public class TranscriptionService : ITranscriptionService, IDisposable
{
    #region [ Fields ]

    /// <summary>
    /// Samples are 16-bit, so each sample is two bytes on the wire.
    /// </summary>
    private const int BytesPerSample = 2;
    private const bool FormatTurns = true;
    private const int MaximumBufferSize = 4096;
    /// <summary>
    /// Caps how many queued capture buffers go into one send; any beyond this stay queued for a
    /// later capture event.
    /// </summary>
    private const int MaximumBuffersForSendingTranscription = 10;
    private const int SampleRate = 16000;
    private const int TargetChunkInBytes = SampleRate * BytesPerSample * TargetChunkInMs / 1000; // 16000 samples per second, 2 bytes per sample, 100ms -> 3,200 bytes
    private const int TargetChunkInMs = 100;
    /// <summary>
    /// The default window both for tearing down a discarded session and for waiting on the server's
    /// Termination during a graceful stop; the constructor can replace it.
    /// </summary>
    private static readonly TimeSpan DiscardCleanupTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A new instance is made for each StartTranscription, so tasks from an older connection can
    /// tell by reference that they have been replaced.
    /// </summary>
    private sealed class TranscriptionSession
    {
        /// <summary>
        /// Set while an audio send is in flight and completed in SendAudioData's finally; Cancel
        /// and StopTranscription wait on it so two sends never overlap on the socket.
        /// </summary>
        public TaskCompletionSource<bool>? AudioSendCompletion { get; set; }
        public Guid AudioSessionID { get; set; }
        public List<AudioCaptureEvent> AudioEvents { get; } = [];
        /// <summary>
        /// Allows at most one send at a time; StopTranscription also sets it to hold off audio
        /// sends after the completion message.
        /// </summary>
        public bool IsSending { get; set; }
        /// <summary>
        /// Set once when the receiver starts; received transcripts are published only when it has a
        /// value.
        /// </summary>
        public long? StartTimestamp { get; set; }
        public IWebSocketClient? WebSocket { get; set; }
        /// <summary>
        /// Completed when the server's Termination arrives, after which nothing more is sent.
        /// </summary>
        public TaskCompletionSource TerminationReceived { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Null when no transcription is running; it is read and replaced under SyncObject.
    /// </summary>
    private TranscriptionSession? ActiveSession;
    /// <summary>
    /// A token from an earlier successful fetch stays in place when a later fetch fails, so
    /// IsTokenAvailable still holds in that case.
    /// </summary>
    private string? ApiKey;
    private readonly Func<IWebSocketClient> CreateWebSocket;
    private readonly TimeSpan discardCleanupTimeout;
    /// <summary>
    /// Three-valued: null after RestartTranscription, then true or false once a start finishes.
    /// </summary>
    private bool? connectionErrored = false;
    private Guid LastAudioSessionID;
    private readonly object SyncObject = new();
    private TranscriptionAPIState state = TranscriptionAPIState.Idle;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Stopping counts as live, so the receiver keeps reading the final turns while the stream is
    /// being closed.
    /// </summary>
    private bool IsLive => (State == TranscriptionAPIState.Recording || State == TranscriptionAPIState.Stopping);
    private bool IsMultilingualEnabled => ApplicationState.IsMultiLingualVoiceTranscriptionEnabled;
    private bool IsTokenAvailable => (ApiKey != null);

    public bool? ConnectionErrored {
        get {
            return connectionErrored;
        }
        // Unchanged values are skipped, and only true or false is published, so setting null
        // raises no event.
        private set {
            if (connectionErrored == value) { return; };
            connectionErrored = value;
            LoggingService.Instance.Debug($"ConnectionErrored set to {value}");

            if (connectionErrored != null) {
                var connectionErroredEvent = new TranscriptionServiceConnectionErroredChangedEvent((bool)connectionErrored!);
                EventAggregator.Instance.Publish(connectionErroredEvent);
            }
        }
    }
    /// <summary>
    /// With multilingual enabled, the query gains a model choice and language detection; the token
    /// travels in the query string.
    /// </summary>
    private string TranscriptionUrl => $"wss://streaming.assemblyai.com/v3/ws?" +
        $"{(IsMultilingualEnabled ? "speech_model=universal-streaming-multilingual&language_detection=true&" : "")}" +
        $"sample_rate={SampleRate}&format_turns={(FormatTurns ? "true" : "false")}&" +
        $"token={ApiKey}";
    /// <summary>
    /// Changes of State are not published; only ConnectionErrored raises an event.
    /// </summary>
    public TranscriptionAPIState State {
        get {
            return state;
        }
        private set {
            if (state == value) { return; }

            state = value;
        }
    }

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// The factory is called once per StartTranscription. The subscription lasts until Dispose.
    /// </summary>
    public TranscriptionService(Func<IWebSocketClient> createWebSocket, TimeSpan? discardCleanupTimeout = null)
    {
        CreateWebSocket = createWebSocket;
        this.discardCleanupTimeout = discardCleanupTimeout ?? DiscardCleanupTimeout;
        EventAggregator.Instance.Subscribe<AudioCaptureEvent>(OnAudioCaptureEvent);
    }

    public void Dispose()
    {
        // Unsubscribing first stops new audio from arriving while Cancel tears the session down.
        EventAggregator.Instance.Unsubscribe<AudioCaptureEvent>(OnAudioCaptureEvent);
        Cancel();
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Detaches the session under the lock, so every other path sees Idle at once, then hands the
    /// socket to a background task; it returns without waiting for that teardown.
    /// </summary>
    public void Cancel()
    {
        IWebSocketClient? webSocket;
        Task? audioSendTask;
        TranscriptionAPIState priorState;
        TranscriptionSession? session;

        lock (SyncObject) {
            session = ActiveSession;
            if (session == null) { return; }

            priorState = State;
            ActiveSession = null;
            State = TranscriptionAPIState.Idle;
            // Audio still queued is dropped.
            session.AudioEvents.Clear();
            audioSendTask = session.AudioSendCompletion?.Task;
            webSocket = session.WebSocket;
            // Ownership of the socket passes to the background task; a later RetireSession on this
            // session finds null and does not dispose it again.
            session.WebSocket = null;
        }

        // In Stopping the completion message is already sent or on its way, and in Finalizing
        // Termination has arrived, so the socket is aborted without another message.
        if (priorState == TranscriptionAPIState.Stopping || priorState == TranscriptionAPIState.Finalizing) {
            _ = Task.Run(() => AbortDiscardedSession(webSocket));
        }
        else {
            _ = Task.Run(() => CleanupDiscardedSession(webSocket, audioSendTask, priorState));
        }
    }

    /// <summary>
    /// Dispose runs in finally even when Abort throws; Abort's failure is logged only at debug
    /// level.
    /// </summary>
    private static void AbortDiscardedSession(IWebSocketClient? webSocket)
    {
        try {
            webSocket?.Abort();
        }
        catch (Exception ex) {
            LoggingService.Instance.Debug("Could not abort discarded transcription session.", ex);
        }
        finally {
            webSocket?.Dispose();
        }
    }

    /// <summary>
    /// Callers often already hold SyncObject; lock is reentrant for the same thread, so the nested
    /// lock does not block.
    /// </summary>
    private bool CanSendAudio(TranscriptionSession session)
    {
        lock (SyncObject) {
            return IsActiveSession(session) && IsLive;
        }
    }

    /// <summary>
    /// Only Recording and Errored can raise the error flag here: Initializing is skipped because
    /// the socket may not be connected yet, and Idle, Stopping and Finalizing are shutdown states.
    /// It only ever sets true.
    /// </summary>
    private void CheckForConnectionError(TranscriptionSession session)
    {
        lock (SyncObject) {
            if (!IsActiveSession(session)) { return; }
            if (State == TranscriptionAPIState.Initializing) { return; }

            // We want to be explicit about when we transition to an error state.
            // The other states are when we are shutting down, which is also to be ignored.
            if(State != TranscriptionAPIState.Idle && State != TranscriptionAPIState.Stopping && State != TranscriptionAPIState.Finalizing) {
                if (session.WebSocket?.State != WebSocketState.Open) { ConnectionErrored = true; }
            }
        }
    }

    /// <summary>
    /// Details are logged only for terminal socket states; a socket still connecting or in
    /// CloseSent just returns false.
    /// </summary>
    private bool CheckIfSocketIsOpen(TranscriptionSession session)
    {
        lock (SyncObject) {
            if (!IsActiveSession(session)) { return false; }

            var isConnected = session.WebSocket?.State == WebSocketState.Open;
            if (!isConnected && session.WebSocket is {
                State:
                WebSocketState.Closed or
                WebSocketState.CloseReceived or
                WebSocketState.Aborted
            }) {
                LoggingService.Instance.Debug($"Connection not open. State:{session.WebSocket!.State}, Close Status:{session.WebSocket!.CloseStatus}, Close Desc:{session.WebSocket!.CloseStatusDescription}");
            }
            return isConnected;
        }
    }

    /// <summary>
    /// One deadline covers both waits: with a 2 s window and a pending send that takes 1.5 s, the
    /// completion message gets the remaining 0.5 s. If the send does not finish in time, no
    /// completion message is sent, since it would overlap that send.
    /// </summary>
    private async Task CleanupDiscardedSession(IWebSocketClient? webSocket, Task? audioSendTask, TranscriptionAPIState priorState)
    {
        if (webSocket == null) { return; }

        try {
            if (webSocket.State != WebSocketState.Open) { return; }

            var deadline = DateTime.UtcNow + discardCleanupTimeout;
            var cleanupCompleted = audioSendTask == null || await CompleteWithinDiscardCleanupWindow(audioSendTask, deadline);
            if (!cleanupCompleted) { return; }

            // An Errored session gets no completion message; its socket is only aborted.
            if (priorState != TranscriptionAPIState.Errored) {
                await CompleteWithinDiscardCleanupWindow(
                    webSocket.SendAsync(EncodeJSON(new TranscriptionCompleted().Serialize(false)), WebSocketMessageType.Text, true),
                    deadline);
            }
        }
        catch (Exception ex) {
            LoggingService.Instance.Debug("Could not gracefully terminate discarded transcription session.", ex);
        }
        finally {
            AbortDiscardedSession(webSocket);
        }
    }

    /// <summary>
    /// Returns true when the task finishes before the deadline, rethrowing any exception it ended
    /// with; returns false on timeout and leaves the task running.
    /// </summary>
    private static async Task<bool> CompleteWithinDiscardCleanupWindow(Task task, DateTime deadline)
    {
        if (task.IsCompleted) {
            // Awaiting the finished task surfaces its exception to the caller's catch.
            await task;
            return true;
        }

        var timeRemaining = deadline - DateTime.UtcNow;
        if (timeRemaining <= TimeSpan.Zero) { return false; }
        if (await Task.WhenAny(task, Task.Delay(timeRemaining)) != task) { return false; }

        await task;
        return true;
    }

    private static ArraySegment<byte> EncodeJSON(string json) => new(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Reads 4,096-byte fragments until EndOfMessage; a 5,000-byte message arrives as 4,096 and
    /// then 904 bytes. It returns an empty string when the socket is not open, a close frame
    /// arrives or the receive fails.
    /// </summary>
    private async Task<string> GetMessage(TranscriptionSession session)
    {
        try {
            var buffer = new byte[MaximumBufferSize];
            var messageBytes = new List<byte>();
            WebSocketReceiveResult receiveResult;
            IWebSocketClient webSocket;
            string message;

            // Receive complete message in segments.
            do {
                lock (SyncObject) {
                    // The socket reference is taken under the lock, but the receive is awaited
                    // outside it so senders and Cancel are not blocked.
                    if (!CheckIfSocketIsOpen(session)) {
                        break;
                    }
                    webSocket = session.WebSocket!;
                }
                receiveResult = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer));

                // Log closure reasons, but continue on to return enough to shut down gracefully.
                if (receiveResult.CloseStatus != null) {
                    // A normal closure while the session is closing or retired is expected and
                    // logged at debug level; any other close is an error.
                    if(receiveResult.CloseStatus == WebSocketCloseStatus.NormalClosure && IsClosing(session)) {
                        LoggingService.Instance.Debug($"{receiveResult.CloseStatus}: {receiveResult.CloseStatusDescription}");
                    }
                    else {
                        LoggingService.Instance.Error($"{receiveResult.CloseStatus}: {receiveResult.CloseStatusDescription}");
                    }
                    break;
                }

                if (receiveResult.Count > 0) { messageBytes.AddRange(buffer.Take(receiveResult.Count)); }
            } while (!receiveResult.EndOfMessage);

            // Convert the message
            message = Encoding.UTF8.GetString(messageBytes.ToArray());
            if (!string.IsNullOrEmpty(message)) {
                LoggingService.Instance.Debug("Received message: " + message);
            }

            return message;
        }
        catch (Exception ex) {
            // Once the session is retired its socket is aborted, so a failing receive is expected
            // and does not raise the error flag.
            if (IsRetired(session)) {
                LoggingService.Instance.Debug("Transcription session was discarded while receiving.", ex);
                return string.Empty;
            }
            LoggingService.Instance.Error("An error occurred receiving a message.", ex);
            CheckForConnectionError(session);
        }

        return string.Empty;
    }

    private void InitializeReceiverTask(TranscriptionSession session)
    {
        // Sessions are new on each start, so this normally sets the timestamp once per session.
        if (!session.StartTimestamp.HasValue) { session.StartTimestamp = SystemService.Instance.CurrentTimestamp; }

        _ = Task.Run(async () => {
            LoggingService.Instance.Debug("Started listening for messages.");
            var hasMoreMessages = false;
            lock (SyncObject) {
                hasMoreMessages = IsActiveSession(session) && IsLive;
            }

            while (hasMoreMessages) {
                var data = await GetMessage(session);
                TranscriptionResponse? response = null;
                // An empty string means nothing usable was received, so that pass only rechecks
                // the connection.
                if (!string.IsNullOrEmpty(data) && session.StartTimestamp.HasValue) {
                    response = data.Deserialize<TranscriptionResponse?>();
                    // Termination is recorded even for a retired session, so a StopTranscription
                    // waiting on it can move on.
                    if (response?.MessageType == MessageType.Termination) { session.TerminationReceived.TrySetResult(); }
                    bool isActive;
                    lock (SyncObject) {
                        isActive = IsActiveSession(session);
                    }
                    // The start timestamp and audio session ID travel with each transcript so
                    // listeners can match it to its recording. Only turns carry words.
                    if(isActive && response?.MessageType == MessageType.Turn) { EventAggregator.Instance.Publish(new TranscriptionReceivedEvent(response!, session.StartTimestamp!.Value, session.AudioSessionID)); };
                }

                // Runs after every receive, including empty ones, so a dropped socket during
                // Recording raises the error flag.
                CheckForConnectionError(session);

                lock (SyncObject) {
                    // The loop ends when the session is retired, the state leaves Recording and
                    // Stopping, or the socket is no longer open.
                    hasMoreMessages = IsActiveSession(session) && IsLive && session.WebSocket?.State == WebSocketState.Open;
                    // Once stopping, with no audio queued and the server's Termination received, the
                    // receiver exits and moves the state to Finalizing, which lets Cancel abort
                    // instead of cleaning up gracefully.
                    if (IsActiveSession(session) && session.AudioEvents.Count == 0 && State == TranscriptionAPIState.Stopping && session.TerminationReceived.Task.IsCompleted) {
                        hasMoreMessages = false;
                        State = TranscriptionAPIState.Finalizing;
                    }
                }
            }

            LoggingService.Instance.Debug("Stopped listening for messages.");
        });
    }

    /// <summary>
    /// Compares by reference, so a later session with the same audio session ID still counts as
    /// different.
    /// </summary>
    private bool IsActiveSession(TranscriptionSession session)
    {
        return ReferenceEquals(ActiveSession, session);
    }

    /// <summary>
    /// Used only to pick the log level for a close frame.
    /// </summary>
    private bool IsClosing(TranscriptionSession session)
    {
        lock (SyncObject) {
            return !IsActiveSession(session) || State == TranscriptionAPIState.Stopping || State == TranscriptionAPIState.Finalizing;
        }
    }

    private bool IsRetired(TranscriptionSession session)
    {
        lock (SyncObject) {
            return !IsActiveSession(session);
        }
    }

    /// <summary>
    /// Buffers for other audio sessions are ignored. In Recording or Initializing the buffer is
    /// queued; in Stopping nothing new is queued, but what is already queued is still flushed. With
    /// 1,280-byte buffers, the third event brings the queue to 3,840 bytes, which reaches the
    /// 3,200-byte target, and all three go out together.
    /// </summary>
    private async void OnAudioCaptureEvent(AudioCaptureEvent args)
    {
        TranscriptionSession? session;
        TaskCompletionSource<bool>? sendCompletion = null;
        byte[]? data = null;

        lock (SyncObject) {
            session = ActiveSession;
            if (session == null) { return; }
            if (session.AudioSessionID != args.SessionID) { return; }

            CheckForConnectionError(session);

            // During Initializing the socket must already be open for a buffer to be queued;
            // buffers that arrive before ConnectAsync completes are dropped.
            if (!((State == TranscriptionAPIState.Recording || State == TranscriptionAPIState.Initializing || State == TranscriptionAPIState.Stopping) && CheckIfSocketIsOpen(session))) { return; }

            // If we are stopping, we just want to make sure we send the rest of the buffers we have, not queue new ones up.
            if(State == TranscriptionAPIState.Recording || State == TranscriptionAPIState.Initializing) {
                session.AudioEvents.Add(args);
            }

            // Check whether we have queued up enough to send more efficiently
            if (session.AudioEvents.Sum(e => e.Buffer.Length) < TargetChunkInBytes || session.IsSending) { return; }
            // CanSendAudio is false during Initializing, so audio queued there waits for the first
            // capture event after Recording begins.
            if (ConnectionErrored.GetValueOrDefault() || !CanSendAudio(session)) { return; }

            // The flag and completion are set under the same lock as the dequeue, so a concurrent
            // capture event cannot start a second send.
            session.IsSending = true;
            sendCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            session.AudioSendCompletion = sendCompletion;

            // Combine buffers
            var temp = new List<byte>();
            for (var i = 0; (i < MaximumBuffersForSendingTranscription && session.AudioEvents.Count > 0); i++) {
                temp.AddRange(session.AudioEvents[0].Buffer);
                session.AudioEvents.RemoveAt(0);
            }

            data = temp.ToArray();
        }

        // And finally send
        await SendAudioData(session, data!, sendCompletion);
    }

    /// <summary>
    /// State is reset only when this session is still active, so retiring a stale session never
    /// clobbers a newer one. The queue and socket are always detached.
    /// </summary>
    private void RetireSession(TranscriptionSession? session, bool disposeSocket)
    {
        if (session == null) { return; }

        IWebSocketClient? webSocket;
        lock (SyncObject) {
            if (IsActiveSession(session)) {
                ActiveSession = null;
                State = TranscriptionAPIState.Idle;
            }
            session.AudioEvents.Clear();
            session.IsSending = false;
            webSocket = session.WebSocket;
            session.WebSocket = null;
        }

        if (disposeSocket) {
            webSocket?.Dispose();
        }
    }

    private async Task SendAudioData(TranscriptionSession session, byte[] buffer, TaskCompletionSource<bool>? sendCompletion)
    {
        try {
            IWebSocketClient? webSocket = null;
            lock (SyncObject) {
                // Checked again because Cancel or a connection failure may have come between the
                // dequeue and this send; if the checks fail, the buffer is dropped.
                if (!ConnectionErrored.GetValueOrDefault() && CanSendAudio(session) && CheckIfSocketIsOpen(session)) {
                    webSocket = session.WebSocket;
                }
            }

            if (webSocket != null) {
                await webSocket.SendAsync(buffer, WebSocketMessageType.Binary, true);
            }
        }
        catch (Exception ex) {
            if (IsRetired(session)) {
                LoggingService.Instance.Debug("Transcription session was discarded while sending audio.", ex);
                return;
            }
            LoggingService.Instance.Error("Error occurred during sending PCM buffer for Transcription.", ex);

            // We are technically in an error state now. Handle appropriate bits before moving this out of the background task.
            lock (SyncObject) {
                // Only the active session moves to Errored; a replaced session leaves the new
                // session's state alone.
                if (IsActiveSession(session)) { State = TranscriptionAPIState.Errored; }
                CheckForConnectionError(session);
            }
        }
        finally {
            // Completed before IsSending is cleared, so Cancel's cleanup and StopTranscription's
            // wait can proceed.
            sendCompletion?.TrySetResult(true);
            lock (SyncObject) {
                if (IsActiveSession(session)) {
                    session.IsSending = false;
                    // Cleared only when it still points to this send's completion, so a newer one
                    // is never erased.
                    if (ReferenceEquals(session.AudioSendCompletion, sendCompletion)) {
                        session.AudioSendCompletion = null;
                    }
                }
            }
        }
    }

    /// <summary> Starts transcription for the specified audio session. </summary>
    public async Task StartTranscription(Guid audioSessionID)
    {
        // Only an Idle service starts; calls in any other state return at once.
        TranscriptionSession session;
        lock (SyncObject) {
            if (State != TranscriptionAPIState.Idle) { return; }
            State = TranscriptionAPIState.Initializing;
            // Kept for RestartTranscription, which reconnects the same audio session.
            LastAudioSessionID = audioSessionID;
            session = new TranscriptionSession { AudioSessionID = audioSessionID };
            ActiveSession = session;
        }

        try {
            var apiToken = await ApplicationManager.ScribeWebAPIService?.FetchAssemblyAiToken()!;
            if(apiToken.IsSuccessful) {
                ApiKey = apiToken.Value.Token;
            }

            // Cancel may have run during the token fetch; in that case nothing more is done.
            if (!IsActiveSession(session)) { return; }
            if (!IsTokenAvailable) {
                LoggingService.Instance.Error("Unable to retrieve Token for Transcription.");
                lock (SyncObject) {
                    if (IsActiveSession(session)) { ConnectionErrored = true; }
                }
                RetireSession(session, disposeSocket: true);
                return;
            }

            var url = new Uri(TranscriptionUrl);
            LoggingService.Instance.Debug("Initiating Web Socket for Transcription.");
            var webSocket = CreateWebSocket();
            // The socket is attached before connecting, so a Cancel during ConnectAsync can find
            // it and abort it.
            lock (SyncObject) {
                if (!IsActiveSession(session)) {
                    webSocket.Dispose();
                    return;
                }
                session.WebSocket = webSocket;
            }
            await webSocket.ConnectAsync(url);

            if (!IsActiveSession(session)) { return; }

            // Now we're ready
            lock (SyncObject) {
                if (!IsActiveSession(session)) { return; }
                // From Recording, queued audio is sent on the next capture event and the receiver
                // starts reading.
                State = TranscriptionAPIState.Recording;
            }
            LoggingService.Instance.Debug("Web socket for Transcription is ready.");
            InitializeReceiverTask(session);
        } catch (Exception ex) {
            if (IsRetired(session)) {
                LoggingService.Instance.Debug("Transcription session was discarded while connecting.", ex);
                return;
            }
            LoggingService.Instance.Error("Error initializing Web Socket for Transcription.", ex);
            lock (SyncObject) {
                if (IsActiveSession(session)) { ConnectionErrored = true; }
            }
            RetireSession(session, disposeSocket: true);
        }
        finally {
            lock (SyncObject) {
                // On success State is Recording, so this sets false. A failed start already set
                // true and then retired the session, so this assignment is skipped.
                if (IsActiveSession(session)) { ConnectionErrored = State == TranscriptionAPIState.Idle; }
            }
        }
    }

    /// <summary>
    /// With isImmediate the session is dropped through Cancel with no wait for final turns;
    /// otherwise the stream ends gracefully.
    /// </summary>
    public async Task StopTranscription(bool isImmediate = false)
    {
        if (isImmediate) {
            Cancel();
            return;
        }

        TranscriptionSession? session = null;
        try {
            lock (SyncObject) {
                // Repeated stop calls return here without touching the session.
                if (State == TranscriptionAPIState.Idle || State == TranscriptionAPIState.Stopping || State == TranscriptionAPIState.Finalizing) { return; }
            }

            LoggingService.Instance.Debug("Closing Web Socket for Transcription.");
            IWebSocketClient? webSocket;
            lock (SyncObject) {
                session = ActiveSession;
                if (session == null) { return; }
                State = TranscriptionAPIState.Stopping;
                webSocket = session.WebSocket;
            }
            // When the socket is not open, the finally still retires the session and returns the
            // service to Idle.
            if (webSocket?.State != WebSocketState.Open) { return; }

            // A WebSocket allows only one send at a time, so any audio send in flight is awaited
            // first; marking the session as sending keeps later capture events from starting
            // another send after the completion message.
            while (true) {
                Task? pendingSend;
                lock (SyncObject) {
                    if (!IsActiveSession(session)) { return; }
                    if (!session.IsSending) {
                        session.IsSending = true;
                        break;
                    }
                    pendingSend = session.AudioSendCompletion?.Task;
                }
                // With no completion task to await, it yields and checks again, letting the
                // sender's finally clear the flag.
                if (pendingSend != null && !pendingSend.IsCompleted) { await pendingSend; }
                else { await Task.Yield(); }
            }

            // Closure
            await webSocket.SendAsync(EncodeJSON(new TranscriptionCompleted().Serialize(false)), WebSocketMessageType.Text, true);
            // The completion message goes first, so the server is told the stream has ended; its
            // last turns and Termination are awaited, within the cleanup window, before the
            // socket is closed.
            await Task.WhenAny(session.TerminationReceived.Task, Task.Delay(discardCleanupTimeout));
            // Runs after Termination arrives or the window ends, whichever comes first; WhenAny
            // does not throw on timeout.
            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "");
            LoggingService.Instance.Debug("Closed Web socket for Transcription.");
        }
        catch (Exception ex) {
            if (IsRetired(session)) {
                LoggingService.Instance.Debug("Transcription session was discarded while closing.", ex);
                return;
            }
            LoggingService.Instance.Error("Error closing Web Socket for Transcription.", ex);
        }
        finally {
            // Runs on every path, including early returns after Stopping was set. If Cancel
            // already retired the session, this finds it inactive and its socket already detached.
            RetireSession(session, disposeSocket: true);
        }
    }
    /// <summary>
    /// Cancels the current session and starts a new one for the last audio session ID.
    /// </summary>
    public async Task RestartTranscription()
    {
        var audioSessionID = new Guid();
        try {
            LoggingService.Instance.Debug("Restarting Transcription Service.");

            lock (SyncObject) {
                audioSessionID = LastAudioSessionID;
            }
            Cancel();
            lock (SyncObject) {
                // Written straight to the field, skipping the setter and its event; since the
                // setter ignores unchanged values, null makes sure the next start's true or false
                // is published.
                connectionErrored = null;
            }
        }
        catch (Exception ex) {
            LoggingService.Instance.Error("Error restarting Transcription Service.", ex);
        }

        // Runs even if the cancel step threw; StartTranscription proceeds only from Idle, which
        // Cancel has just set when a session existed.
        await StartTranscription(audioSessionID);
    }

    #endregion
}
