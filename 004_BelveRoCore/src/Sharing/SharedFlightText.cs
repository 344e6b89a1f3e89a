/*
 * Builds the words of a shared flight page from raw figures and trip data, and every method stands
 * alone with no state beyond the invariant culture. Verdict returns null where no outcome applies.
 * TrackNm and Thin work on a track held as point arrays: one sums its length, the other cuts down
 * its points.
 */
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Sharing;

/// <summary>
/// Turns the numbers a flight was flown on into the words it is shared with: a title, a line of
/// summary, and one sentence about who the flight was for.
/// </summary>
public static class SharedFlightText
{
    /// <summary>
    /// Invariant formatting keeps decimal points and digits the same, whatever culture the host
    /// runs under.
    /// </summary>
    static readonly CultureInfo Text = CultureInfo.InvariantCulture;

    /// <summary>
    /// Blank parts are dropped before joining, but the route part always stays, with a blank
    /// destination shown as "?", so ("", "EGLL", "", "C25A") gives "EGLL → ? · C25A".
    /// </summary>
    public static string Title(string company, string from, string to, string model) =>
        string.Join(" · ", new[] { company, from + " → " + (string.IsNullOrWhiteSpace(to) ? "?" : to), model }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>The figures the pilot chose: how soft, how comfortable, how long. A stock line when there are none.</summary>
    public static string Summary(double? touchdownFpm, double? comfortShown, double? blockMinutes)
    {
        var parts = new List<string>();
        // The absolute value is rounded and a minus sign is put in front, so 180 and -180 both
        // read "touchdown -180 fpm".
        if (touchdownFpm is { } fpm) parts.Add(string.Create(Text, $"touchdown -{Math.Abs(fpm):0} fpm"));
        if (comfortShown is { } comfort) parts.Add(string.Create(Text, $"comfort {comfort:0.0} of 5"));
        if (blockMinutes is { } minutes) parts.Add(Duration(minutes));
        var text = string.Join(" · ", parts);
        return text.Length == 0 ? "A flight in Charter Inc's shared world"
            : char.ToUpperInvariant(text[0]) + text[1..];
    }

    public static string Duration(double minutes)
    {
        // Negative minutes clamp to zero and the rest round to the nearest minute, so 59.6 becomes
        // 60 and reads "1 h 0 min".
        var total = (int)Math.Round(Math.Max(0, minutes));
        return total < 60
            ? string.Create(Text, $"{total} min")
            : string.Create(Text, $"{total / 60} h {total % 60} min");
    }

    /// <summary>The client a flight was carried for, said once.</summary>
    public static string Client(FlightPurpose purpose, Trip? trip, bool occupied)
    {
        // The checks run in order: a checkride wins over any trip, and a ferry or an empty cabin
        // wins over the trip type.
        if (purpose == FlightPurpose.Checkride) return "A checkride";
        if (trip is null) return "A free flight";
        if (trip.IsFerry || !occupied) return "A positioning flight";
        var flow = trip.Type switch
        {
            TripType.Executive => "An executive trip",
            TripType.Leisure => "A leisure trip",
            TripType.Medical => "A medical visit",
            TripType.Sports => "A sports trip",
            _ => "A charter",
        };
        var who = trip.Pax switch
        {
            <= 0 => "",
            1 => " for one passenger",
            var n => string.Create(Text, $" for {n} passengers"),
        };
        var working = trip.IsWorkingFlight ? ", working on board" : "";
        // The operator is named only for freelance trips with a non-empty name, so a freelance
        // executive working flight for 3 reads "An executive trip for 3 passengers, working on
        // board, flown for X".
        var freelance = trip.IsFreelance && trip.OperatorName is { Length: > 0 } operatorName
            ? ", flown for " + operatorName
            : "";
        return flow + who + working + freelance;
    }

    /// <summary>How the company judged the trip, where it went that far.</summary>
    public static string? Verdict(TripOutcome? outcome) => outcome switch
    {
        TripOutcome.Delivered => "Trip delivered",
        TripOutcome.DeliveredLate => "Delivered late",
        TripOutcome.Alternate => "Landed at the alternate",
        TripOutcome.Diverted => "Diverted",
        TripOutcome.Stranded => "The client was stranded",
        TripOutcome.Voided => "Trip voided",
        _ => null,
    };

    /// <summary>The distance a track covers, for a page that has the whole track rather than just an estimate.</summary>
    public static double? TrackNm(IReadOnlyList<double[]> track)
    {
        // Fewer than two points give null rather than zero, and each leg between neighbouring
        // points is added to the total.
        if (track.Count < 2) return null;
        double nm = 0;
        for (var i = 1; i < track.Count; i++)
            nm += Tracking.GeoMath.DistanceNm(track[i - 1][0], track[i - 1][1], track[i][0], track[i][1]);
        return nm;
    }

    /// <summary>A track thinned to at most <paramref name="max"/> points, evenly spaced, both ends kept.</summary>
    public static IReadOnlyList<double[]> Thin(IReadOnlyList<double[]> track, int max)
    {
        if (max < 2 || track.Count <= max) return track;
        // The step spreads max indices over the whole track, so 101 points thinned to 5 gives step
        // 25 and indices 0, 25, 50, 75, 100. A max below 2 returns the same list unchanged.
        var step = (double)(track.Count - 1) / (max - 1);
        var thinned = new List<double[]>(max);
        for (var i = 0; i < max; i++) thinned.Add(track[(int)Math.Round(i * step)]);
        return thinned;
    }
}
