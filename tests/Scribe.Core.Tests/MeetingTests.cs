using Scribe.Core.Audio;
using Scribe.Core.Meetings;
using Scribe.Core.Transcription;
using Xunit;

namespace Scribe.Core.Tests;

public class MeetingTests
{
    private static TranscriptSegment Segment(long id, AudioChannel channel, double start, string text) =>
        new(id, channel, start, start + 2, text);

    [Fact]
    public void MeetingFolderKeepsTranscriptNotesAndSummary()
    {
        var root = TestEnv.NewFolder("store");
        var when = new DateTime(2025, 3, 4, 9, 30, 0);
        var meeting = Meeting.Create(root, "Budget: Q2?", "Teams", when);
        var again = Meeting.Create(root, "Budget: Q2?", null, when);
        var older = Meeting.Create(root, "Kick-off", null, when.AddDays(-1));

        meeting.AppendSegment(Segment(1, AudioChannel.Microphone, 0, "We start with the numbers."));
        meeting.AppendSegment(Segment(2, AudioChannel.System, 3, "Fine by me"));
        // A later pass over the same span replaces the earlier record with the same id.
        meeting.AppendSegment(Segment(2, AudioChannel.System, 3, "Fine by me, go ahead."));
        File.AppendAllText(meeting.TranscriptJsonl, "{\"Id\":3,\"Chan"); // cut short by a crash
        meeting.Notes = "- ask about travel";
        meeting.Summary = "## Summary\nShort.";

        Assert.EndsWith(" (2)", again.Folder);
        var listed = Meeting.List(root);
        Assert.Equal(3, listed.Count);
        Assert.Equal(older.Folder, listed[^1].Folder);
        var reopened = Meeting.Open(meeting.Folder)!;
        Assert.Equal(("Budget: Q2?", "Teams", when), (reopened.Info.Title, reopened.Info.App, reopened.Info.Started));
        var transcript = reopened.LoadTranscript();
        Assert.Equal(["We start with the numbers.", "Fine by me, go ahead."], transcript.Select(s => s.Text));
        Assert.Equal("- ask about travel", reopened.Notes);
        Assert.Equal("## Summary\nShort.", reopened.Summary);

        reopened.SaveTranscript(transcript, "Alex");
        Assert.Equal("# Budget: Q2?\n\n2025-03-04 09:30\n\n[00:00] Alex: We start with the numbers.\n\n[00:03] Them: Fine by me, go ahead.\n",
                     File.ReadAllText(reopened.TranscriptMd));
        Assert.Equal(2, File.ReadAllLines(reopened.TranscriptJsonl).Length);
    }

    [Fact]
    public void OpenSkipsAFolderWithoutMeetingJson()
    {
        var root = TestEnv.NewFolder("store");
        Directory.CreateDirectory(Path.Combine(root, "not a meeting"));
        Directory.CreateDirectory(Path.Combine(root, "cut short"));
        File.WriteAllText(Path.Combine(root, "cut short", "meeting.json"), "{\"title\": \"Bud");

        Assert.Null(Meeting.Open(Path.Combine(root, "not a meeting")));
        Assert.Empty(Meeting.List(root));
        Assert.Empty(Meeting.List(Path.Combine(root, "missing")));
    }

    [Fact]
    public void CompressAudioTurnsBothTracksIntoOpusThatReadsBack()
    {
        var meeting = Meeting.Create(TestEnv.NewFolder("store"), "Call", null);
        var me = TestEnv.Speak("Can you hear me? Good, let us begin.");
        var them = TestEnv.Speak("Yes, loud and clear.");
        AudioFile.Write16kMono(meeting.MeWav, me);
        AudioFile.Write16kMono(meeting.ThemWav, them);

        meeting.CompressAudio();

        Assert.False(File.Exists(meeting.MeWav));
        Assert.EndsWith("audio-me.ogg", meeting.MeAudio);
        Assert.EndsWith("audio-them.ogg", meeting.ThemAudio);
        var back = AudioFile.ReadOggOpus(meeting.MeAudio!);
        Assert.Equal(0, back.FailedPackets);
        // Whole 20 ms frames, plus the encoder's look-ahead at the start.
        Assert.InRange(back.Samples.Length - me.Length, 0, 320 + 320);
        Assert.InRange(Rms(back.Samples) / Rms(me), 0.8, 1.2);
        // ffmpeg, a decoder of its own, trims the look-ahead and the padding by the stream's granule positions.
        var wav = Path.ChangeExtension(meeting.ThemAudio!, ".check.wav");
        TestEnv.Run("ffmpeg", "-v", "error", "-i", meeting.ThemAudio!, "-ar", "16000", wav);
        Assert.InRange(AudioFile.Read16kMono(wav).Length, them.Length - 16, them.Length + 16);
    }

    [Fact]
    public void CompressionKeepsTheWavWhenItCannotBeRead()
    {
        var folder = TestEnv.NewFolder("store");
        var wav = Path.Combine(folder, "audio-me.wav");
        File.WriteAllText(wav, "not audio");

        Assert.Null(AudioFile.TryCompressToOpus(wav));
        Assert.True(File.Exists(wav));
        Assert.False(File.Exists(Path.ChangeExtension(wav, ".ogg")));
        Assert.Null(AudioFile.TryCompressToOpus(Path.Combine(folder, "missing.wav")));
    }

    private static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));
}
