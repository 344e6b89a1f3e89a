/*
 * Loads motive and phrase templates from JSON, then picks one phrase line per trip and fills its
 * slots. Say starts at a line chosen from the trip id and phrase key and walks the list in a
 * circle. It returns the first filled line of at most twenty words, or the shortest one if none
 * qualifies. Filled fixes articles, then substitutes the slot values, then tidies possessives.
 */
using System.Text.Json;

namespace BelveRo.Core.Trips;

/// <summary>A trip's motive: a stable key naming the decision, the client's own tag, the line the client
/// says, and the dossier kind naming it.</summary>
public sealed record TripMotive(
    string Key,
    string Tag,
    string Line,
    DossierKind Kind,
    Clients.Institution? Institution = null,
    string? TieRole = null);

/// <summary>The motive lines, by motive name, and the phrases, by phrase key. `{placeholders}` are filled in
/// from the values passed when a line is said.</summary>
public sealed class MotiveTemplates(
    IReadOnlyDictionary<string, MotiveTemplate> motives,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? phrases = null)
{
    public IReadOnlyDictionary<string, MotiveTemplate> Motives { get; } = motives;

    /// <summary>The phrase lines, by key. One line is picked per trip, seeded on the trip's id, with the
    /// placeholders filled in.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Phrases { get; } = phrases ?? new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>This trip's line for the named phrase </summary>
    public static string Say(MotiveTemplates? templates, Guid tripId, string key, string fallback,
        params (string Name, string Value)[] values) {
        // With no templates, an unknown key or an empty list, the fallback is filled with the same
        // values, so callers always get a line with its slots filled.
        if (templates == null || !templates.Phrases.TryGetValue(key, out var lines) || lines.Count == 0) {
            return Filled(fallback, values);
        }

        // The modulo keeps the start inside the list: an index of 7 with 3 lines gives start 1,
        // and the lines are then tried in the order 1, 2, 0.
        var start = TripMotives.Index(tripId, key) % lines.Count;

        // Starting at the trip's own line, the first that is short enough wins; the shortest seen is kept
        // in case none is.
        string? terser = null;

        for (var step = 0; step < lines.Count; step++) {
            var filled = Filled(lines[(start + step) % lines.Count], values);

            if (TripMotives.Words(filled) <= 20) {
                return filled;
            }

            // The comparison is strict, so when two lines tie on length the one tried first is
            // kept.
            if (terser == null || TripMotives.Words(filled) < TripMotives.Words(terser)) {
                terser = filled;
            }
        }

        // No line is short enough: the shortest one is said.
        return terser!;
    }

    /// <summary>The line with its slots filled in.</summary>
    static string Filled(string text, params (string Name, string Value)[] values) {
        // An article before a slot whose value starts with a vowel sound is rewritten to "an".
        text = TripMotives.ArticleBeforeSlot().Replace(text, m => {
            // If no value has that slot name, the default tuple's Value is null and the matched
            // text is kept unchanged.
            var value = values.FirstOrDefault(v => v.Name == m.Groups[2].Value).Value;
            return value != null && TripMotives.StartsWithVowelSound(value) ? m.Groups[1].Value + "n " : m.Value;
        });

        // Substitution has to come after the article step, because that step finds slots by their
        // "{name}" text.
        foreach (var (name, value) in values) {
            text = text.Replace("{" + name + "}", value);
        }

        // Possessives around the filled values are tidied.
        return TripMotives.TidyPossessives(text, values.Select(v => v.Value));
    }

    // ---- load ----

    public static MotiveTemplates Parse(string json) {
        using var doc = JsonDocument.Parse(json);

        var motives = new Dictionary<string, MotiveTemplate>();

        foreach (var p in doc.RootElement.GetProperty("motives").EnumerateObject()) {
            // Null and empty strings are dropped before the count check, so a motive holding only
            // empty lines is rejected.
            var lines = p.Value.GetProperty("lines").EnumerateArray().Select(l => l.GetString() ?? "").Where(l => l.Length > 0).ToList();

            if (lines.Count == 0) {
                throw new FormatException($"Trip motive \"{p.Name}\" has no lines.");
            }

            // A "tag" holding JSON null falls back to the motive name, while a missing "tag"
            // property makes GetProperty throw.
            motives[p.Name] = new MotiveTemplate(p.Value.GetProperty("tag").GetString() ?? p.Name, lines);
        }

        var phrases = new Dictionary<string, IReadOnlyList<string>>();

        // The "phrases" section is optional, and a phrase key whose lines are all empty is kept
        // with an empty list, which Say treats as missing.
        if (doc.RootElement.TryGetProperty("phrases", out var phraseSet)) {
            foreach (var key in phraseSet.EnumerateObject()) {
                phrases[key.Name] = key.Value.EnumerateArray()
                    .Select(l => l.GetString() ?? "").Where(l => l.Length > 0).ToList();
            }
        }

        return new MotiveTemplates(motives, phrases);
    }

    /// <summary>
    /// With no motives and no phrases, Say always returns the filled fallback.
    /// </summary>
    public static MotiveTemplates Empty { get; } = new(new Dictionary<string, MotiveTemplate>());
}
