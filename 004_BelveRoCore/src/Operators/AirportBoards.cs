/*
 * Builds airport traffic views from flight legs: the order of movements at one airport, the
 * ranking of the day's busiest fields, and a leg's calls at a given airport. Each method takes now
 * as a parameter and treats today as now's calendar date.
 */
namespace BelveRo.Core.Operators;

/// <summary>Calls at an airport, and the ranking of today's busiest fields—shared so the boards can't disagree about what a port handled.</summary>
public static class AirportBoards
{
    /// <summary>Movement order: the clock first, then arrivals before departures at the same instant, then registration.</summary>
    public static IReadOnlyList<RampMovement> Order(IEnumerable<RampMovement> moves) =>
        [.. moves.OrderBy(m => m.AtUtc).ThenByDescending(m => m.IsArrival).ThenBy(m => m.Registration, StringComparer.Ordinal)];

    /// <summary>Ranking of airports by today's traffic: each arrival counts toward the field's movements and each departure toward its departures, and the soonest movement still to come is kept per field. Most movements first, then the soonest next movement, then ICAO; at most <paramref name="count"/> fields.</summary>
    public static IReadOnlyList<BusyField> Busiest(IEnumerable<(string Origin, string Destination, DateTime DepartsUtc, DateTime LandsUtc)> legs, DateTime now, int count)
    {
        var today = now.Date;
        // Keys are stored uppercased and compared case-insensitively, so "EGLL" and "egll" add up
        // in one entry.
        var fields = new Dictionary<string, (int Movements, int Departures, DateTime? NextUtc)>(StringComparer.OrdinalIgnoreCase);
        bool Today(DateTime t) => t >= today && t < today.AddDays(1);
        void Add(string icao, bool arrival, DateTime at)
        {
            // Legs with an empty airport code are skipped instead of being counted under an empty
            // key.
            if (icao.Length == 0) return;
            var v = fields.GetValueOrDefault(icao.ToUpperInvariant());
            // Show the NEXT movement still to come, not the last event.
            var next = at > now && (v.NextUtc is null || at < v.NextUtc) ? at : v.NextUtc;
            // Arrivals add to Movements and departures to Departures, so a field with only
            // departures today ranks with zero movements.
            fields[icao.ToUpperInvariant()] = arrival
                ? (v.Movements + 1, v.Departures, next)
                : (v.Movements, v.Departures + 1, next);
        }
        // A leg that crosses midnight contributes only the side that falls today.
        foreach (var (o, d, dep, land) in legs)
        {
            if (Today(dep)) Add(o, false, dep);
            if (Today(land)) Add(d, true, land);
        }
        // Among equal counts, fields with no coming movement sort last. A negative count returns
        // an empty list.
        return [.. fields.Select(f => new BusyField(f.Key, f.Value.Movements, f.Value.Departures, f.Value.NextUtc))
            .OrderByDescending(f => f.Movements).ThenBy(f => f.NextUtc ?? DateTime.MaxValue).ThenBy(f => f.Icao, StringComparer.Ordinal).Take(Math.Max(0, count))];
    }

    /// <summary>One leg's calls at an airport today, the arrival before the departure: whether it is an arrival, the other field, the time, and what the aircraft is doing.</summary>
    public static IEnumerable<(bool Arrival, string Other, DateTime AtUtc, RampWhat What)> Moves(string icao, string fromIcao, string toIcao, DateTime departsUtc, DateTime landsUtc, DateTime now)
    {
        var today = now.Date;
        bool Today(DateTime t) => t >= today && t < today.AddDays(1);
        // The arrival is yielded before the departure. The iterator is lazy, so nothing runs until
        // the result is enumerated.
        if (string.Equals(toIcao, icao, StringComparison.OrdinalIgnoreCase) && Today(landsUtc))
            yield return (true, fromIcao.ToUpperInvariant(), landsUtc, landsUtc > now ? RampWhat.Due : RampWhat.Landed);
        if (string.Equals(fromIcao, icao, StringComparison.OrdinalIgnoreCase) && Today(departsUtc))
            yield return (false, toIcao.ToUpperInvariant(), departsUtc, departsUtc > now ? RampWhat.Leaving : RampWhat.Flying);
    }
}
