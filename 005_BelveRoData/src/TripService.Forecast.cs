/*
 * Forecasts how late each stop of a trip will be. It gathers future timed waits, estimates block
 * times for the legs still to fly, and passes both to LateForecast.Of. A shared ForecastPass
 * caches the crew dictionary, the company and whatever the helpers store, so later calls in the
 * same pass skip those queries. Company trips take waits from the aircraft, the company pilot and,
 * at depth zero, the trips queued ahead. Crew trips take waits from the captain's legs, and the
 * copilot's arrival applies to both kinds of trip.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Forecasts each remaining stop of the trip from what it waits on: the aircraft, the company pilot or the crew, and any leg now in the air.</summary>
    private async Task<IReadOnlyList<StopForecast>> ForecastAsync(SaveDbContext db, Trip trip, CancellationToken ct = default, ForecastPass? pass = null, int depth = 0)
    {
        // Trips that LateForecast does not forecast return an empty list before any database work.
        if (!LateForecast.Forecasts(trip))
            return Array.Empty<StopForecast>();

        pass ??= new ForecastPass();
        // The time is read once, so every comparison below uses the same instant.
        var now = Now;
        var aircraft = await ForecastAircraftAsync(db, trip, pass, ct);
        // With no aircraft the origin is empty, though AheadAsync may still replace it for
        // accepted company trips.
        var origin = aircraft?.LocationIcao ?? "";
        var waits = new List<LateWait>();
        LiveLeg? live = null;

        if (aircraft is not null)
        {
            // Only times still in the future become waits, so a delivery or shop visit that has
            // already ended adds nothing.
            if (aircraft.DeliveryDueUtc is { } due && due > now)
                waits.Add(new LateWait(due, string.Create(Inv, $"{aircraft.Registration} lands at {aircraft.LocationIcao} at {due:HH:mm}Z (a delivery or a hired ferry)")));
            if (aircraft.InMaintenanceUntilUtc is { } shop && shop > now)
                waits.Add(new LateWait(shop, string.Create(Inv, $"{aircraft.Registration} is in the shop until {shop:ddd HH:mm}Z")));
        }

        // Only crew with a CompanyId are loaded, and the dictionary is cached on the pass.
        var crew = pass.Crew ??= await db.Crew.AsNoTracking()
            .Where(c => c.CompanyId != null)
            .ToDictionaryAsync(c => c.Id, ct);

        if (!trip.IsCrewTrip)
        {
            // SingleAsync throws unless exactly one company row exists.
            var company = pass.Company ??= await db.Companies.AsNoTracking().SingleAsync(ct);
            if (company.PilotArrivesUtc is { } lands && lands > now)
                waits.Add(new LateWait(lands, string.Create(Inv, $"You land at {company.PilotLocationIcao} at {lands:HH:mm}Z by airline")));

            // Only the top-level call (depth 0) looks at the trips ahead, and that call may move
            // the origin.
            if (trip.Status == TripStatus.Accepted && depth == 0)
                origin = await JetPositionAsync(db, trip, pass, origin, waits, aircraft, ct);
        }
        else
        {
            var captain = trip.CaptainId is { } captainId ? crew.GetValueOrDefault(captainId) : null;
            var legs = await db.CrewLegs.AsNoTracking()
                .Where(l => l.TripId == trip.Id && l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
                .OrderBy(l => l.Sequence)
                .ToListAsync(ct);

            // The first leg in Sequence order that has no block-out is the next departure. The
            // captain's airline arrival counts only when no such leg exists.
            var next = legs.FirstOrDefault(l => l.BlockOutUtc is null);
            if (next is not null)
            {
                if (next.PlannedBlockOutUtc > now)
                    waits.Add(new LateWait(next.PlannedBlockOutUtc, string.Create(Inv, $"Capt. {captain?.Name ?? "your crew"} leaves {next.FromIcao} at {next.PlannedBlockOutUtc:HH:mm}Z by the crew's plan")));
            }
            else if (captain?.ArrivesUtc is { } arrives && arrives > now)
            {
                waits.Add(new LateWait(arrives, string.Create(Inv, $"Capt. {captain.Name} lands at {captain.LocationIcao} at {arrives:HH:mm}Z by airline")));
            }

            var airborne = legs.FirstOrDefault(l => l.BlockOutUtc is not null && l.BlockInUtc is null);
            if (airborne is not null)
            {
                // An overdue planned block-in is clamped to now, so a planned 14:10 seen at 14:25
                // gives an ETA of 14:25.
                var eta = airborne.PlannedBlockInUtc > now ? airborne.PlannedBlockInUtc : now;
                live = new LiveLeg(airborne.TripLegId, eta, string.Create(Inv, $"ETA {eta:HH:mm}Z by the crew's plan"));
            }
        }

        if (trip.CopilotId is { } copilotId
            && crew.GetValueOrDefault(copilotId) is { } copilot
            && copilot.ArrivesUtc is { } copilotLands
            && copilotLands > now)
        {
            waits.Add(new LateWait(copilotLands, string.Create(Inv, $"{copilot.Name} lands at {copilot.LocationIcao} at {copilotLands:HH:mm}Z by airline")));
        }

        var planned = LateForecast.Planned(trip, origin);
        var blocks = new Dictionary<TripLeg, TimeSpan>();
        // Block times are computed only for planned or in-flight legs, and any other leg is looked
        // up as a zero TimeSpan at the end.
        foreach (var leg in planned.Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched))
            blocks[leg] = await RealBlocksAsync(leg, trip, pass, aircraft?.Type, ct);

        // On company trips, live starts out null, so it is set only from the first leg that
        // LegProgress reports as having left.
        if (!trip.IsCrewTrip && planned.FirstOrDefault(LegProgress.HasLeft) is { } left)
            live = await LiveLegAsync(trip, left, blocks.GetValueOrDefault(left), ct);

        return LateForecast.Of(trip, planned, new LateFacts(now, waits, l => blocks.GetValueOrDefault(l), live), LateOptions);
    }
}
