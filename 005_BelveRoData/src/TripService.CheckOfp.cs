/*
 * Checks an OFP against the active trip's next leg and builds a booking clash test. The OFP check
 * reads everything untracked and returns null when there is nothing to check. The clash finder
 * loads pending contract flights once and returns a closure for testing each candidate trip.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public async Task<(TripLeg Leg, OfpCheck Check)?> CheckOfpAsync(OfpSummary ofp, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);

        var trip = await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
        // Returns null when no trip is active or the trip has no next leg.
        if (trip is null || TripRules.NextLeg(trip) is not { } leg)
            return null;

        var aircraft = await AircraftForAsync(db, trip, ct)
            ?? throw new InvalidOperationException("No aircraft for this trip.");

        // A courier-charged leg has no baggage shortfall. Otherwise the OFP takeoff fuel feeds the
        // bags-left estimate.
        var shortfall = await CourierChargedAsync(db, trip, leg, ct)
            ? null
            : await BagsLeftAsync(db, trip, leg, aircraft.Type, PilotsOn(trip, leg, aircraft.Type),
                OfpTakeoffFuelLb(ofp), ct, await ExtraPaxOpenAsync(db, leg, ct));

        // The OFP block time replaces the stored one only while relief crew is worked out. It is
        // then restored, so the returned leg keeps its stored value.
        var savedBlock = leg.OfpPlannedBlockMinutes;
        leg.OfpPlannedBlockMinutes = ofp.PlannedBlockMinutes ?? savedBlock;
        var relief = await ReliefNeededAsync(db, trip, leg, aircraft.Type, ct);
        // Negative relief counts become zero.
        var extraCrew = Math.Max(0, relief.Item1);
        leg.OfpPlannedBlockMinutes = savedBlock;

        var journey = Journey(trip, leg);
        var check = OfpCheck.For(ofp, leg, trip, aircraft, aircraft.Type, shortfall, LuggageOn,
            journey[journey.Count - 1].ToIcao, extraCrew);

        var beyondReach = await BeyondReachAsync(leg, aircraft.Type, ct);
        // A range error, if any, is appended to the check's errors.
        return (leg, beyondReach is null
            ? check
            : check with { Errors = [.. check.Errors, beyondReach] });
    }

    /// Book_Flight's detour check: the same flight put before the one being placed
    /// — the IDENTICAL city pair, not the same destination by any route — would
    /// deliver her and take her back in one move (TripTimings.Clash).
    private async Task<Func<Trip, BookingClash>> ClashFinderAsync(
        SaveDbContext db, Company company, IReadOnlyList<Trip> inHand, IReadOnlyList<Trip> booked,
        CancellationToken ct, IReadOnlyList<Trip> queued, Guid? activeAircraftId)
    {
        // This query is left unmaterialised so it runs as a subquery inside the next one.
        var activeContracts = db.Contracts
            .Where(c => c.Status == ContractStatus.Active && c.CompanyId == company.Id)
            .Select(c => c.Id);
        var contractFlights = await db.ContractOccurrences
            .AsNoTracking()
            .Where(o => o.Status == OccurrenceStatus.Scheduled
                     && activeContracts.Contains(o.ContractId))
            .ToListAsync(ct);

        // Now is captured once, so every call of the closure uses the same instant.
        var now = Now;
        // The player's own trips all share the one jet; a crew-queued trip counts only on the active
        // aircraft.
        var others = inHand.Concat(booked)
            .Concat(queued.Where(q => q.BookedAircraftId == null || q.BookedAircraftId == activeAircraftId))
            .DistinctBy(t => t.Id).ToList();
        return trip =>
        {
            if (others.FirstOrDefault(o => o.Id != trip.Id && TripTimings.Clash(trip, o, now, _money.Penalties)) is { } with)
                return new BookingClash(string.Create(Inv,
                    $"Clashes with {with.ClientName}'s {Itinerary.Route(with, " → ")}, {TripRules.DepartsUtc(with):ddd HH:mm}Z."), with.Id);
            // A contract flight clashes when it leaves while the trip would be under way.
            var timing = TripTimings.Of(trip, now, _money.Penalties);
            return contractFlights.FirstOrDefault(o => o.DepartsUtc < timing.LatestStartUtc + timing.Duration
                    && o.DepartsUtc.AddHours(o.BlockHours) > timing.ReadyUtc) is { } flight
                ? new BookingClash(string.Create(Inv,
                    $"Clashes with the contract flight {flight.FromIcao} → {flight.ToIcao}, {flight.DepartsUtc:ddd HH:mm}Z."), flight.TripId)
                : null!;
        };
    }
}
