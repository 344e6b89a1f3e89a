/*
 * Builds the geometry the Charts board paints: one pin for each airfield that some job departs
 * from or turns back at, route lines between consecutive placed points, and fuel-stop pins. Dots
 * walks each job's itinerary and tallies departures, arrivals and jobs per field, ignoring case.
 * It relies on Turn to decide which field counts as a job's arrival, then emits pins in code
 * order. Route walks the flown route and joins each placeable field to the previous one. Fields
 * the lookup cannot place are skipped rather than failing.
 */
using BelveRo.App.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.App.Pages;

/// <summary>
/// Picks the geometry the Charts board draws: the airfield dots, the route
/// lines between them and the fuel-stop pins. Every view paints from what
/// these return.
/// </summary>
public static class BoardEarth
{
    /// <summary>Id prefix of a fuel-stop pin.</summary>
    public const string Stop = "stop:";

    /// <summary>
    /// The airfield dots a Charts view draws for <paramref name="jobs"/>.
    ///
    /// An airfield that a job <em>starts</em> from is counted for that job's
    /// departure, one where the job turns back for its arrival. Fields in
    /// <paramref name="leaveOut"/> are skipped unless they are
    /// <paramref name="keptTo"/>, and fields that cannot be placed are skipped.
    /// </summary>
    public static List<EarthPin> Dots(
        IEnumerable<Trip> jobs,
        Func<string, GeoPoint?> at,
        Func<string, string> name,
        IReadOnlySet<string>? leaveOut = null,
        string? keptTo = null)
    {
        // departures, arrivals and jobs: how many jobs touch each field, as
        // what and how many of them.
        var counts = new Dictionary<string, (int Departures, int Arrivals, int Jobs)>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            // A job with no legs adds nothing to any field.
            var route = Itinerary.Of(job);
            if (route.Count is 0) continue;
            var from = route[0].FromIcao;
            var turn = Turn(job, at);
            // Distinct counts each field once per job, however often the route passes it, so Jobs
            // is the number of jobs touching that field. Legs A→B and B→A yield A and B, not A, B,
            // B, A.
            foreach (var icao in route.SelectMany(l => (string[]) [l.FromIcao, l.ToIcao]).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (icao.Length is 0) continue;
                var c = counts.GetValueOrDefault(icao);
                // The first field is a departure; the turn counts as an
                // arrival unless it is the first field itself.
                counts[icao] = (
                    c.Departures + (string.Equals(icao, from, StringComparison.OrdinalIgnoreCase) ? 1 : 0),
                    c.Arrivals + (turn is not null && string.Equals(icao, turn, StringComparison.OrdinalIgnoreCase)
                                  && !string.Equals(icao, from, StringComparison.OrdinalIgnoreCase) ? 1 : 0),
                    c.Jobs + 1);
            }
        }

        var pins = new List<EarthPin>();
        // Sorting by code gives the same pin order for the same counts, whatever order the jobs
        // arrived in.
        foreach (var (icao, (departures, arrivals, count)) in counts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            var kept = keptTo is not null && Same(icao, keptTo);
            // A field that is only passed through, such as a middle stop of a round trip, has zero
            // departures and zero arrivals, so it gets no dot. The kept field escapes leaveOut but
            // still needs a count.
            if (departures + arrivals <= 0 || (!kept && leaveOut is not null && leaveOut.Contains(icao)))
                continue;
            if (at(icao) is not { } point)
                continue;
            // A field that is the departure of one job and the turn of another gets Both. With 2
            // departures and 1 arrival, its second line reads "2 departures, 1 arrival".
            pins.Add(new(
                point,
                departures > 0 && arrivals > 0 ? Controls.EarthPinKind.DepartureArrival
                    : departures > 0 ? Controls.EarthPinKind.Departure
                    : Controls.EarthPinKind.Arrival,
                "airport:" + icao,
                $"{icao} {name(icao)}\n{Counts(departures, arrivals)}\n{(kept ? "Click to show every job" : keptTo is not null ? "Click for its jobs" : count is 1 ? "Click for its job" : $"Click for its {count} jobs")}"));
        }
        return pins;
    }

    /// <summary>
    /// Where <paramref name="job"/> turns back. A job that does not end where
    /// it began turns at its last stop. A round trip turns at the stop
    /// farthest from its first field; when the first field cannot be placed
    /// the first other stop stands in, and a job that never leaves its first
    /// field has no turn.
    /// </summary>
    public static string? Turn(Trip job, Func<string, GeoPoint?> at)
    {
        // The stops are each leg's start plus the destination, so legs A→B and B→A give A, B, A.
        // With no legs the list holds only the destination, which equals itself, so the result is
        // null.
        var stops = Itinerary.Of(job).Select(l => l.FromIcao).Append(job.DestinationIcao).ToList();
        // It does not end where it begins, so the last stop is the turn.
        if (!Same(stops[^1], stops[0]))
            return stops[^1];
        var seen = stops.Where(s => !Same(s, stops[0])).ToList();
        if (seen.Count is 0) return null;
        // The first field cannot be measured, so there is no far end to prefer.
        if (at(stops[0]) is not { } home) return seen[0];
        // Stops that cannot be placed are dropped before ranking, and the stop with the largest
        // Earth.Degrees from home wins. For A, B, C, A with C the farthest, the turn is C. If no
        // other stop can be placed, the first other stop is used.
        return seen.Where(icao => at(icao) is not null).OrderByDescending(s => Earth.Degrees(home, at(s)!.Value)).FirstOrDefault() ?? seen[0];
    }

    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>"1 departure", "1 arrival", or both joined: one airfield's two numbers.</summary>
    public static string Counts(int departures, int arrivals) =>
        string.Join(", ",
            new[] { departures > 0 ? $"{departures} departure{(departures == 1 ? "" : "s")}" : null,
                    arrivals > 0 ? $"{arrivals} arrival{(arrivals == 1 ? "" : "s")}" : null }.OfType<string>());

    /// <summary>
    /// Adds the flown route of <paramref name="job"/> to <paramref name="legs"/>,
    /// one line per stretch between two different points, and a pin for each
    /// fuel stop to <paramref name="stops"/> when it is given.
    /// </summary>
    public static void Route(
        Trip job,
        Func<string, GeoPoint?> at,
        Controls.EarthLegKind kind,
        List<EarthLeg> legs,
        List<EarthPin>? stops = null,
        Func<string, string?>? name = null)
    {
        // last holds the previous placed point, so an unplaceable field is bridged over: A, X
        // (unplaced), B draws a single line A→B.
        GeoPoint? last = default;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (icao, isStop) in Itinerary.FlownRoute(job))
            if (at(icao) is { } point)
            {
                // Two consecutive fields at identical coordinates draw no zero-length line, but
                // last still moves on.
                if (last is { } before && (before.Lat != point.Lat || before.Lon != point.Lon))
                    legs.Add(new(before, point, kind));
                last = point;

                // A fuel stop gets one pin, however often the route passes it.
                if (isStop && stops is not null && seen.Add(icao))
                    stops.Add(new(point, Controls.EarthPinKind.FuelStop, Stop + icao,
                        $"{icao} {name?.Invoke(icao) ?? icao}\nFuel stop"));
            }
    }

    /// <summary>The airfield codes along a job's flown route.</summary>
    public static IEnumerable<string> Airports(Trip job) =>
        Itinerary.FlownRoute(job).Select(r => r.Item1);
}
