// Stand-in for a language model (none can be had here): the reply is built from the lines of the
// prompt. Meeting notes take the template's headings and file each transcript line under the one it
// fits; a condensing pass lists the lines as bullets; a grading prompt is answered by matching the
// facts' and traps' words against the notes. Token counts are the real counts of what was sent and
// streamed.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MeetingServers;

/// <summary>A reply as tokens: reasoning first (for models that show it apart), then the answer.</summary>
public sealed record Reply(IReadOnlyList<string> Reasoning, IReadOnlyList<string> Content, int PromptTokens, int CompletionTokens);

public static partial class Notes
{
    [GeneratedRegex(@"\s*\w+|\s*[^\w\s]|\s+")]
    private static partial Regex Token();

    [GeneratedRegex(@"^(?:- )?\[(\d+(?::\d+)+)\] ([^:]+): (.*)$")]
    private static partial Regex TranscriptLine();

    [GeneratedRegex(@"^(F\d+|T\d+): (.*)$")]
    private static partial Regex KeyLine();

    [GeneratedRegex(@"\b(will|'ll|need to|going to|should)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Commitment();

    [GeneratedRegex(@"\b(decided|decide|agreed|agree|settled|go with)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Decision();

    private sealed record Line(string Stamp, string Speaker, string Text);

    public static Reply Answer(JsonArray messages, string model, int? maxTokens)
    {
        var prompt = string.Join('\n', messages.Select(m => (string?)m?["content"] ?? ""));
        var user = (string?)messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"] ?? "";
        var lines = Section(user, "transcript") ?? Section(user, "transcript_part") ?? [];
        var transcript = lines.Select(l => TranscriptLine().Match(l)).Where(m => m.Success)
            .Select(m => new Line(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value)).ToList();

        string answer;
        if (Section(user, "facts") is { } facts)
            answer = Grade(facts, Section(user, "traps") ?? [], Section(user, "notes") ?? [], string.Join('\n', lines));
        else if (user.Contains("<transcript_part>"))
            answer = string.Join('\n', transcript.Select(l => $"- [{l.Stamp}] {l.Speaker}: {l.Text}"));
        else if (transcript.Count > 0)
            answer = MeetingNotes(user, transcript, Section(user, "my_notes") ?? []);
        else
            answer = $"The message has {user.Split('\n').Length} lines and {Token().Matches(user).Count} tokens.";

        var reasoning = Tokens($"The prompt holds {transcript.Count} transcript lines and {user.Split('\n').Count(l => l.StartsWith("## "))} headings.");
        var content = Tokens(answer);
        if (model.Contains("r1")) content = [.. Tokens("<think>"), .. reasoning, .. Tokens("</think>\n"), .. content];
        if (!model.Contains("qwen3")) reasoning = [];
        if (maxTokens is { } max) content = content.Take(Math.Max(0, max - reasoning.Count)).ToList();
        return new Reply(reasoning, content, Token().Matches(prompt).Count, reasoning.Count + content.Count);
    }

    private static List<string> Tokens(string text) => Token().Matches(text).Select(m => m.Value).ToList();

    /// <summary>The lines between <c>&lt;tag&gt;</c> and <c>&lt;/tag&gt;</c>, or null without the tag.</summary>
    private static List<string>? Section(string text, string tag)
    {
        var open = text.IndexOf($"<{tag}>", StringComparison.Ordinal);
        var close = text.IndexOf($"</{tag}>", StringComparison.Ordinal);
        if (open < 0 || close < open) return null;
        return text[(open + tag.Length + 2)..close].Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }

    /// <summary>
    /// Notes under the template's headings: the first sums the meeting up, the action, decision and
    /// question headings take the lines that fit them, and the first other heading takes the rest.
    /// </summary>
    private static string MeetingNotes(string user, List<Line> transcript, List<string> myNotes)
    {
        var headings = user.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("## ") && !l.Contains('<'))
            .Select(l => l.Split(" (")[0]).ToList();
        if (headings.Count == 0) headings = ["## Notes"];
        var title = user.Split('\n').FirstOrDefault(l => l.StartsWith("Meeting: "))?[9..].Trim() ?? "The meeting";
        var speakers = string.Join(" and ", transcript.Select(l => l.Speaker).Distinct());
        var bodies = headings.ToDictionary(h => h, _ => new List<string>());
        bodies[headings[0]].Add($"{title}: {transcript.Count} lines from {speakers}, [{transcript[0].Stamp}] to [{transcript[^1].Stamp}]. "
                                + $"It opens with \"{transcript[0].Text}\"");
        bodies[headings[0]].AddRange(myNotes.Select(n => "- Noted: " + n.TrimStart('-', ' ')));

        var left = new List<Line>(transcript);
        foreach (var heading in headings.Skip(1).OrderBy(h => Fits(h) is null))
        {
            var fits = Fits(heading) ?? (_ => true);
            var bullet = heading.Contains("Action", StringComparison.OrdinalIgnoreCase) ? "- [ ] " : "- ";
            bodies[heading].AddRange(left.Where(fits).Select(l => $"{bullet}{l.Speaker}: {l.Text}"));
            left.RemoveAll(l => fits(l));
        }

        return string.Join("\n\n", headings.Where(h => bodies[h].Count > 0).Select(h => h + "\n" + string.Join('\n', bodies[h])));
    }

    /// <summary>Which lines a heading takes: commitments, decisions or questions; null for any line.</summary>
    private static Func<Line, bool>? Fits(string heading) => heading.ToLowerInvariant() switch
    {
        var h when h.Contains("action") || h.Contains("next steps") => l => Commitment().IsMatch(l.Text),
        var h when h.Contains("decision") => l => Decision().IsMatch(l.Text),
        var h when h.Contains("question") => l => l.Text.TrimEnd().EndsWith('?'),
        _ => null,
    };

    /// <summary>A grade in the shape the prompt asks for: each fact yes/partial/no by how many of its words the notes hold.</summary>
    private static string Grade(List<string> facts, List<string> traps, List<string> notes, string transcript)
    {
        var noted = Words(string.Join(' ', notes));
        var heard = Words(transcript);
        double Share(string text) => Words(text) is { Count: > 0 } w ? w.Count(noted.Contains) / (double)w.Count : 0;

        var factVerdicts = new JsonObject();
        foreach (var m in facts.Select(f => KeyLine().Match(f)).Where(m => m.Success))
            factVerdicts[m.Groups[1].Value] = Share(m.Groups[2].Value) switch { >= 0.8 => "yes", >= 0.4 => "partial", _ => "no" };
        var trapVerdicts = new JsonObject();
        foreach (var m in traps.Select(t => KeyLine().Match(t)).Where(m => m.Success))
            trapVerdicts[m.Groups[1].Value] = Share(m.Groups[2].Value) >= 0.8;
        var unsupported = notes.Where(n => !n.StartsWith('#') && Words(n) is { Count: > 0 } w && w.Count(heard.Contains) < w.Count / 2.0)
            .Take(5).Select(n => (JsonNode)n).ToArray();
        return new JsonObject { ["facts"] = factVerdicts, ["traps"] = trapVerdicts, ["unsupported"] = new JsonArray(unsupported) }.ToJsonString();
    }

    /// <summary>The lower-cased words of three letters or more.</summary>
    private static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}£$%.]{3,}").Select(m => m.Value.TrimEnd('.')).Where(w => w.Length >= 3).ToHashSet();
}
