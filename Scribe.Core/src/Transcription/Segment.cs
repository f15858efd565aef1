using System.Text.Json.Serialization;
using Scribe.Core.Audio;

namespace Scribe.Core.Transcription;

public sealed record TranscriptSegment(long Id, AudioChannel Channel, double Start, double End, string Text)
{
    /// <summary>
    /// The channel is written to JSON by name, not by number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AudioChannel Channel { get; init; } = Channel;
    public double Start { get; init; } = Start;
    public double End { get; init; } = End;
    public string Text { get; init; } = Text;
    /// <summary>
    /// Words are left out of JSON, so a deserialised segment has an empty list.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<TranscribedWord> Words { get; init; } = [];

    /// <summary>
    /// The user's configured name for the microphone; everything else is labelled "Them".
    /// </summary>
    public string Speaker(string userName) => Channel == AudioChannel.Microphone ? userName : "Them";

    public string Stamp
    {
        get
        {
            var t = TimeSpan.FromSeconds(Start);
            // The hour appears only from 3,600 s on. For example, 75 s gives "01:15" and 3,725 s
            // gives "1:02:05".
            return t.ToString(Start >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
        }
    }

    public string ToLine(string userName) => $"[{Stamp}] {Speaker(userName)}: {Text}";

    /// <summary>
    /// chunkStart is in seconds on the session timeline. A word at 0.4 s in a chunk starting at
    /// 12.0 becomes 12.4.
    /// </summary>
    public static TranscriptSegment From(long id, AudioChannel channel, double chunkStart, double chunkEnd, TranscriptionResult r)
        => new(id, channel, chunkStart, chunkEnd, r.Text)
        {
            // Words are relative to the chunk the recogniser saw; the writer and every later
            // consumer want them on the session timeline, like Start and End.
            Words = r.Words.Select(w => w with { Start = w.Start + chunkStart, End = w.End + chunkStart }).ToList(),
        };
}

/// <summary>Formatting is a pure function of the segments plus the user's name.</summary>
public static class TranscriptFormat
{
    public static string ToText(IEnumerable<TranscriptSegment> segments, string userName)
        => string.Join('\n', segments.OrderBy(s => s.Start).Select(s => s.ToLine(userName)));
}
