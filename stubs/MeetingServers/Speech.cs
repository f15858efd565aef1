// Stand-in for the Scribe server's speech recogniser (no speech model can be had here): each voiced
// stretch of the posted audio becomes one word, timed where it was heard and spelt from its sound.
namespace MeetingServers;

public sealed record Word(string Text, double Start, double End);

public static class Speech
{
    public const string Engine = "stand-in energy detector";

    private const int Frame = 320; // 20 ms at 16 kHz
    private const float Voiced = 0.03f; // RMS above this is sound, about -30 dBFS
    private const int GapFrames = 2; // a word ends after 40 ms of quiet
    private static readonly string[] Syllables = ["ma", "lo", "ti", "ra", "ne", "su", "ko", "vi", "da", "pe"];

    /// <summary>The voiced stretches of 16 kHz mono samples as words, times in seconds from the first sample.</summary>
    public static List<Word> Words(float[] samples)
    {
        var words = new List<Word>();
        int? start = null;
        var end = 0;
        for (var frame = 0; frame * Frame < samples.Length; frame++)
        {
            var piece = samples.AsSpan(frame * Frame, Math.Min(Frame, samples.Length - frame * Frame));
            if (Rms(piece) >= Voiced)
            {
                start ??= frame;
                end = frame + 1;
            }
            else if (start is not null && frame - end >= GapFrames)
            {
                words.Add(Spell(samples, start.Value, end));
                start = null;
            }
        }

        if (start is not null) words.Add(Spell(samples, start.Value, end));
        return words;
    }

    /// <summary>One syllable per 150 ms of the stretch, picked by how often that part crosses zero.</summary>
    private static Word Spell(float[] samples, int fromFrame, int toFrame)
    {
        var from = fromFrame * Frame;
        var to = Math.Min(samples.Length, toFrame * Frame);
        var syllable = 2_400;
        var text = "";
        for (var at = from; at < to; at += syllable)
        {
            var part = samples.AsSpan(at, Math.Min(syllable, to - at));
            var crossings = 0;
            for (var i = 1; i < part.Length; i++)
                if (part[i - 1] < 0 != part[i] < 0) crossings++;
            text += Syllables[crossings * Syllables.Length / Math.Max(1, part.Length / 4) % Syllables.Length];
        }

        return new Word(text, from / 16000.0, to / 16000.0);
    }

    private static float Rms(ReadOnlySpan<float> samples)
    {
        var sum = 0f;
        foreach (var s in samples) sum += s * s;
        return MathF.Sqrt(sum / Math.Max(1, samples.Length));
    }
}
