using System.Text.Json;
using System.Text.Json.Serialization;
using Scribe.Core.Transcription;

namespace Scribe.Core.Meetings;

/// <summary>The small header stored as <c>meeting.json</c> next to the transcript.</summary>
public sealed class MeetingInfo
{
    public string Title { get; set; } = "";

    /// <summary>The note template used for this meeting's document.</summary>
    public string Template { get; set; } = "General";
    public DateTime Started { get; set; }
    public DateTime? Ended { get; set; }

    /// <summary>The application that was holding the microphone, as named by the detector.</summary>
    public string? App { get; set; }

    /// <summary>The transcription engine used for this meeting.</summary>
    public string? Engine { get; set; }

    public string? SummaryModel { get; set; }
}

/// <summary>
/// One meeting on disk: a folder holding meeting.json, transcript.jsonl, transcript.md,
/// notes.md, summary.md, and the two recorded tracks — audio-me (your microphone) and
/// audio-them (the other side) — which can be compressed to Opus, so a folder is a record you
/// can replay and re-transcribe later without re-recording.
/// </summary>
public sealed class Meeting
{
    static readonly JsonSerializerOptions Json = new()
    { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    static readonly JsonSerializerOptions JsonLine = new()
    { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Only the transcript writers take this lock. Notes, Summary and SaveInfo write without it.
    /// </summary>
    readonly Lock _gate = new();   // one writer per meeting folder, however many segments are finalising at once

    Meeting(string folder, MeetingInfo info)
    {
        Folder = folder;
        Info = info;
    }

    public string Folder { get; }
    public MeetingInfo Info { get; }
    public string TranscriptJsonl => Path.Combine(Folder, "transcript.jsonl");
    public string TranscriptMd => Path.Combine(Folder, "transcript.md");
    public string NotesMd => Path.Combine(Folder, "notes.md");
    public string SummaryMd => Path.Combine(Folder, "summary.md");
    public string MeWav => Path.Combine(Folder, "audio-me.wav");
    public string ThemWav => Path.Combine(Folder, "audio-them.wav");

    /// <summary>The recorded track of each side: .ogg if this meeting has been compressed, .wav if not.</summary>
    public string? MeAudio => Existing("audio-me");
    public string? ThemAudio => Existing("audio-them");

    string? Existing(string stem) =>
        new[] { ".ogg", ".wav" }.Select(e => Path.Combine(Folder, stem + e))
                                .FirstOrDefault(File.Exists);

    /// <summary>Compress both tracks to Opus.</summary>
    public void CompressAudio()
    {
        Audio.AudioFile.TryCompressToOpus(MeWav);
        Audio.AudioFile.TryCompressToOpus(ThemWav);
    }

    // ── create / open ─────────────────────────────────────────────────────────────────────────

    public static Meeting Create(string root, string title, string? app, DateTime? started = null)
    {
        var when = started ?? DateTime.Now;
        // Characters that cannot appear in a file name become '_', so the folder name can always
        // be created from any title.
        var safe = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // Trimming again after the cut removes a space that lands at the new end.
        if (safe.Length > 60) safe = safe[..60].Trim();

        // If the title is empty, the outer Trim drops the trailing space, leaving a folder named
        // by time only, such as "2024-01-05 0930".
        var folder = Path.Combine(root, $"{when:yyyy-MM-dd HHmm} {safe}".Trim());
        var n = 2;
        // Two meetings started in the same minute with the same title get " (2)", " (3)" and so
        // on.
        while (Directory.Exists(folder))                       // never merge two meetings together
            folder = Path.Combine(root, $"{when:yyyy-MM-dd HHmm} {safe} ({n++})");

        Directory.CreateDirectory(folder);
        var info = new MeetingInfo { Title = title, Started = when, App = app };
        var m = new Meeting(folder, info);
        m.SaveInfo();
        return m;
    }

    public static Meeting? Open(string folder)
    {
        var header = Path.Combine(folder, "meeting.json");
        if (!File.Exists(header)) return null;
        // A corrupt meeting.json returns null here, so List skips a single bad folder.
        MeetingInfo? info;
        try { info = JsonSerializer.Deserialize<MeetingInfo>(File.ReadAllText(header), Json); }
        catch (JsonException) { return null; }
        return info is null ? null : new Meeting(folder, info);
    }

    /// <summary>Every meeting under <paramref name="root"/>, newest first.</summary>
    public static IReadOnlyList<Meeting> List(string root)
    {
        if (!Directory.Exists(root)) return [];
        return Directory.EnumerateDirectories(root)
            .Select(Open).OfType<Meeting>()
            .OrderByDescending(m => m.Info.Started)
            .ToList();
    }

    // ── writing ───────────────────────────────────────────────────────────────────────────────

    public void SaveInfo() =>
        File.WriteAllText(Path.Combine(Folder, "meeting.json"), JsonSerializer.Serialize(Info, Json));

    /// <summary>Append one segment. Called per segment so a crash loses at most the current one.</summary>
    public void AppendSegment(TranscriptSegment s)
    {
        using var _ = _gate.EnterScope();
        // Each record is written as one line, so a crash can only cut the last line short, and
        // LoadTranscript skips that line.
        File.AppendAllText(TranscriptJsonl, JsonSerializer.Serialize(s, JsonLine) + '\n');
    }

    /// <summary>Rewrite both transcript files from the segment list.</summary>
    public void SaveTranscript(IEnumerable<TranscriptSegment> segments, string userName)
    {
        // The segments are ordered before the lock is taken, so sorting a large list does not hold
        // the writer lock.
        var ordered = segments.OrderBy(s => s.Start).ToList();
        using var _ = _gate.EnterScope();
        // This replaces the appended history with one record per segment as given; any duplicate
        // ids in the input are all written.
        File.WriteAllLines(TranscriptJsonl, ordered.Select(s => JsonSerializer.Serialize(s, JsonLine)));
        File.WriteAllText(TranscriptMd, $"# {Info.Title}\n\n{Info.Started:yyyy-MM-dd HH:mm}\n\n" +
            string.Join("\n\n", ordered.Select(s => s.ToLine(userName))) + '\n');
    }

    // ── reading ───────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Load segments, **deduplicating by id and keeping the last record seen** (later passes
    /// replace earlier passes of the same span). A naive JSONL load keeps both passes and
    /// duplicates every phrase.
    /// </summary>
    public IReadOnlyList<TranscriptSegment> LoadTranscript()
    {
        if (!File.Exists(TranscriptJsonl)) return [];
        var byId = new Dictionary<long, TranscriptSegment>();
        foreach (var line in File.ReadLines(TranscriptJsonl))
        {
            if (line.Length == 0) continue;
            TranscriptSegment? s;
            try { s = JsonSerializer.Deserialize<TranscriptSegment>(line, JsonLine); }
            catch (JsonException) { continue; }                 // a line cut short by a crash
            // Because the last record wins, a later pass appended for the same span replaces the
            // earlier one, whatever its Start.
            if (s is not null) byId[s.Id] = s;                 // last record for an id wins
        }
        // Ordering by Start restores time order after the dictionary has collapsed the repeated
        // ids.
        return [.. byId.Values.OrderBy(s => s.Start)];
    }

    // ── notes (the user's own text, and the model's separately) ───────────────────────────────

    public string Notes
    {
        get => File.Exists(NotesMd) ? File.ReadAllText(NotesMd) : "";
        set => File.WriteAllText(NotesMd, value);
    }

    /// <summary>Model-written, kept apart from <see cref="Notes"/> so a regeneration never overwrites the user's text.</summary>
    public string Summary
    {
        get => File.Exists(SummaryMd) ? File.ReadAllText(SummaryMd) : "";
        set => File.WriteAllText(SummaryMd, value);
    }

    public override string ToString() => $"{Info.Started:yyyy-MM-dd HH:mm}  {Info.Title}";
}
