// Stand-in back end: the streaming-transcription socket. It takes 16-bit mono PCM, finds the
// voiced stretches by their loudness and reports each as a word with its timing; a pause ends a
// turn. No speech model can be had here, so a word's text names the sound's length.

using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ScribeBackend;

public sealed partial class Backend
{
    private const int FrameMilliseconds = 50;
    private const int TurnPauseMilliseconds = 700;
    private const double VoicedLevel = 500;

    private async Task TranscribeAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }

        var query = context.Request.Query;
        using var socket = await context.WebSockets.AcceptWebSocketAsync();

        if (!State.TranscriptionTokens.TryRemove((string?)query["token"] ?? string.Empty, out var expires) || expires < DateTime.UtcNow)
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Invalid or expired temporary token", CancellationToken.None);
            return;
        }

        var started = DateTime.UtcNow;
        var sampleRate = int.TryParse(query["sample_rate"], out var rate) ? rate : 16000;
        var isFormatting = query["format_turns"] == "true";
        var session = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["sample_rate"] = sampleRate, ["format_turns"] = isFormatting, ["speech_model"] = (string?)query["speech_model"], ["bytes_received"] = 0, ["turns"] = new JsonArray(), ["terminated"] = false };
        State.TranscriptionSessions.Enqueue(session);

        var frameBytes = sampleRate * 2 * FrameMilliseconds / 1000;
        var pending = new List<byte>();
        var words = new JsonArray();
        long position = 0;
        long bytesReceived = 0;
        long? voiceStart = null;
        long lastVoice = 0;
        var turnOrder = 0;

        Task Send(JsonObject message) => socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

        async Task EndTurn()
        {
            if (words.Count == 0)
            {
                return;
            }

            var transcript = string.Join(" ", words.Select(i => (string)i!["text"]!));
            var formatted = isFormatting ? char.ToUpperInvariant(transcript[0]) + transcript[1..] + "." : transcript;
            session["turns"]!.AsArray().Add(formatted);
            await Send(Turn(turnOrder++, words, formatted, true, isFormatting));
            words = [];
        }

        await Send(new JsonObject { ["type"] = "Begin", ["id"] = (string?)session["id"], ["expires_at"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });

        var buffer = new byte[8192];

        while (socket.State == WebSocketState.Open)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                break;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                if ((string?)JsonNode.Parse(message.ToArray())?["type"] != "Terminate")
                {
                    continue;
                }

                if (voiceStart != null)
                {
                    words.Add(Word(voiceStart.Value, lastVoice + FrameMilliseconds));
                }

                await EndTurn();
                session["terminated"] = true;
                await Send(new JsonObject { ["type"] = "Termination", ["audio_duration_seconds"] = position / 1000, ["session_duration_seconds"] = (long)(DateTime.UtcNow - started).TotalSeconds });
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                break;
            }

            bytesReceived += message.Length;
            session["bytes_received"] = bytesReceived;
            pending.AddRange(message.ToArray());

            // Each 50 ms frame is voiced or silent; a silent frame closes a word, a long pause a turn.
            while (pending.Count >= frameBytes)
            {
                var frame = pending.GetRange(0, frameBytes).ToArray();
                pending.RemoveRange(0, frameBytes);
                var level = Math.Sqrt(Enumerable.Range(0, frame.Length / 2).Average(i => Math.Pow(BitConverter.ToInt16(frame, i * 2), 2)));

                if (level >= VoicedLevel)
                {
                    voiceStart ??= position;
                    lastVoice = position;
                }
                else if (voiceStart != null)
                {
                    words.Add(Word(voiceStart.Value, position));
                    voiceStart = null;
                    await Send(Turn(turnOrder, words, string.Join(" ", words.Select(i => (string)i!["text"]!)), false, false));
                }
                else if (words.Count > 0 && position - lastVoice >= TurnPauseMilliseconds)
                {
                    await EndTurn();
                }

                position += FrameMilliseconds;
            }
        }
    }

    private static JsonObject Turn(int order, JsonArray words, string transcript, bool isEnd, bool isFormatted) => new()
    {
        ["type"] = "Turn",
        ["turn_order"] = order,
        ["turn_is_formatted"] = isFormatted,
        ["end_of_turn"] = isEnd,
        ["end_of_turn_confidence"] = isEnd ? 0.9 : 0.1,
        ["transcript"] = transcript,
        ["utterance"] = isEnd ? transcript : string.Empty,
        ["words"] = words.DeepClone()
    };

    private static JsonObject Word(long start, long end) => new()
    {
        ["start"] = start,
        ["end"] = end,
        ["text"] = $"sound{end - start}ms",
        ["confidence"] = 0.9,
        ["word_is_final"] = true
    };
}
