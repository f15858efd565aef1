using System.Text.RegularExpressions;
using Scribe.Core.Audio;

namespace Scribe.Core.Transcription;

/// <summary>
/// Acoustic echo shows up as duplicate attribution: the far-end (system) stream re-heard by
/// the mic stream transcribes as both Me and Them. A mic segment whose words are largely a
/// time-overlapping system segment's words is that echo and is dropped, keeping the cleaner
/// system copy. The rule is lexical (word containment + time overlap); sane headphone use
/// should produce few or no drops.
/// </summary>
public static partial class EchoFilter
{
    /// <summary>
    /// Used both as the time margin in seconds around a system segment and as the containment
    /// fraction for whole-segment judgment.
    /// </summary>
    const double Slack = 0.6;

    /// <summary>
    /// When a mic segment has word timings, the mic transcription is rebuilt from its words:
    /// the user's own words stay labeled Me and only the words that a time-overlapping
    /// system segment also carries are removed. Without word timings the whole segment is
    /// judged at once.
    ///
    /// Returns the mic segment with its aligned-words timing kept consistent, or null when
    /// nothing of the mic survives the pass.
    /// </summary>
    public static TranscriptSegment? Clean(TranscriptSegment mic, IEnumerable<TranscriptSegment> system)
    {
        // Only system-channel segments whose span, widened by Slack on both sides, touches the mic
        // segment are compared.
        var overlapping = system
            .Where(s => s.Channel == AudioChannel.System && s.Start - Slack < mic.End && mic.Start < s.End + Slack)
            .Select(s => (s.Start, s.End, Words: Words(s.Text)))
            .ToList();
        if (overlapping.Count == 0)
            return mic;

        if (mic.Words.Count == 0)
        {
            // no word timings to align: whole-segment judgment
            var bleed = overlapping.SelectMany(o => o.Words).ToHashSet();
            // Containment is 0 when either side has fewer than 3 distinct words, so short mic
            // segments are always kept on this path.
            return Containment(Words(mic.Text), bleed) >= Slack ? null : mic;
        }

        // keep only the mic words that are NOT call bleed at their own time: a mic word is
        // bleed when a system segment words it and that system segment covers it in time
        var kept = mic.Words.Where(w =>
        {
            // Words reduced to nothing by punctuation stripping are always kept.
            var key = Key(w.Text);
            if (key.Length == 0) return true;
            // A word is placed by its midpoint, so a word straddling a segment edge is judged by
            // where most of it falls.
            var mid = (w.Start + w.End) / 2;
            return !overlapping.Any(o => mid >= o.Start - Slack && mid <= o.End + Slack && o.Words.Contains(key));
        }).ToList();

        // Returning the same instance when nothing was removed keeps the original timing and text
        // untouched.
        if (kept.Count == mic.Words.Count)
            return mic;                                        // acoustically separate: untouched
        // Example: 20 mic words with 2 kept gives 2 < 3 and 2 < 5, so the remnant is dropped as
        // bleed; 4 kept out of 20 survives.
        if (kept.Count < 3 && kept.Count < mic.Words.Count / 4.0)
            return null;                                        // whole segment is bleed
        if (kept.Count == 0) return null;
        // Start, End and Text are rebuilt from the surviving words so the segment's timing matches
        // its words.
        return mic with
        {
            Start = kept[0].Start,
            End = kept[^1].End,
            Text = string.Join(' ', kept.Select(w => w.Text)),
            Words = kept,
        };
    }

    /// <summary>Whole-segment echo judgment.</summary>
    public static bool IsEcho(TranscriptSegment mic, TranscriptSegment system, double threshold = 0.6)
    {
        if (mic.Channel != AudioChannel.Microphone || system.Channel != AudioChannel.System)
            return false;
        // Segments within Slack seconds of each other still count as overlapping.
        if (mic.End + Slack < system.Start || system.End + Slack < mic.Start)
            return false;
        return Containment(Words(mic.Text), Words(system.Text)) >= threshold;
    }

    /// <summary>Fraction of the smaller set's words found in the larger (both >= 3 words).</summary>
    public static double Containment(HashSet<string> a, HashSet<string> b)
    {
        if (a.Count < 3 || b.Count < 3)
            return 0;
        // Measuring the smaller set means a short mic echo inside a long system segment still
        // scores high.
        var (small, large) = a.Count <= b.Count ? (a, b) : (b, a);
        return (double)small.Count(large.Contains) / small.Count;
    }

    public static double Containment(string a, string b) => Containment(Words(a), Words(b));

    internal static HashSet<string> Words(string text) =>
        NonWord().Split(text.ToLowerInvariant()).Where(w => w.Length > 0).ToHashSet();

    /// <summary>Word key: lowercase, punctuation stripped.</summary>
    static string Key(string word) => NonWord().Replace(word.ToLowerInvariant(), "");

    /// <summary>
    /// Apostrophes count as word characters, so contractions stay one word.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N}']+")]
    private static partial Regex NonWord();
}
