using Scribe.Core.Audio;
using Scribe.Core.Meetings;
using Scribe.Core.Remote;
using Scribe.Core.Transcription;
using Xunit;

namespace Scribe.Core.Tests;

public class ImportTests
{
    /// <summary>
    /// Each test builds its own client and disposes it with await using.
    /// </summary>
    private static RemoteTranscriber Server() => new(TestEnv.Url, TestEnv.Key);

    [Fact]
    public async Task AWavRecordingBecomesAVoiceNoteMeeting()
    {
        var settings = TestEnv.Settings();
        var wav = TestEnv.SpeakWav("Hi, it is Jo. Please call me back about the contract. Thanks.");
        var written = new DateTime(2025, 5, 6, 14, 15, 0);
        // The file's last-write time becomes the meeting's start time.
        File.SetLastWriteTime(wav, written);
        var progress = new List<string>();

        await using var transcriber = Server();
        var meeting = await AudioImport.ImportAsync(wav, transcriber, settings, new SyncProgress(progress));

        var seconds = AudioFile.Read16kMono(wav).Length / 16_000.0;
        Assert.Equal(settings.MeetingsRoot, Path.GetDirectoryName(meeting.Folder));
        Assert.True(File.Exists(Path.Combine(meeting.Folder, "source.wav")));
        var info = Meeting.Open(meeting.Folder)!.Info;
        // The title comes from the file name, speech.wav, without its extension.
        Assert.Equal(("speech", "Voice note", "Voice note", "stand-in energy detector on 127.0.0.1"), (info.Title, info.App, info.Template, info.Engine));
        Assert.Equal(written, info.Started);
        // End minus start must equal the audio length to within 0.01 s.
        Assert.Equal(seconds, (info.Ended!.Value - written).TotalSeconds, 2);
        var segments = meeting.LoadTranscript();
        Assert.NotEmpty(segments);
        // An imported recording counts as the far side, so every line is on the System channel and
        // labelled "Them".
        Assert.All(segments, s => Assert.Equal(AudioChannel.System, s.Channel));
        // Ids run 1, 2, 3... with no gaps.
        Assert.Equal(Enumerable.Range(1, segments.Count).Select(i => (long)i), segments.Select(s => s.Id));
        Assert.Contains("] Them: ", File.ReadAllText(meeting.TranscriptMd));
        Assert.StartsWith("Transcribed ", progress[^1]);
    }

    [Fact]
    public async Task AnOggOpusVoiceNoteImportsToo()
    {
        var settings = TestEnv.Settings();
        var wav = TestEnv.SpeakWav("Quick reminder, the meeting moved to Thursday.");
        var ogg = Path.ChangeExtension(wav, ".ogg");
        // Encoded as Opus at 24 kbit/s.
        TestEnv.Run("ffmpeg", "-v", "error", "-i", wav, "-c:a", "libopus", "-b:a", "24k", ogg);

        await using var transcriber = Server();
        var meeting = await AudioImport.ImportAsync(ogg, transcriber, settings);

        Assert.True(File.Exists(Path.Combine(meeting.Folder, "source.ogg")));
        Assert.NotEmpty(meeting.LoadTranscript());
        Assert.True(AudioImport.IsSupported(ogg));
        Assert.False(AudioImport.IsSupported(Path.ChangeExtension(wav, ".txt")));
    }

    [Fact]
    public async Task AWavImportsWithTheVozEngine()
    {
        var settings = TestEnv.Settings();
        settings.Engine = TranscriptionEngine.Voz;
        var speech = TestEnv.Speak("The quarterly figures are ready for review.");
        var wav = Path.Combine(TestEnv.NewFolder("audio"), "memo.wav");
        // 2 s of silence before the speech and 1 s after it.
        AudioFile.Write16kMono(wav, [.. new float[32_000], .. speech, .. new float[16_000]]);

        Assert.True(TranscriberFactory.IsInstalled(TranscriptionEngine.Voz, settings));
        await using var transcriber = TranscriberFactory.Create(settings);
        var meeting = await AudioImport.ImportAsync(wav, transcriber, settings);

        var segments = meeting.LoadTranscript();
        Assert.StartsWith("Voz ", Meeting.Open(meeting.Folder)!.Info.Engine);
        Assert.NotEmpty(segments);
        // 1.4 s leaves room for pre-roll before the speech, which starts at 2 s.
        Assert.All(segments, s => Assert.InRange(s.Start, 1.4, 2 + speech.Length / 16_000.0));
    }

    [Fact]
    public async Task AnImportedSegmentBeginsBeforeItsSpeech()
    {
        var settings = TestEnv.Settings();
        var speech = TestEnv.Speak("Send the minutes to everyone.");
        var wav = Path.Combine(TestEnv.NewFolder("audio"), "memo.wav");
        // The speech begins just after the first second: fed a second at a time, the VAD would date it from two.
        float[] samples = [.. new float[17_000 - Array.FindIndex(speech, v => Math.Abs(v) > 0.02f)], .. speech, .. new float[16_000]];
        AudioFile.Write16kMono(wav, samples);

        await using var transcriber = Server();
        var meeting = await AudioImport.ImportAsync(wav, transcriber, settings);

        // The voice starts at sample 17_000, which is 1.0625 s. The first segment must not start
        // later than that.
        Assert.InRange(meeting.LoadTranscript()[0].Start, 0, 17_000 / 16_000.0);
    }

    [Fact]
    public async Task ImportRefusesMissingAndSilentFilesBeforeMakingAMeeting()
    {
        var settings = TestEnv.Settings();
        var tiny = Path.Combine(TestEnv.NewFolder("audio"), "click.wav");
        // 800 samples is 50 ms of silence.
        AudioFile.Write16kMono(tiny, new float[800]);
        await using var transcriber = Server();

        // A missing file is refused before anything else is tried.
        await Assert.ThrowsAsync<FileNotFoundException>(() => AudioImport.ImportAsync(tiny + ".gone", transcriber, settings));
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => AudioImport.ImportAsync(tiny, transcriber, settings));
        Assert.Equal("click.wav has no usable audio.", e.Message);
        // Neither refusal may leave a meeting folder behind.
        Assert.Empty(Directory.GetDirectories(settings.MeetingsRoot));
    }

    [Fact]
    public async Task SavedTracksAreTranscribedTogetherWithTheEchoRemoved()
    {
        var folder = TestEnv.NewFolder("tracks");
        var question = TestEnv.Speak("Shall we ship on Monday?");
        var answer = TestEnv.Speak("Monday works for me.");
        var pause = new float[16_000];
        // The far side speaks first; the microphone hears it again through the speakers, then the user answers.
        float[] them = [.. pause, .. question, .. pause, .. new float[answer.Length], .. pause];
        float[] me = [.. pause, .. question, .. pause, .. answer, .. pause];
        AudioFile.Write16kMono(Path.Combine(folder, "audio-me.wav"), me);
        AudioFile.Write16kMono(Path.Combine(folder, "audio-them.wav"), them);

        await using var transcriber = Server();
        var segments = await FileTranscription.TranscribeMeetingAsync(transcriber,
            Path.Combine(folder, "audio-me.wav"), Path.Combine(folder, "audio-them.wav"));

        // The question's echo in the microphone track is dropped, leaving one segment per side in
        // time order.
        Assert.Equal([AudioChannel.System, AudioChannel.Microphone], segments.Select(s => s.Channel));
        Assert.Equal([1L, 2L], segments.Select(s => s.Id));
        Assert.True(segments[1].Start > segments[0].End);
    }
}
