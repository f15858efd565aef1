using Scribe.Core.Audio;
using Scribe.Core.Transcription;
using Xunit;

namespace Scribe.Core.Tests;

public class AudioTests
{
    [Fact]
    public void SegmenterCutsSpeechAtSilenceWithPreRoll()
    {
        var first = TestEnv.Speak("Good morning everyone, thanks for joining.");
        var second = TestEnv.Speak("Let us look at the budget.");
        // At 16 kHz, 16_000 samples are 1 s and 24_000 are 1.5 s. The layout is 1 s of silence,
        // the first phrase, a 1.5 s gap that must split the chunks, the second phrase, then 1 s of
        // trailing silence.
        float[] audio = [.. new float[16_000], .. first, .. new float[24_000], .. second, .. new float[16_000]];

        using var segmenter = new SpeechSegmenter(ScribePaths.SileroVad);
        var chunks = new List<SpeechChunk>();
        var sawInterim = false;
        for (var i = 0; i < audio.Length; i += 1_600) // 100 ms blocks, as capture delivers them
        {
            chunks.AddRange(segmenter.Accept(audio[i..Math.Min(audio.Length, i + 1_600)]));
            // Checks that while a chunk is still open, the segmenter exposes both its audio so far
            // and its start time.
            sawInterim |= segmenter.InProgress.Length > 0 && segmenter.InProgressStart is not null;
        }
        // Without Flush, a chunk still open when the audio ends would never be returned.
        chunks.AddRange(segmenter.Flush());

        Assert.True(sawInterim);
        Assert.Equal(2, chunks.Count);
        // Each chunk starts up to 500 ms before the voice, so the first word is whole.
        Assert.InRange(chunks[0].StartSeconds, 0.4, 1.05);
        // The second voice begins after 1 s + first + 1.5 s. For example, a 48_000-sample first
        // phrase puts it at 88_000 / 16_000 = 5.5 s.
        var secondStart = (16_000 + first.Length + 24_000) / 16_000.0;
        Assert.InRange(chunks[1].StartSeconds, secondStart - 0.6, secondStart + 0.2);
        Assert.InRange(chunks[1].EndSeconds, secondStart + second.Length / 16_000.0 - 0.5, audio.Length / 16_000.0);
        Assert.Equal(0, segmenter.InProgress.Length);
    }

    [Fact]
    public void FilesOfOtherFormatsAreDecodedTo16kMono()
    {
        var wav = TestEnv.SpeakWav("One two three four five.");
        var expected = AudioFile.Read16kMono(wav).Length;
        var m4a = Path.ChangeExtension(wav, ".m4a");
        var stereo = Path.ChangeExtension(wav, ".stereo.wav");
        TestEnv.Run("ffmpeg", "-v", "error", "-i", wav, "-c:a", "aac", m4a);
        TestEnv.Run("ffmpeg", "-v", "error", "-i", wav, "-ac", "2", "-ar", "44100", stereo);

        // espeak output of this sentence should run between 1 and 4 seconds.
        Assert.InRange(expected, 16_000, 16_000 * 4);
        // The AAC round trip may change the length by up to 1_600 samples (100 ms).
        Assert.InRange(AudioFile.Read16kMono(m4a).Length, expected - 1_600, expected + 1_600);
        // Resampling 44.1 kHz stereo down to 16 kHz mono may differ by only 16 samples (1 ms).
        Assert.InRange(AudioFile.Read16kMono(stereo).Length, expected - 16, expected + 16);
    }

    [Fact]
    public void AnOggVorbisFileIsDecodedAsSpeech()
    {
        var wav = TestEnv.SpeakWav("Notes from the design review.");
        var ogg = Path.ChangeExtension(wav, ".ogg");
        TestEnv.Run("ffmpeg", "-v", "error", "-i", wav, "-c:a", "libvorbis", ogg);

        var expected = AudioFile.Read16kMono(wav);
        var vorbis = AudioFile.Read16kMono(ogg);

        Assert.InRange(vorbis.Length, expected.Length - 1_600, expected.Length + 1_600);
        // The peak must keep at least half the WAV's level, so the Vorbis decode is real speech
        // and not silence.
        Assert.InRange(vorbis.Max(Math.Abs), expected.Max(Math.Abs) * 0.5f, 1f);
    }

    [Fact]
    public void AFileNoDecoderReadsSaysWhy()
    {
        var bad = Path.Combine(TestEnv.NewFolder("audio"), "memo.mp3");
        File.WriteAllText(bad, "this is not an mp3");

        var e = Assert.Throws<InvalidDataException>(() => AudioFile.Read16kMono(bad));
        Assert.StartsWith("ffmpeg could not read memo.mp3", e.Message);
        Assert.Throws<InvalidDataException>(() => AudioFile.ReadOggOpus(bad));
    }

    [Fact]
    public void OpusRoundTripConcealsADamagedPacket()
    {
        var ogg = Path.Combine(TestEnv.NewFolder("audio"), "note.ogg");
        var speech = TestEnv.Speak("Testing one two.");
        AudioFile.WriteOggOpus(ogg, speech);
        var packets = AudioFile.ReadOggPackets(File.ReadAllBytes(ogg)).ToList();
        packets[3] = [0xFF, 0xFF, 0xFF]; // a code-3 packet with an impossible frame count

        var decoded = AudioFile.DecodeOpusPackets(packets);

        Assert.Equal(1, decoded.FailedPackets);
        // Every packet, the damaged one included, yields 320 samples (20 ms at 16 kHz). The bad
        // packet is concealed rather than dropped.
        Assert.Equal(packets.Count * 320, decoded.Samples.Length);
    }
}
