/*
 * Gathers airport traffic from three sources (accepted trips, open jobs and today's flight logs)
 * into one list of from, to, start and end observations, then ranks it through
 * AirportBoards.Busiest. The full top-twenty ranking is stored with an expiry in the shared
 * _busiest field, and each call returns a fresh list of the first count entries.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class OperatorService
{
    public async Task<IReadOnlyList<BusyField>> BusiestAsync(int count = 8,
        CancellationToken ct = default)
    {
        // A count of 0 becomes 1 and 50 becomes 20, so the cached twenty-entry ranking always
        // covers the request.
        count = Math.Clamp(count, 1, 20);
        // The cache holds until its expiry instant passes, and the slice below is a new list
        // rather than the cached one.
        if (_busiest is { } cached && cached.At > Now)
        {
            var sliced = new List<BusyField>();
            sliced.AddRange(cached.Fields.Take(count));
            return sliced;
        }

        // Now is read once so every date boundary, leg filter and cache expiry uses the same
        // instant.
        var now = Now;
        var today = now.Date;
        var tomorrow = today.AddDays(1);

        var flightObservations = new List<(string From, string To, DateTime StartUtc, DateTime EndUtc)>();

        await using (var db = await saveFactory.CreateDbContextAsync(ct))
        {
            // The named Company filter is lifted here and in each query, so rows from all
            // companies are read.
            var sandboxes = await db.Companies.IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(c => c.IsSandbox)
                .Select(c => c.Id)
                .ToListAsync(ct);

            // Every accepted trip from the last two days, each leg timed as the live flights time it.
            var trips = await db.Trips.IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(t => t.Status == TripStatus.Accepted
                            && t.DepartureWindowStartUtc < tomorrow
                            && t.DepartureWindowStartUtc >= today.AddDays(-2))
                .ToListAsync(ct);
            // The leg's index within its itinerary is passed to LiveFlights.Times along with the
            // trip and leg.
            foreach (var t in trips)
                foreach (var (leg, i) in Itinerary.Of(t).Select((l, i) => (l, i)))
                {
                    var (dep, arr) = LiveFlights.Times(t, leg, i);
                    flightObservations.Add((leg.FromIcao, leg.ToIcao, dep, arr));
                }

            // Open jobs, each leg timed from its window start for its block hours (at least a quarter hour).
            var jobs = await db.Trips.IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(t => t.CompanyId != null
                            && !sandboxes!.Contains(t.CompanyId.Value)
                            && (t.Status == TripStatus.Open || t.Status == TripStatus.Booked)
                            && t.DepartureWindowStartUtc < tomorrow)
                .ToListAsync(ct);
            // Legs whose window has already ended are skipped; a leg of 0.1 block hours is
            // stretched to 0.25, fifteen minutes.
            foreach (var j in jobs)
                foreach (var leg in Itinerary.Of(j).Where(l => l.WindowEndUtc > now))
                    flightObservations.Add((leg.FromIcao, leg.ToIcao, leg.WindowStartUtc,
                        leg.WindowStartUtc.AddHours(Math.Max(0.25, leg.BlockHours))));

            // Flights that took off or landed today.
            var logs = await db.FlightLogs.IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(f => !sandboxes!.Contains(f.CompanyId))
                .Where(f => (f.TakeoffUtc >= today && f.TakeoffUtc < tomorrow)
                            || (f.LandingUtc >= today && f.LandingUtc < tomorrow))
                .Select(f => new { f.DepartureIcao, f.ArrivalIcao, f.TakeoffUtc, f.LandingUtc })
                .ToListAsync(ct);
            // Absent arrival or times become an empty code or DateTime.MinValue, so every log
            // still adds one observation.
            foreach (var f in logs)
                flightObservations.Add((f.DepartureIcao, f.ArrivalIcao ?? "",
                    f.TakeoffUtc ?? DateTime.MinValue, f.LandingUtc ?? DateTime.MinValue));
        }

        // The ranking always asks for twenty, whatever count is, so the cached list can serve any
        // later request.
        var all = AirportBoards.Busiest(flightObservations, now, 20);
        _busiest = (now + Keep, all);
        var taken = new List<BusyField>();
        taken.AddRange(all.Take(count));
        return taken;
    }
}
