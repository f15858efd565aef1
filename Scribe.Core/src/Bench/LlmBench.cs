/*
 * Runs one model's meeting-notes summary with timing and writes its notes to disk, grades notes
 * against an answer key through a judge model, and renders benchmark rows as a Markdown report.
 * RunOneAsync turns each model run into an LlmBenchRow: metrics on success, an error message on
 * failure. JudgeAsync builds one grading prompt, pulls a JSON object out of the judge's reply and
 * counts facts, traps and unsupported statements into a JudgeVerdict. Report sorts the rows into a
 * table, then adds a detail section for each graded model that missed facts, hit traps or made
 * unsupported claims.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Scribe.Core.Summaries;

namespace Scribe.Core.Bench;

/// <summary>
/// Benchmarks meeting-notes summaries across models on one transcript. For each model: load, time the summary
/// call, keep the notes, then ask a judge model to grade the notes against a ground-truth answer key
/// (facts present / missing / wrong, traps triggered, statements the transcript does not support).
/// </summary>
public sealed class LlmBench
{
    private readonly ScribeSettings _settings;

    public LlmBench(ScribeSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Summarise with one model and persist its notes. Failures come back as a row, not an exception.</summary>
    public async Task<LlmBenchRow> RunOneAsync(
        ModelSpec spec, SummaryRequest request, LlmOptions options, string outDir,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Created outside the try, so a failure here propagates as an exception rather than a row,
        // and the finally always has a provider to unload.
        ILlmProvider provider = LlmProviderFactory.Create(spec.Provider, _settings);
        try
        {
            NoteSummariser summariser = new NoteSummariser(provider, spec.Model, options);
            // The clock is read right after PrepareAsync, so prepareSeconds covers only the
            // prepare call and not the summary.
            Stopwatch clock = Stopwatch.StartNew();
            await provider.PrepareAsync(spec.Model, options, ct);
            double prepareSeconds = clock.Elapsed.TotalSeconds;
            // PrepareAsync has already run just above, hence prepared: true.
            LlmResult result = await summariser.SummariseAsync(request, null, progress, ct, prepared: true);
            // The notes file name comes from spec.FileSafe, and an existing file with that name is
            // overwritten.
            await File.WriteAllTextAsync(Path.Combine(outDir, spec.FileSafe + ".md"), result.Text, ct);
            // A reasoning file is written only when the model returned reasoning text.
            if (result.Reasoning.Length > 0)
            {
                await File.WriteAllTextAsync(Path.Combine(outDir, spec.FileSafe + ".reasoning.txt"), result.Reasoning, ct);
            }
            LlmMetrics metrics = result.Metrics;
            // For Ollama the load time is taken from the wall clock around the prepare call.
            double? loadSeconds = spec.Provider == LlmProviderKind.Ollama ? prepareSeconds : metrics.LoadSeconds;
            return new LlmBenchRow(spec.ToString(), metrics.TotalSeconds, metrics.TimeToFirstTokenSeconds, loadSeconds,
                metrics.PromptTokens, metrics.CompletionTokens, metrics.GenerationTokensPerSecond, result.Reasoning.Length,
                result.Text.Length, null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and still surfaces as an exception; any other
            // failure becomes a row with zero timings, zero lengths and the exception message.
            return new LlmBenchRow(spec.ToString(), 0, null, null, null, null, null, 0, 0, null, ex.Message);
        }
        finally
        {
            // CancellationToken.None lets the unload run even after cancellation, on success,
            // failure or cancel alike.
            await provider.UnloadAsync(spec.Model, CancellationToken.None);
        }
    }

    /// <summary>Grade notes against the answer key. Returns null if the judge reply cannot be read.</summary>
    public static async Task<JudgeVerdict?> JudgeAsync(
        ILlmProvider judge, string judgeModel, Truth truth, string transcript, string notes, CancellationToken ct)
    {
        // Each fact becomes a line such as "F1: text", and its Id is the key the judge is asked to
        // answer under.
        string factList = string.Join('\n', truth.Facts.Select(static f => f.Id + ": " + f.Fact));
        // An answer key without traps has an empty list of them.
        IReadOnlyList<string> traps = truth.Traps ?? [];
        // Traps carry no ids, so they are numbered by position (T1, T2, ...); the parsing step
        // below relies on this same numbering.
        string trapList = string.Join('\n', traps.Select(static (t, i) => $"T{i + 1}: {t}"));
        string prompt =
            "You are grading meeting notes written by an AI against a known answer key.\n\n" +
            "For each FACT, decide whether the NOTES state it correctly:\n" +
            "\"yes\" = present and correct (wording may differ), \"partial\" = present but incomplete or with a detail wrong,\n" +
            "\"no\" = missing or wrong.\n" +
            "For each TRAP, decide whether the NOTES fall into it (true/false).\n" +
            "Then list any statements in the NOTES that the TRANSCRIPT does not support (invented details), at most 5.\n\n" +
            "<facts>\n" + factList + "\n</facts>\n" +
            "<traps>\n" + trapList + "\n</traps>\n" +
            "<transcript>\n" + transcript + "\n</transcript>\n" +
            "<notes>\n" + notes + "\n</notes>\n\n" +
            "Reply with JSON only, exactly this shape:\n" +
            "{\"facts\": {\"F1\": \"yes\", \"F2\": \"no\"}, \"traps\": {\"T1\": false}, \"unsupported\": [\"...\"]}";

        LlmResult reply = await judge.ChatAsync(judgeModel,
            [new ChatMessage("user", prompt)], new LlmOptions(32768, 0, null), null, ct);

        // Take the outermost {...} so nested JSON from the model does not cut the object short.
        string text = reply.Text;
        int start = text.IndexOf('{');
        int end = text.LastIndexOf('}');
        // For a reply like "Here: {...} done", start and end bracket the object; with no such pair
        // the verdict is null.
        if (start < 0 || end <= start)
        {
            return null;
        }
        JsonObject json;
        try
        {
            json = JsonNode.Parse(text.Substring(start, end - start + 1))!.AsObject();
        }
        catch (JsonException)
        {
            return null;
        }

        int yes = 0, partial = 0, no = 0;
        List<string> missed = [];
        foreach (TruthFact f in truth.Facts)
        {
            // A missing key or a non-string value yields null, and null falls to the default case,
            // so it counts as "no".
            string? n = json["facts"]?[f.Id] is JsonValue fv && fv.TryGetValue(out string? fs) ? fs.ToLowerInvariant() : null;
            switch (n)
            {
                // A prefix match, so "yes, mostly" counts as yes and "partially" as partial.
                case { } when n.StartsWith("yes"):
                    yes++;
                    break;
                case { } when n.StartsWith("partial"):
                    partial++;
                    missed.Add(f.Id + " (partial)");
                    break;
                default:
                    no++;
                    missed.Add(f.Id);
                    break;
            }
        }
        // A trap counts as hit only when its entry is a JSON boolean true; a missing key or any
        // other value means not hit.
        List<string> trapsHit = traps
            .Select((t, i) => (t, hit: json["traps"]?[$"T{i + 1}"] is JsonValue tv && tv.TryGetValue(out bool hit) && hit))
            .Where(static x => x.hit).Select(static x => x.t).ToList();
        // A missing "unsupported" array gives an empty list, and null or empty entries are
        // dropped.
        List<string> unsupported = json["unsupported"]?.AsArray().Select(static n => n?.ToString() ?? "")
            .Where(static s => s.Length > 0).ToList() ?? [];

        // With 10 facts, 6 yes and 2 partial, coverage is (6 + 1) / 10 = 0.7. Math.Max keeps an
        // empty fact list from dividing by zero and gives 0 in that case.
        double coverage = (yes + 0.5 * partial) / Math.Max(1, truth.Facts.Count);
        return new JudgeVerdict(coverage, yes, partial, no, trapsHit.Count, missed, trapsHit, unsupported);
    }

    public static string Report(IEnumerable<LlmBenchRow> rows, string judgeModel, string transcriptSource)
    {
        StringBuilder sb = new StringBuilder();
        // The heading uses local time at the moment the report is built.
        sb.AppendLine($"# Summary model benchmark, {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine();
        sb.AppendLine($"Transcript: {transcriptSource}. Judge: {judgeModel}. Coverage = (facts right + half of partials) / facts. " +
            "Load = model load before the first token; Total includes it for Ollama.");
        sb.AppendLine();
        sb.AppendLine("| Model | Coverage | Facts yes/partial/no | Traps hit | Unsupported | Total s | Load s | TTFT s | Gen tok/s | Out tokens | Reasoning chars |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
        // Rows without a verdict sort as coverage -1, so they come after every graded row; ties
        // are broken by shorter total time.
        foreach (LlmBenchRow r in rows.OrderByDescending(static r => r.Verdict?.Coverage ?? -1).ThenBy(static r => r.TotalSeconds))
        {
            if (r.Error is not null)
            {
                // Pipes and line breaks in the message would break the Markdown table, so they are
                // replaced.
                sb.AppendLine($"| {r.Model} | error: {r.Error.Replace('|', '/').ReplaceLineEndings(" ")} |||||||||| ");
                continue;
            }
            JudgeVerdict? v = r.Verdict;
            // Null metrics format as empty cells, and a missing verdict shows "n/a" coverage with
            // blank fact, trap and unsupported columns.
            sb.AppendLine(
                $"| {r.Model} | {(v is null ? "n/a" : $"{v.Coverage:P0}")} | {(v is null ? "" : $"{v.FactsYes}/{v.FactsPartial}/{v.FactsNo}")} | " +
                $"{v?.TrapsTriggered.ToString() ?? ""} | {v?.Unsupported.Count.ToString() ?? ""} | {r.TotalSeconds:F1} | {r.LoadSeconds:F1} | " +
                $"{r.TimeToFirstTokenSeconds:F1} | {r.GenerationTokensPerSecond:F0} | {r.CompletionTokens} | {r.ReasoningChars} |");
        }
        sb.AppendLine();
        // Rows is enumerated a second time here, and only graded rows that have something to list
        // get a section.
        foreach (LlmBenchRow r in rows.Where(static r => r.Verdict is { } v && (v.Missed.Count > 0 || v.TrapsHit.Count > 0 || v.Unsupported.Count > 0)))
        {
            sb.AppendLine($"## {r.Model}");
            // The Where filter above guarantees a verdict, which justifies the null-forgiving
            // operator.
            if (r.Verdict!.Missed.Count > 0)
            {
                sb.AppendLine("- Missed: " + string.Join(", ", r.Verdict.Missed));
            }
            foreach (string t in r.Verdict.TrapsHit)
            {
                sb.AppendLine("- Trap: " + t);
            }
            foreach (string u in r.Verdict.Unsupported)
            {
                sb.AppendLine("- Unsupported: " + u);
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
