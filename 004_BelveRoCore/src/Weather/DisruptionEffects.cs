/*
 * Decides what an open airport disruption does to trips. For a booked trip it pushes a weather
 * delay past the reopening, and for an open job departing the closed airport it moves the start
 * window or expires the job. Both methods change the trip they are given in place and report
 * whether they did. Each one first checks that the disruption is still open, so calling it again
 * for a disruption that has ended does nothing. Waive relies on NextClientLeg to decide whether
 * the trip touches the airport at all.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Weather;

/// <summary>Applies weather to accepted jobs and open flying.</summary>
public static class DisruptionEffects
{
    /// <summary>
    /// The leg a crew is still to fly: the first occupied leg, by sequence, that is pending or
    /// in flight; landed legs do not count; a trip without legs reads as one.
    /// </summary>
    public static (string From, string To)? NextClientLeg(Trip trip)
    {
        // A trip with no legs is read as a single leg from its origin to its destination, so it
        // still counts as touching either airport.
        if (trip.Legs.Count == 0)
        {
            return (trip.OriginIcao, trip.DestinationIcao);
        }

        var leg = trip.Legs
            .Where(l => l.IsOccupied && l.Status is LegStatus.Pending or LegStatus.Dispatched)
            .OrderBy(l => l.Sequence)
            .FirstOrDefault();
        // Null when no occupied leg is pending or flying, for example when every occupied leg has
        // landed; Waive then returns false.
        return leg == null ? null : (leg.FromIcao, leg.ToIcao);
    }

    /// <summary>
    /// Waives a booked job's wave off a closed airport: push the delay past the reopening
    /// (with grace) and log it. Returns false when there is nothing to do.
    /// </summary>
    public static bool Waive(
        Trip trip, AirportDisruption d, DateTime nowUtc, DisruptionOptions o)
    {
        if (trip.Status is not (TripStatus.Accepted or TripStatus.Booked) || !d.IsOpen)
        {
            return false;
        }

        // Only the leg that is still to fly counts, pending or in flight alike;
        // an unflown trip's next leg is its first.
        var next = NextClientLeg(trip);
        // The next leg matters whether the closed airport is its departure or its arrival.
        if (next is not var (nextFrom, nextTo)
            || (nextFrom != d.AirportIcao && nextTo != d.AirportIcao))
        {
            return false;
        }

        // For example, an expected end of 14:00 with BookedGraceHours of 1.5 gives a release of
        // 15:30.
        var releaseUtc = d.ExpectedEndUtc.AddHours(o.BookedGraceHours);
        // A delay is only ever pushed later, never shortened, so a repeat check with the same
        // expected end neither changes the delay nor adds a log line.
        if (trip.WeatherDelayUntilUtc is { } current && current >= releaseUtc)
        {
            return false;
        }

        trip.WeatherDelayUntilUtc = releaseUtc;
        var note = $"{nowUtc:yyyy-MM-dd HH:mm}Z {d.Headline}: delay waived to {releaseUtc:HH:mm}Z (automatic): {d.Metar}";
        // Notes are appended one per line, so the log keeps every waiver in order.
        trip.WeatherLog = string.IsNullOrEmpty(trip.WeatherLog)
            ? note : trip.WeatherLog + Environment.NewLine + note;
        return true;
    }

    /// <summary>
    /// Moves an open job (created, not accepted) whose start falls inside a closure out to
    /// the moment the airport reopens - rounded up to the quarter hour - keeping its send
    /// period, or expires it when it is multi-leg or bound to a deadline or an event.
    /// </summary>
    public static OpenJobChange MoveOpenJob(Trip job, AirportDisruption d, DateTime nowUtc)
    {
        // The job is left alone when it is not Created, when the disruption has ended, when it
        // departs from another airport, when its window already starts at or after the reopening,
        // or when it has already expired.
        if (job.Status != TripStatus.Open || !d.IsOpen
            || job.OriginIcao != d.AirportIcao
            || job.DepartureWindowStartUtc >= d.ExpectedEndUtc
            || (job.ExpiresUtc is { } live && live <= nowUtc))
        {
            return OpenJobChange.None;
        }

        // Only a single-leg job with no deadline and no event is moved; any other expires.
        if (Itinerary.IsMultiLeg(job) || job.DeadlineUtc is not null || job.EventId != null)
        {
            // Expiring sets the expiry to now, so the live check above skips this job on any later
            // call.
            job.ExpiresUtc = nowUtc;
            return OpenJobChange.Expired;
        }

        // For example, a 13:10 to 15:10 window with reopening at 14:05 and a quarter-hour round-up
        // moves to 14:15 to 16:15; the 1:05 shift is added to the expiry too.
        var moveTo = TimeRounding.Up(d.ExpectedEndUtc, TimeRounding.Quarter);
        var shift = moveTo - job.DepartureWindowStartUtc;
        job.DepartureWindowStartUtc = moveTo;
        job.DepartureWindowEndUtc += shift;
        job.ExpiresUtc = job.ExpiresUtc is { } exp ? exp + shift : null;
        // A flight restriction keeps its cause as written after a comma, while a weather cause is
        // lowercased into the phrase.
        job.DisruptionNote = d.IsTfr
            ? $"Delayed: {d.AirportIcao}, {d.Cause}"
            : $"Delayed: {d.AirportIcao} {d.Cause.ToLowerInvariant()}";
        return OpenJobChange.Moved;
    }
}
