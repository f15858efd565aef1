/*
 * Holds the built-in note templates: each pairs a name with Markdown headings whose parenthetical
 * notes tell the summary how to fill them. Find picks one by name, ignoring case, and falls back
 * to the first template.
 */
namespace Scribe.Core.Summaries;

/// <summary>A note structure: the headings to use and how to fill them. The summary prompt formats
/// the free-form guidance.</summary>
public sealed record NoteTemplate(string Name, string Guidance)
{
    /// <summary>
    /// The headings in each guidance string are joined with CRLF. "General" must stay first,
    /// because Find falls back to All[0].
    /// </summary>
    public static IReadOnlyList<NoteTemplate> All { get; } =
    [
        new("General",
            "## Summary (3-5 sentences)\r\n"
            + "## Discussion (one ### heading per topic, bullets beneath)\r\n"
            + "## Decisions\r\n"
            + "## Action items (- [ ] Owner: task (due date if one was given))\r\n"
            + "## Open questions"),
        new("Client call",
            "## Summary (3-5 sentences, from the client's point of view)\r\n"
            + "## Client needs and pain points\r\n"
            + "## What we proposed or committed to (scope, prices, dates, exactly as said)\r\n"
            + "## Decisions\r\n"
            + "## Action items (- [ ] Owner: task (due date if one was given)), ours first\r\n"
            + "## Risks and open questions"),
        new("Stand-up",
            "## Per person (### Name, then Done / Doing next / Blocked bullets)\r\n"
            + "## Action items (- [ ] Owner: task)"),
        new("Interview",
            "## Candidate summary\r\n"
            + "## Experience and evidence (bullets, with specifics they gave)\r\n"
            + "## Strengths\r\n"
            + "## Concerns\r\n"
            + "## Questions they asked\r\n"
            + "## Next steps"),
        new("Voice note",
            "## Summary (2-3 sentences: who it's from if clear, and what it's about)\r\n"
            + "## Key points\r\n"
            + "## What they're asking for or expecting (with any dates)\r\n"
            + "## Action items (- [ ] Owner: task)"),
        new("1:1",
            "## Summary\r\n"
            + "## Topics (### per topic)\r\n"
            + "## Feedback given or received\r\n"
            + "## Action items (- [ ] Owner: task)"),
    ];

    /// <summary>
    /// "stand-up" resolves to Stand-up. An unknown name, or null, fails every comparison and
    /// returns General.
    /// </summary>
    public static NoteTemplate Find(string name)
        => All.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
