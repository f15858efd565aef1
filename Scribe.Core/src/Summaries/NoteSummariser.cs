/*
 * Turns a meeting transcript and the note-taker's own notes into Markdown notes through an
 * ILlmProvider. SummariseAsync prepares the model unless told it already is, converts the context
 * size into a character budget, and has CondenseAsync reduce a longer transcript chunk by chunk to
 * bullet notes before the final call. SystemPrompt is sent with every call; UserPrompt builds only
 * the final one. Only that final call streams tokens to the caller.
 */
using System.Diagnostics;
using System.Text;
using Serilog;

namespace Scribe.Core.Summaries;

/// <summary>One summarisation job.</summary>
public sealed record SummaryRequest(
    string Title,
    DateTime Date,
    string UserName,
    string Transcript,
    string UserNotes,
    NoteTemplate Template);

/// <summary>
/// Writes structured notes with a local provider. The transcript labels mirror the provenance: the
/// note-taker's microphone is always shown as themselves and everyone else's as "Them".
/// </summary>
public sealed class NoteSummariser
{
    private readonly ILlmProvider _provider;
    private readonly string _model;
    private readonly LlmOptions _options;
    /// <summary>
    /// Fixed ratio that turns a token count into a character count.
    /// </summary>
    private const double CharsPerToken = 3.6;

    public NoteSummariser(ILlmProvider provider, string model, LlmOptions options)
    {
        _provider = provider;
        _model = model;
        _options = options;
    }

    public ILlmProvider Provider => _provider;
    public string Model => _model;

    public static string SystemPrompt(string userName) => $"""
        You are an expert meeting note-taker writing notes for {userName}.
        Write in British English, concise and factual, in Markdown.

        Rules:
        - Use only what is in the transcript and {userName}'s notes. Never invent names, numbers, dates or decisions.
        - The transcript labels {userName}'s microphone as "{userName}" and everyone else on the call as "Them".
          "Them" can be several people: use names only where the transcript makes clear who said what.
        - Speech-to-text makes mistakes. Where a word is plainly misheard, use the sensible reading; where unsure, keep it as heard.
        - {userName}'s own notes say what mattered to them. Every point in them must appear, expanded with detail from the transcript.
        - Keep exact figures, prices, dates, names and commitments.
        - Skip small talk and filler.
        - Start directly with the first heading. No preamble, no closing remarks.
        """;

    /// <summary>
    /// Blank notes become a sentence saying none were taken instead of an empty block; otherwise
    /// the trimmed notes are fenced in my_notes tags, as the transcript is in its own.
    /// </summary>
    public static string UserPrompt(SummaryRequest r) => $"""
        Meeting: {r.Title}
        Date: {r.Date:yyyy-MM-dd HH:mm}

        Write the notes with these sections (omit a section only if there is genuinely nothing for it):
        {r.Template.Guidance}

        {(string.IsNullOrWhiteSpace(r.UserNotes) ? r.UserName + " took no notes of their own." : "<my_notes>\n" + r.UserNotes.Trim() + "\n</my_notes>")}

        <transcript>
        {r.Transcript}
        </transcript>
        """;

    /// <summary>Produce the notes. Transcripts too long for the context are condensed in parts first.
    /// <paramref name="prepared"/> says the caller has already prepared the model.</summary>
    public async Task<LlmResult> SummariseAsync(SummaryRequest request,
                                                Action<string>? onToken = null,
                                                IProgress<string>? progress = null,
                                                CancellationToken ct = default,
                                                bool prepared = false)
    {
        var log = Log.ForContext<NoteSummariser>();
        log.Information("Summarising {Title} with {Provider} {Model} ({Template} template, {TranscriptChars} transcript chars, {ContextTokens} context)",
                        request.Title, _provider.Name, _model, request.Template.Name, request.Transcript.Length, _options.ContextTokens);

        var overall = Stopwatch.StartNew();
        // With prepared set the load is skipped, and the overall stopwatch then times only
        // condensing and writing.
        if (!prepared)
        {
            progress?.Report($"Loading {_model}...");
            await _provider.PrepareAsync(_model, _options, ct);
            log.Information("{Model} prepared in {Seconds:F1}s", _model, overall.Elapsed.TotalSeconds);
        }

        var transcript = request.Transcript;
        // 6,000 tokens are kept out of the transcript budget, e.g. 32,768 context tokens give
        // (32,768 - 6,000) × 3.6 = 96,364 chars after truncation; a context of 6,000 or fewer
        // tokens leaves a budget of zero or below.
        var budget = (int)((_options.ContextTokens - 6_000) * CharsPerToken);
        if (transcript.Length > budget)
        {
            log.Information("Transcript exceeds the {BudgetChars}-char budget: condensing in parts first", budget);
            transcript = await CondenseAsync(request, budget, progress, ct);
            // The bullet notes replace the transcript in a copy of the request, so the final
            // prompt is built from them.
            request = request with { Transcript = transcript };
        }

        progress?.Report($"Writing notes with {_model}...");
        var messages = new[]
        {
            new ChatMessage("system", SystemPrompt(request.UserName)),
            new ChatMessage("user", UserPrompt(request))
        };
        // onToken sees only this call's text; the condensing calls pass null.
        var result = await _provider.ChatAsync(_model, messages, _options, onToken, ct);

        var m = result.Metrics;
        // Time to first token and throughput are nullable and are logged as null when the provider
        // did not report them.
        log.Information("Notes by {Model} in {Seconds:F1}s total (generation {GenSeconds:F1}s, first token {FirstToken}s, {PromptTokens} prompt + {CompletionTokens} completion tokens, {TokensPerSecond} tok/s)",
                        _model, overall.Elapsed.TotalSeconds, m.TotalSeconds,
                        m.TimeToFirstTokenSeconds?.ToString("F1"), m.PromptTokens, m.CompletionTokens,
                        m.GenerationTokensPerSecond?.ToString("F0"));
        return result;
    }

    /// <summary>
    /// Map-reduce for long meetings: condense transcript chunks, then summarise the condensed whole.
    /// </summary>
    private async Task<string> CondenseAsync(SummaryRequest request, int budgetChars,
                                             IProgress<string>? progress, CancellationToken ct)
    {
        // Half the budget but at least 8,000 chars: the 96,364-char budget gives 48,182-char
        // chunks, and a zero or negative budget falls to the 8,000 floor.
        var chunkChars = Math.Max(8_000, budgetChars / 2);
        var chunks = new List<string>();
        var current = new StringBuilder();
        foreach (var line in request.Transcript.Split('\n'))
        {
            // Lines are never split: a chunk closes before the line that would push it past
            // chunkChars, and the length check lets one over-long line form its own chunk instead
            // of emitting an empty one.
            if (current.Length + line.Length > chunkChars && current.Length > 0)
            {
                chunks.Add(current.ToString());
                current.Clear();
            }
            current.AppendLine(line);
        }
        if (current.Length > 0)
            chunks.Add(current.ToString());

        var condensed = new StringBuilder();
        for (var i = 0; i < chunks.Count; i++)
        {
            progress?.Report($"Condensing part {i + 1} of {chunks.Count}...");
            var messages = new[]
            {
                new ChatMessage("system", SystemPrompt(request.UserName)),
                new ChatMessage("user", $"""
                    This is part {i + 1} of {chunks.Count} of a long meeting transcript. Rewrite it as dense,
                    chronological bullet notes that keep every fact, figure, name, decision, commitment and
                    question, each starting with its [mm:ss] time and speaker. No headings, no commentary.

                    <transcript_part>
                    {chunks[i]}
                    </transcript_part>
                    """)
            };
            // Parts are condensed one after another and joined in order, so the condensed text
            // keeps the meeting's chronology.
            var part = await _provider.ChatAsync(_model, messages, _options, null, ct);
            condensed.AppendLine(part.Text);
        }
        return condensed.ToString();
    }
}
