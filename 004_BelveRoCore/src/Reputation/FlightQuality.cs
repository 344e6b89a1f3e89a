/*
 * Rates a flight log as a fixed sequence of items. Each item is either met, with a delta of 0, or
 * missed, with MissDelta and an optional detail. A cold start is added as an item that is always
 * met and carries ColdStartDelta. Combine joins the items of several flights, and Reason and Line
 * turn a rating into text through the shared Named and Join helpers.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Reputation;

/// <summary>
///     Options the flight-quality ratings run on, from the settings file.
/// </summary>
public sealed class FlightQualityOptions
{
    /// <summary>ICAO codes of regional and VVIP types that are turboprops, not jets.</summary>
    public List<string> TurbopropIcaos { get; set; } = [];

    /// <summary>Reputation change for each missed item.</summary>
    public double MissDelta { get; set; }

    /// <summary>Reputation change for a cold start.</summary>
    public double ColdStartDelta { get; set; }

    /// <summary>Seconds past a limit that still count as met.</summary>
    public double ToleranceSeconds { get; set; }
}

/// <summary>
///     One rated item of a flight: whether it was met, its reputation change, and a detail when missed.
/// </summary>
public sealed record FlightQualityItem(string Name, bool Met, double Delta, string? Detail = null);

/// <summary>
///     The flight-quality items of one flight or of several.
/// </summary>
public sealed record FlightQualityRating(IReadOnlyList<FlightQualityItem> Items)
{
    /// <summary>The name of the cold-start item.</summary>
    public const string ColdStartName = "a cold start";

    public double Delta => Items.Sum(i => i.Delta);
    public IReadOnlyList<FlightQualityItem> Missed => Items.Where(i => !i.Met).ToList();
    /// <summary>
    /// The cold-start item is always created as met, so it never appears in Missed, but its delta
    /// still counts in Delta.
    /// </summary>
    public int ColdStarts => Items.Count(i => i.Name == ColdStartName);
}

/// <summary>
///     The flight-quality ratings: flap checks on a jet, overspeed minutes, taxi speed, gear and flap speeds, and a cold
///     start.
/// </summary>
public static class FlightQuality
{
    /// <summary>A flap setting at or below this counts as flaps up.</summary>
    private const double FlapsUp = 0.01;

    /// <summary>
    ///     Whether an aircraft type is a jet; an unknown class counts as one.
    /// </summary>
    public static bool IsJet(AircraftType type, FlightQualityOptions o)
    {
        // Regional and Vvip types are jets unless their ICAO code is in TurbopropIcaos, compared
        // case-insensitively. Any class not listed here counts as a jet.
        return type.Class switch
        {
            AircraftClass.PistonSingle or AircraftClass.PistonTwin or AircraftClass.Turboprop => false,
            AircraftClass.Regional or AircraftClass.Vvip =>
                !o.TurbopropIcaos.Contains(type.Icao ?? "", StringComparer.OrdinalIgnoreCase),
            _ => true
        };
    }

    /// <summary>
    ///     How the logged flight went; null when the log does not record whether the start was cold.
    /// </summary>
    public static FlightQualityRating? Rate(FlightLog log, AircraftType? type, FlightQualityOptions o)
    {
        // Returning null rather than an empty rating lets callers tell an unrated flight from a
        // clean one.
        if (log.ColdStart is not { } coldStart)
            return null;

        var items = new List<FlightQualityItem>();

        // Flaps set for takeoff, checked on jets only
        if (log.TakeoffUtc is not null && log.FlapsAtTakeoff is { } takeoffFlap && type != null && IsJet(type, o))
            Held("flaps set for takeoff", takeoffFlap > FlapsUp);

        // Flaps set for landing, on any aircraft
        if (log.LandingUtc is not null && log.FlapsAtLanding is { } landingFlap)
            Held("flaps set for landing", landingFlap > FlapsUp);

        // Air-speed limits are rated only when a takeoff was recorded, while taxi speed below is
        // rated on every rated flight. With ToleranceSeconds 2, 2 s of overspeed is met and 3 s is
        // missed.
        if (log.TakeoffUtc is not null)
        {
            // No overspeed
            Held("no overspeed", log.OverspeedSeconds <= o.ToleranceSeconds,
                FormattableString.Invariant($"{log.OverspeedSeconds:0} s"));
            // Held its flap-limiting air speed
            Held("flaps within their limit speed", log.FlapOverspeedSeconds <= o.ToleranceSeconds,
                FormattableString.Invariant($"{log.FlapOverspeedSeconds:0} s"));
            // Held its undercarriage's limiting air speed
            Held("gear within its limit speed", log.GearOverspeedSeconds <= o.ToleranceSeconds,
                FormattableString.Invariant($"{log.GearOverspeedSeconds:0} s"));
        }

        // Taxied at taxi speed
        Held("taxi speed", log.TaxiOverSpeedSeconds <= o.ToleranceSeconds,
            log.MaxTaxiSpeedKt is { } kt ? FormattableString.Invariant($"up to {kt:0} kt") : null);

        // A cold start
        if (coldStart)
            items.Add(new FlightQualityItem(FlightQualityRating.ColdStartName, true, o.ColdStartDelta));

        return new FlightQualityRating(items);

        void Held(string name, bool met, string? detail = null)
        {
            // A met item always has delta 0 and no detail, so the detail only shows when the item
            // is missed.
            items.Add(new FlightQualityItem(name, met, met ? 0 : o.MissDelta, met ? null : detail));
        }
    }

    /// <summary>
    ///     The items of a trip's flights, in order, as one rating.
    /// </summary>
    public static FlightQualityRating Combine(IEnumerable<FlightQualityRating> flights)
    {
        return new FlightQualityRating(flights.SelectMany(f => f.Items).ToList());
    }

    /// <summary>
    ///     A short reason for a run of flights' ratings: what was missed, then any cold starts; plain text.
    /// </summary>
    public static string Reason(FlightQualityRating r)
    {
        var parts = new List<string>();
        // Misses with the same name collapse into one phrase. For example, taxi speed missed on
        // two flights gives "taxi speed on 2 flights", while a single miss keeps its detail. The
        // result is empty when nothing was missed and there was no cold start.
        var missed = r.Missed
            .GroupBy(i => i.Name)
            .Select(g => g.Count() > 1 ? $"{g.Key} on {g.Count()} flights" : Named(g.First())).ToList();
        if (missed.Count > 0)
            parts.Add("missed " + Join(missed));
        if (r.ColdStarts > 0)
            parts.Add(r.ColdStarts == 1 ? "a cold start" : $"cold starts on {r.ColdStarts} flights");
        return string.Join(", ", parts);
    }

    /// <summary>
    ///     One line of plain text describing a rating and its reputation change.
    /// </summary>
    public static string Line(FlightQualityRating r)
    {
        var parts = new List<string>();
        if (r.Missed.Count > 0)
            parts.Add("missed " + Join(r.Missed.Select(Named)));
        var met = r.Items.Where(i => i.Met && i.Name != FlightQualityRating.ColdStartName).Select(i => i.Name).ToList();
        if (met.Count > 0)
            parts.Add((r.Missed.Count > 0 ? "met " : "") + Join(met));
        if (r.ColdStarts > 0)
            parts.Add("a cold start");
        // The format puts a plus on gains and a minus sign on losses. A small non-zero total such
        // as 0.04 still prints "+0.0".
        var delta = r.Delta == 0 ? "no change to reputation" : $"reputation {r.Delta:+0.0;−0.0} when the trip settles";
        return $"Flight quality: {string.Join("; ", parts)} ({delta}).";
    }

    private static string Named(FlightQualityItem i)
    {
        return i.Detail is null ? i.Name : $"{i.Name} ({i.Detail})";
    }

    private static string Join(IReadOnlyList<string> names)
    {
        // Joins as "a, b and c". One name is returned as it is, and an empty list gives an empty
        // result.
        return names.Count > 1 ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1] : "" + string.Concat(names);
    }

    private static string Join(IEnumerable<string> names)
    {
        return Join(names.ToList());
    }
}
