/*
 * Builds a per-leg crew roster for one trip and checks each leg's riders against seats and lift.
 * RidersAsync reads the trip and its legs, collects confirmed crew tickets for those legs, and
 * matches them to the roster from FreeRidersAsync. Each leg's seat count comes from CabinRules.
 * LegIssuesAsync takes a leg's rider count and returns readable issue messages, adding a payload
 * check only when luggage options are set.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Trips over EF Core — the place where flying meets the database.</summary>
public sealed partial class TripService : ITripService
{
    /// <summary>The current riders on every leg of a trip, in order.</summary>
    public async Task<IReadOnlyList<LegRiders>> RidersAsync(CancellationToken ct = default)
    {
        var crewOptions = _crewTime;
        // Null crew options or disabled riders give an empty list before any database work.
        if (crewOptions?.Riders is not { Enabled: true }) return [];
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Only the first trip matching this filter is read, and its legs are loaded with it.
        var trip = await db.Trips.AsNoTracking()
            .Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null && !t.IsFreelance, ct);
        if (trip is null) return [];
        var legs = trip.Legs
            .Where(l => l.Status is LegStatus.Pending or LegStatus.Flown && l.FromIcao != l.ToIcao)
            .OrderBy(l => l.Sequence).ToList();
        if (legs.Count == 0) return [];
        // Just enough tickets to find who rode which leg — the roster is the crew, not the passengers.
        var tickets = (await db.TravelTickets.AsNoTracking()
                .Where(t => t.TripLegId != null && t.Kind == TicketKind.Airline && t.Status == TicketStatus.Booked)
                .ToListAsync(ct)).Where(t => legs.Any(l => l.Id == t.TripLegId)).ToList();
        var roster = await FreeRidersAsync(db, trip, ct);
        var options = new List<LegRiders>();
        foreach (var leg in legs)
        {
            var jet = leg.AircraftId is { } id ? await db.Aircraft.AsNoTracking().Include(a => a.Type).SingleOrDefaultAsync(a => a.Id == id, ct) : null;
            // Tickets without a crew id are skipped, and a member ticketed twice on a leg counts
            // once.
            var ids = tickets.Where(t => t.TripLegId == leg.Id).Select(t => t.CrewMemberId).OfType<Guid>().ToHashSet();
            // Seats are 0 when the leg has no aircraft type or CabinRules gives null; crew missing
            // from the roster are left out.
            options.Add(new LegRiders(leg.Id, leg.Sequence, leg.FromIcao, leg.ToIcao,
                jet?.Type is null ? 0 : CabinRules.Seats(jet, _cabinRules) ?? 0,
                roster.Where(c => ids.Contains(c.Id))
                    .Select(c => new RiderRow(c.Id, c.Name, c.LocationIcao, c.LocationIcao == leg.FromIcao, true)).ToList()));
        }
        return options;
    }

    // The riders on a leg against the cabin's seats and, with luggage rules set, against what the jet lifts.
    async Task<IReadOnlyList<string>> LegIssuesAsync(Core.Domain.Aircraft? jet, int riders, TripLeg leg, Trip trip, CancellationToken ct)
    {
        // No riders means nothing to check, even on a leg with no aircraft.
        if (riders == 0) return [];
        var jetType = jet?.Type;
        if (jetType is null) return ["The leg has no aircraft yet."];
        var issues = new List<string>();

        var cabinSeats = CabinRules.Seats(jet, _cabinRules!);
        var seats = cabinSeats ?? 0;
        // For example, 8 riders in a cabin of 6 seats adds one issue.
        if (riders > seats) issues.Add($"The {jetType.DisplayName} seats {seats}.");

        if (_luggageRules is { } luggage1)
        {
            // An unknown distance or fuel burn counts as 0.
            var legNm = await DistanceNmAsync(leg.FromIcao, leg.ToIcao, ct) ?? 0;
            var burnGalPerHour = _money.CostsFor(jetType.JetCardName)?.FuelBurnGalPerBlockHour ?? 0;
            var legFuel = Luggage.LegFuelLb(legNm, jetType, burnGalPerHour, luggage1.EstimateAlternateNm,
                              _crewTime?.Ai.ReserveMinutes ?? 0, _money.BlockTime, _money.Fuel);
            // Bags default to 1 without crew options and never go below 0; 3 riders at 90 kg with
            // 2 bags of 20 kg weigh 390 kg.
            double crewWeight = riders * (luggage1.CrewKg + Math.Max(0, _crewTime?.Riders.BagsEach ?? 1) * Luggage.BagKg(LuggageHaul.Domestic, luggage1));
            // A null limit means no payload issue is raised.
            var limit = Luggage.Limit(jetType, PilotsOn(trip, leg, jetType), legFuel?.TripLb, legFuel?.ReserveLb ?? 0, luggage1);
            if (limit is not null && crewWeight > limit.LimitKg)
                issues.Add(string.Create(RidersCulture, $"{riders} riders with their bags weigh {crewWeight:N0} kg. With its pilots and the fuel for {leg.FromIcao} → {leg.ToIcao}, the {jetType.DisplayName} lifts {limit.LimitKg:N0} kg."));
        }
        return issues;
    }
}
