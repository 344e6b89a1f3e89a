/*
 * Maps the engine's comfort verdict onto a card view: each gauge becomes a row with a status chip,
 * the shown rating becomes text out of 5, and the rating becomes a fill percentage.
 */
using BelveRo.Core.Reputation;

namespace BelveRo.Data.Views;

/// <summary>The "rules and comfort" card — what the house tolerates right now, gauge by gauge.</summary>
public sealed record ComfortCardView(
    string Value,
    string Words,
    string Tone,
    double Percent,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<ComfortRow> Rows)
{
    public bool HasReasons => Reasons.Count > 0;

    /// <summary>
    /// Lists are compared element by element, not by reference, so cards built from equal data are
    /// equal; the hash uses only list counts, which equal cards always share.
    /// </summary>
    public bool Equals(ComfortCardView? other) =>
        other is not null
        && (Value, Words, Tone, Percent) == (other.Value, other.Words, other.Tone, other.Percent)
        && Reasons.SequenceEqual(other.Reasons)
        && Rows.SequenceEqual(other.Rows);

    public override int GetHashCode() =>
        HashCode.Combine(Value, Words, Tone, Percent, Reasons.Count, Rows.Count);
}

/// <summary>
/// Builds the "rules and comfort" card from the engine's <see cref="ComfortNow"/> verdict:
/// one row per gauge with a chip telling whether it is past its limit, how long it was past,
/// or whether it was noticed, plus the rating shown out of 5 and as a fill percentage.
/// </summary>
public static class ComfortCards
{
    public static ComfortCardView Of(ComfortNow now, ComfortOptions c)
    {
        var rows = now.Gauges.Select(g =>
        {
            // Cases are tried in order: past now wins, positive seconds past shows rounded
            // seconds, zero or negative means within, and no seconds falls back to whether it was
            // noticed.
            var past = g switch
            {
                { PastNow: true } => new Chip("Past now", "Bad"),
                { SecondsPast: double s and > 0 } => new Chip($"{s:0} s past", g.Noticed ? "Bad" : "Muted"),
                { SecondsPast: not null } => new Chip("Within", "Good"),
                _ => g.Noticed ? new Chip("Noticed", "Warn") : new Chip("Fine", "Good"),
            };
            return new ComfortRow(
                g.Name, Dash(g.Now), Dash(g.Reached), g.Limit,
                past);
        }).ToList();
        // A rating of 1 fills the bar fully and 5 leaves it empty; no rating gives 0.
        var percent = now.Rating is { } r ? Math.Clamp((5 - r) / 4 * 100, 0, 100) : 0;
        return new ComfortCardView(
            now.Shown is { } s ? $"{s:0.0} of 5" : "—",
            now.Words,
            now.Tone,
            percent,
            now.Reasons,
            rows);
    }

    private static string Dash(string text) => text.Length > 0 ? text : "—";
}
