using Scribe.Core.Bench;
using Scribe.Core.Summaries;
using Xunit;

namespace Scribe.Core.Tests;

public class BenchTests
{
    [Fact]
    public void WordErrorRateCountsEditsAfterNormalising()
    {
        // After normalising, the reference is 13 words ("21st" becomes "twenty first", "3.5%"
        // becomes "three point five percent"). "okay" against "ok" is the one substitution.
        var spelled = WordErrorRate.Compute("Let's meet on the 21st at 3.5% off, okay?",
                                            "lets meet on the twenty first at three point five percent off ok");
        // "the" is deleted and "please" is inserted: 2 errors over 4 reference words gives a rate
        // of 0.5.
        var edits = WordErrorRate.Compute("send the deck today", "send deck today please");

        Assert.Equal((1, 13, 1), (spelled.Errors, spelled.ReferenceWords, spelled.Substitutions));
        Assert.Equal((2, 0, 1, 1), (edits.Errors, edits.Substitutions, edits.Deletions, edits.Insertions));
        Assert.Equal(0.5, edits.Rate);
        // The currency sign becomes a word placed after the number it prefixes.
        Assert.Equal(["twenty", "pounds", "a", "head"], WordErrorRate.Normalise("£20 a head"));
    }

    [Fact]
    public void AThousandsSeparatorKeepsTheNumberWhole()
    {
        // "1,200" must read as one number, not as 1 and 200.
        Assert.Equal(0, WordErrorRate.Compute("The fee is £1,200.", "the fee is one thousand two hundred pounds").Errors);
    }

    [Fact]
    public async Task AnAnswerKeyWithoutTrapsIsJudged()
    {
        var truthFile = Path.Combine(TestEnv.NewFolder("bench"), "truth.json");
        File.WriteAllText(truthFile, """
            {"title": "Budget call", "facts": [{"id": "F1", "kind": "figure", "fact": "The budget is 3000 pounds"}]}
            """);
        var request = SummaryTests.Request();

        // A key with no "traps" array must still load and be judged, giving zero traps triggered.
        var verdict = await LlmBench.JudgeAsync(new OllamaProvider(TestEnv.Url), "gemma3:4b", Truth.Load(truthFile),
            request.Transcript, "- The budget is 3000 pounds.", default);

        Assert.Equal((1, 0), (verdict!.FactsYes, verdict.TrapsTriggered));
    }

    [Fact]
    public async Task BenchRunsJudgesAndReportsAModel()
    {
        var outDir = TestEnv.NewFolder("bench");
        var settings = TestEnv.Settings();
        var truthFile = Path.Combine(outDir, "truth.json");
        File.WriteAllText(truthFile, """
            {"title": "Budget call", "facts": [
              {"id": "F1", "kind": "action", "fact": "Them will send the invoice by Friday"},
              {"id": "F2", "kind": "figure", "fact": "The budget is 3000 pounds"},
              {"id": "F3", "kind": "decision", "fact": "The office moves to Leeds in June"}],
             "traps": ["The invoice arrives Monday morning"]}
            """);
        var request = SummaryTests.Request();
        var bench = new LlmBench(settings);

        var row = await bench.RunOneAsync(ModelSpec.Parse("ollama:qwen3:8b"), request, new LlmOptions(8192), outDir, null, default);
        // The notes file is named from the model spec with each ':' replaced by '_'.
        var notes = File.ReadAllText(Path.Combine(outDir, "ollama_qwen3_8b.md"));
        var verdict = await LlmBench.JudgeAsync(new OllamaProvider(settings.OllamaUrl), "gemma3:4b", Truth.Load(truthFile), request.Transcript, notes, default);
        var report = LlmBench.Report([row with { Verdict = verdict! }], "gemma3:4b", "budget call");

        Assert.Null(row.Error);
        Assert.Equal(notes.Length, row.OutputChars);
        Assert.True(File.Exists(Path.Combine(outDir, "ollama_qwen3_8b.reasoning.txt")));
        Assert.DoesNotContain("qwen3:8b", TestEnv.Server.Loaded.Keys); // unloaded after its run
        // F3 (the Leeds move) never occurs in the call, so it is judged missed. The Monday trap is
        // not triggered.
        Assert.Equal((2, 0, 1, 0), (verdict!.FactsYes, verdict.FactsPartial, verdict.FactsNo, verdict.TrapsTriggered));
        // The expected row is formatted with the same P0 format as the report, so the percentage
        // matches under any culture.
        Assert.Contains($"| ollama:qwen3:8b | {2 / 3.0:P0} | 2/0/1 | 0 | 0 |", report);
        Assert.Contains("## ollama:qwen3:8b\n- Missed: F3", report.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task AModelThatFailsBecomesAnErrorRow()
    {
        var bench = new LlmBench(TestEnv.Settings());

        var row = await bench.RunOneAsync(ModelSpec.Parse("lms:no/such-model"), SummaryTests.Request(), new LlmOptions(), TestEnv.NewFolder("bench"), null, default);
        var report = LlmBench.Report([row], "judge", "budget call");

        Assert.StartsWith("lms load no/such-model", row.Error);
        // The "lms:" prefix in the spec is reported as "lmstudio:".
        Assert.Contains("| lmstudio:no/such-model | error: lms load no/such-model", report);
    }
}
