using System.Net;
using Scribe.Core.Audio;
using Scribe.Core.Summaries;
using Scribe.Core.Transcription;
using Xunit;

namespace Scribe.Core.Tests;

public class SummaryTests
{
    /// <summary>
    /// Two lines from each side. Microphone lines are the user's and system lines are "Them".
    /// </summary>
    internal static readonly TranscriptSegment[] Call =
    [
        new(1, AudioChannel.Microphone, 1, 4, "We agreed to go with the blue plan."),
        new(2, AudioChannel.System, 5, 8, "I will send the invoice by Friday."),
        new(3, AudioChannel.System, 9, 11, "What about the budget?"),
        new(4, AudioChannel.Microphone, 12, 15, "The budget is 3000 pounds."),
    ];

    internal static SummaryRequest Request(string notes = "") =>
        new("Budget call", new DateTime(2025, 6, 2, 10, 0, 0), "Alex", TranscriptFormat.ToText(Call, "Alex"), notes, NoteTemplate.Find("General"));

    /// <summary>
    /// The exact notes the test server writes for this call. The raw literal drops the indentation
    /// of its closing quotes.
    /// </summary>
    private const string Notes = """
        ## Summary
        Budget call: 4 lines from Alex and Them, [00:01] to [00:12]. It opens with "We agreed to go with the blue plan."
        - Noted: check the invoice

        ## Discussion
        - Alex: The budget is 3000 pounds.

        ## Decisions
        - Alex: We agreed to go with the blue plan.

        ## Action items
        - [ ] Them: I will send the invoice by Friday.

        ## Open questions
        - Them: What about the budget?
        """;

    [Theory]
    [InlineData("qwen3:8b")]       // reasoning in its own field
    [InlineData("deepseek-r1:8b")] // reasoning inline in <think> tags
    public async Task OllamaStreamsTheNotesWithTheReasoningSplitOff(string model)
    {
        var streamed = new List<string>();
        var summariser = new NoteSummariser(new OllamaProvider(TestEnv.Url), model, new LlmOptions(8192));

        var result = await summariser.SummariseAsync(Request("- check the invoice"), streamed.Add);

        // Line endings are normalised because the raw literal takes the source file's own line
        // endings.
        Assert.Equal(Notes.ReplaceLineEndings("\n"), result.Text);
        // The streamed pieces add up to the notes alone; the reasoning is kept out of them.
        Assert.Equal(result.Text, string.Concat(streamed).Trim());
        Assert.Equal("The prompt holds 4 transcript lines and 5 headings.", result.Reasoning);
        var m = result.Metrics;
        // Ollama reports a load time, which may be zero if the model was already loaded.
        Assert.True(m.PromptTokens > 300 && m.CompletionTokens > 100 && m.GenerationTokensPerSecond > 0 && m.LoadSeconds >= 0);
    }

    [Fact]
    public async Task LmStudioLoadsTheModelThroughLmsThenStreamsTheNotes()
    {
        // The test server's loaded-model table is shared across tests; clearing it makes this load
        // observable.
        TestEnv.Server.Loaded.Clear();
        var summariser = new NoteSummariser(new LmStudioProvider(TestEnv.Url), "qwen/qwen3-8b", new LlmOptions(8192));

        var result = await summariser.SummariseAsync(Request("- check the invoice"));

        Assert.Equal(Notes.ReplaceLineEndings("\n"), result.Text);
        Assert.Equal("The prompt holds 4 transcript lines and 5 headings.", result.Reasoning);
        var loaded = TestEnv.Server.Loaded["qwen/qwen3-8b"];
        // Loaded with the requested 8192-token context and a single parallel slot.
        Assert.Equal((8192, 1), ((int)loaded["contextLength"]!, (int)loaded["parallel"]!));
        Assert.True(result.Metrics.CompletionTokens > 100 && result.Metrics.GenerationTokensPerSecond > 0);
        // No load time is reported on this path.
        Assert.Null(result.Metrics.LoadSeconds);
    }

    [Fact]
    public async Task LmStudioReloadsOnlyForALargerContext()
    {
        TestEnv.Server.Loaded.Clear();
        var lmStudio = new LmStudioProvider(TestEnv.Url);
        await lmStudio.PrepareAsync("google/gemma-3-4b", new LlmOptions(16384));
        var first = TestEnv.Server.Loaded["google/gemma-3-4b"];

        await lmStudio.PrepareAsync("google/gemma-3-4b", new LlmOptions(8192));
        // A smaller context reuses the loaded model: the same entry object is still there.
        Assert.Same(first, TestEnv.Server.Loaded["google/gemma-3-4b"]);
        await lmStudio.PrepareAsync("google/gemma-3-4b", new LlmOptions(32768));
        // A larger context forces a reload at 32768.
        Assert.Equal(32768, (int)TestEnv.Server.Loaded["google/gemma-3-4b"]["contextLength"]!);

        await lmStudio.UnloadAsync("google/gemma-3-4b");
        await lmStudio.UnloadAsync("google/gemma-3-4b"); // already gone: lms fails, unloading is best-effort
        Assert.Empty(TestEnv.Server.Loaded);
        // A failed load reports the lms command line it ran.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => lmStudio.PrepareAsync("no/such-model", new LlmOptions()));
        Assert.StartsWith("lms load no/such-model", e.Message);
    }

    [Fact]
    public async Task ALongTranscriptIsCondensedInPartsFirst()
    {
        var progress = new List<string>();
        // A 6000-token context is too small for a one-pass summary, so the transcript is condensed
        // first, here in one part.
        var summariser = new NoteSummariser(new OllamaProvider(TestEnv.Url), "gemma3:4b", new LlmOptions(6000));

        var result = await summariser.SummariseAsync(Request(), null, new SyncProgress(progress));

        Assert.Equal(["Loading gemma3:4b...", "Condensing part 1 of 1...", "Writing notes with gemma3:4b..."], progress);
        Assert.Contains("## Action items\n- [ ] Them: I will send the invoice by Friday.", result.Text);
        // Accepts either null or an empty string as "no reasoning".
        Assert.Null(result.Reasoning is "" ? null : result.Reasoning);
    }

    [Fact]
    public async Task ASecondPressCancelsTheSummaryMidStream()
    {
        using var cancel = new CancellationTokenSource();
        var summariser = new NoteSummariser(new OllamaProvider(TestEnv.Url), "gemma3:4b", new LlmOptions(8192));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            summariser.SummariseAsync(Request(), _ => cancel.Cancel(), null, cancel.Token));
    }

    [Fact]
    public async Task ModelsAreListedFromEachServer()
    {
        var ollama = await new OllamaProvider(TestEnv.Url).ListModelsAsync();
        var lmStudio = await new LmStudioProvider(TestEnv.Url).ListModelsAsync();
        // The Scribe server answers the Ollama API behind the key and lists the same models.
        var server = await new OllamaProvider(TestEnv.Url, TestEnv.Key, "Scribe server").ListModelsAsync();

        Assert.Equal(["deepseek-r1:8b", "gemma3:4b", "nomic-embed-text", "qwen3:8b"], ollama);
        Assert.Equal(["google/gemma-3-4b", "qwen/qwen3-8b"], lmStudio);
        Assert.Equal(ollama, server);
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => new OllamaProvider(TestEnv.Url, "wrong").ListModelsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
    }

    [Fact]
    public async Task AnUnknownModelIsReportedWithTheServersAnswer()
    {
        var messages = new[] { new ChatMessage("user", "Hello") };

        var ollama = await Assert.ThrowsAsync<HttpRequestException>(() => new OllamaProvider(TestEnv.Url).ChatAsync("missing", messages, new LlmOptions()));
        var lmStudio = await Assert.ThrowsAsync<HttpRequestException>(() => new LmStudioProvider(TestEnv.Url).ChatAsync("missing", messages, new LlmOptions()));

        Assert.Equal("Ollama 404: {\"error\":\"model 'missing' not found\"}", ollama.Message);
        Assert.StartsWith("LM Studio 404: ", lmStudio.Message);
    }

    [Fact]
    public void ThinkTagsAreSplitOffEvenWhenCutAcrossTokens()
    {
        var filter = new ThinkTagFilter();
        // The tags are split across tokens at every boundary. A bare "<" that never becomes a tag
        // stays text, and the last <think> is never closed.
        string[] tokens = ["Hi <", "thi", "nk>plan", " it</th", "ink>", " there", " a <", " b", "<think>", "open"];

        var pushed = tokens.Select(filter.Push).ToList();

        // The double space comes from "Hi " and " there" meeting once the think block is removed.
        // Text after an unclosed <think> is removed too.
        Assert.Equal("Hi  there a < b", string.Concat(pushed.Select(p => p.Visible)));
        Assert.Equal("plan itopen", string.Concat(pushed.Select(p => p.Removed)));
        Assert.Equal(("Hi ", ""), pushed[0]); // "<" is held until the next token settles it
    }
}
