using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Scribe.Core.Audio;
using Windows.Media.SpeechSynthesis;

namespace Scribe.Core.Bench;

/// <summary>
/// Builds an end-to-end two-speaker meeting fixture from a dialogue script: each line is
/// synthesised with a different WinRT voice, written into the timeline where the other
/// party is silent, and the two tracks are mixed exactly as a two-party call is (mic one way,
/// "them" the other) — so the transcription and diarization flow can run over it with a known
/// ground truth. Lines without a "Speaker:" header are skipped. A positive <paramref name="echo"/>
/// leaks the "them" track into the mic at that gain, exercising the echo floor.
/// </summary>
public static partial class MeetingFixture
{
    [GeneratedRegex(@"^([A-Z][A-Za-z ]{0,30}):\s*(.+)$")]
    private static partial Regex SpeakerLine();

    public sealed record Line(string Speaker, string Text, double Start, double End);

    public static async Task<IReadOnlyList<Line>> BuildAsync(string scriptPath, string outDir, double echo = 0, string userName = "Alex")
    {
        // Only lines of the form "Name: text" with a capitalised name of up to 31 characters
        // survive; headings, blank lines and stage notes drop out here.
        var parsed = File.ReadAllLines(scriptPath).Select(l => SpeakerLine().Match(l))
            .Where(m => m.Success).Select(m => (Speaker: m.Groups[1].Value.Trim(), Text: m.Groups[2].Value.Trim())).ToList();
        var speakers = parsed.Select(l => l.Speaker).Distinct().ToList();
        var voices = PickVoices(speakers);

        var me = new List<float>();
        var them = new List<float>();
        var timeline = new List<Line>();
        using var synth = new SpeechSynthesizer();
        // 6400 samples at 16 kHz is 0.4 s.
        var gap = new float[6400]; // 0.4 s of silence between lines

        foreach (var (speaker, text) in parsed)
        {
            synth.Voice = voices[speaker];
            var samples = await Synthesize(synth, text);
            // Both tracks grow by the same amount each turn, so the mic length in samples at 16
            // kHz is the shared timeline position.
            var start = me.Count / 16000d;
            // The first speaker to appear in the script is always the mic side; every other
            // speaker goes to the "them" track.
            var mine = speaker == speakers[0];
            (mine ? me : them).AddRange(samples);
            (mine ? them : me).AddRange(new float[samples.Length]); // the other party is silent — like a real turn
            me.AddRange(gap);
            them.AddRange(gap);
            // A 2-second clip starting at 3.4 s gives End = 3.4 + 32000 / 16000 = 5.4 s; the
            // trailing gap is not included.
            timeline.Add(new Line(speaker, text, start, start + samples.Length / 16000d));
        }

        var meTrack = me.ToArray();
        var themTrack = them.ToArray();
        // The echo is added to the mic copy only, so audio-them.wav stays clean while audio-me.wav
        // carries the leak.
        if (echo > 0)
            for (var i = 0; i < meTrack.Length; i++) meTrack[i] += (float)echo * themTrack[i];

        var mixed = new float[meTrack.Length];
        // Clamping keeps the sum inside the float sample range so overlapping peaks cannot exceed
        // full scale.
        for (var i = 0; i < mixed.Length; i++) mixed[i] = Math.Clamp(me[i] + themTrack[i], -1f, 1f);

        Directory.CreateDirectory(outDir);
        AudioFile.Write16kMono(Path.Combine(outDir, "audio-me.wav"), meTrack);
        AudioFile.Write16kMono(Path.Combine(outDir, "audio-them.wav"), themTrack);
        AudioFile.Write16kMono(Path.Combine(outDir, "mixed.wav"), mixed);
        File.WriteAllText(Path.Combine(outDir, "reference.txt"), string.Join(' ', timeline.Select(l => l.Text)));
        File.WriteAllText(Path.Combine(outDir, "reference-me.txt"), string.Join(' ', timeline.Where(l => l.Speaker == speakers[0]).Select(l => l.Text)));
        File.WriteAllText(Path.Combine(outDir, "reference-them.txt"), string.Join(' ', timeline.Where(l => l.Speaker != speakers[0]).Select(l => l.Text)));
        File.WriteAllLines(Path.Combine(outDir, "transcript-reference.txt"), timeline.Select(l =>
            $"[{TimeSpan.FromSeconds(l.Start):mm\\:ss}] {(l.Speaker == speakers[0] ? userName : "Them")}: {l.Text}"));
        File.WriteAllLines(Path.Combine(outDir, "voices.txt"), voices.Select(kv => $"{kv.Key}: {kv.Value.DisplayName} ({kv.Value.Language})"));
        return timeline;
    }

    // Alternate male and female English voices between the speakers, so the diarizer sees
    // distinct voices per side; fall back to any English voice when one gender is missing.
    private static Dictionary<string, VoiceInformation> PickVoices(List<string> speakers)
    {
        // Voices tagged en-GB are sorted first, so they are preferred before other English
        // variants.
        var english = SpeechSynthesizer.AllVoices.Where(v => v.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => v.Language.Equals("en-GB", StringComparison.OrdinalIgnoreCase)).ToList();
        var male = english.Where(v => v.Gender == VoiceGender.Male).ToList();
        var female = english.Where(v => v.Gender == VoiceGender.Female).ToList();
        var voices = new Dictionary<string, VoiceInformation>();
        for (var s = 0; s < speakers.Count; s++)
        {
            var from = s % 2 == 0 ? male : female;
            // With no English voices installed at all, the modulo below divides by zero.
            if (from.Count == 0) from = english;
            // Speaker s takes the (s / 2)-th voice of its gender pool, so speakers 0 and 2 get the
            // first and second male voices, wrapping when the pool runs out.
            voices[speakers[s]] = from[(s / 2) % from.Count];
        }
        return voices;
    }

    private static async Task<float[]> Synthesize(SpeechSynthesizer synth, string text)
    {
        using var stream = await synth.SynthesizeTextToStreamAsync(text);
        using var raw = stream.AsStreamForRead();
        using var reader = new NAudio.Wave.WaveFileReader(raw);
        ISampleProvider provider = reader.ToSampleProvider();
        // Downmixing and resampling bring every voice to the 16 kHz mono format the timeline
        // arithmetic assumes.
        if (provider.WaveFormat.Channels == 2) provider = new StereoToMonoSampleProvider(provider);
        if (provider.WaveFormat.SampleRate != 16000) provider = new WdlResamplingSampleProvider(provider, 16000);
        var collected = new List<float>();
        var scratch = new float[16_000];
        int read;
        while ((read = provider.Read(scratch.AsSpan())) > 0) collected.AddRange(scratch.AsSpan(0, read));
        return collected.ToArray();
    }
}
