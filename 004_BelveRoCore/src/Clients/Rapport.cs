/*
 * Scores how well the company has kept its word to a client. PointsOf turns each contact or trip
 * outcome into points. Of sums the newest entries of a client's record and grades the sum against
 * thresholds. Words turns the grade into display text.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>A client's standing with the company: the outcomes of the most recent entries
/// of its record, added up. Pure and storage-free.</summary>
public static class Rapport
{
    public const string Warm = "Warm", Steady = "Steady", Cool = "Cool";

    /// <summary>Sums the points of the latest entries, at least one, and reads the sum
    /// against the warm and cool thresholds. Arithmetic, no clock and no storage.</summary>
    public static RapportReading Of(IEnumerable<RapportEntry> record, RapportOptions o)
    {
        // Entries are taken newest first, and Math.Max keeps at least one entry even when Window
        // is zero or negative. An empty record sums to 0. Entries with equal AtUtc keep their
        // input order, because the LINQ sort is stable.
        var sum = record.OrderByDescending(e => e.AtUtc).Take(Math.Max(1, o.Window))
                        .Sum(e => e.Points);
        // WarmFrom is tested first, so it wins if the thresholds overlap. With WarmFrom 3 and
        // CoolUnder -1, a sum of 3 gives Warm worth SharePoints, -1 gives Steady worth 0, and -2
        // gives Cool worth minus SharePoints.
        return sum >= o.WarmFrom ? new RapportReading(Warm, o.SharePoints, sum)
             : sum >= o.CoolUnder ? new RapportReading(Steady, 0, sum)
             : new RapportReading(Cool, -o.SharePoints, sum);
    }

    /// <summary>One client contact's points, per its kind and outcome.</summary>
    public static int PointsOf(ClientContact c) => (c.Kind, c.Result) switch
    {
        ("late", "kept") => 1,
        ("late", "broken") => -2,
        ("late", "unbacked") => -1,
        ("confirm", "kept") => 1,
        ("confirm", "changed") => -1,
        ("day-before", "agreed") => 1,
        ("day-before", "lapsed") => -1,
        ("quote", "lapsed") => -1,
        ("thanks", "sent") => AssistantActions.Read(c.DataJson)?.Points ?? 0,
        _ => 0,
    };

    /// <summary>A trip's points: a cancellation that was not the client's and cost a
    /// penalty, and a late arrival the weather does not own and the client was not told
    /// about.</summary>
    public static int PointsOf(Trip t, bool told)
        => t.Outcome == TripOutcome.Cancelled && t.ClientCancelReason == null && t.PenaltyAmount > 0 ? -1
         : t.ArrivedLate && t.WeatherDelayUntilUtc == null && !t.WeatherDiversionWaived && !told ? -1
         : 0;

    /// <summary>
    /// Steady has no phrase of its own, so it falls back to the bare word.
    /// </summary>
    public static string Words(RapportReading r) => r.Word switch
    {
        Warm => "Warm: you've been as good as your word with them",
        Cool => "Cool: they've been let down before",
        _ => Steady,
    };
}

/// <summary>
/// A rapport reading: the word, the points it is worth, and the score behind it.
/// </summary>
public sealed record RapportReading(string Word, double Points, int Score);
