/*
 * Reads a transcript's answer sheet from JSON into Truth, made of facts and optional traps, and
 * defines JudgeVerdict, the scoring result that counts facts and lists missed facts, triggered
 * traps and unsupported items.
 */
using System.Text.Json;

namespace Scribe.Core.Bench;

/// <summary>
/// A transcript's answer sheet.
/// </summary>
public sealed record Truth(
    string Title,
    string? Template,
    string? Notes,
    IReadOnlyList<TruthFact> Facts,
    IReadOnlyList<string>? Traps)
{
    /// <summary>
    /// Reads the whole file at once and matches JSON property names regardless of case.
    /// </summary>
    public static Truth Load(string path) =>
        JsonSerializer.Deserialize<Truth>(
            File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
}

/// <summary>
/// One answer-sheet fact, bound from the JSON as three strings.
/// </summary>
public sealed record TruthFact(string Id, string Kind, string Fact);

/// <summary>Scoring result: coverage over <see cref="TruthFact"/>s.</summary>
public sealed record JudgeVerdict(
    double Coverage,
    int FactsYes,
    int FactsPartial,
    int FactsNo,
    int TrapsTriggered,
    IReadOnlyList<string> Missed,
    IReadOnlyList<string> TrapsHit,
    IReadOnlyList<string> Unsupported);
