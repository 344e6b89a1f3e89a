/*
 * Collects plain-sentence reasons why an aircraft cannot take a trip, adding one for each failed
 * check: delivery, rental, flight, another scheduled trip's legs, open squawks, then charter,
 * cabin and management eligibility. Queued trips skip the flight and other-trip checks. The squawk
 * check also runs only when maintenance options exist and the trip is not a queued one starting
 * beyond the queue lead.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Maintenance;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>
    /// Why the jet can't be given the trip right now, in plain words: its type is unknown,
    /// it is still being delivered, rented out, flying, held by another scheduled trip,
    /// kept back by open maintenance items or short of the charter checks. Empty when it can.
    /// <paramref name="now"/> is the company's notion of today, handed in by the caller.
    /// </summary>
    public async Task<IReadOnlyList<string>> BlockersAsync(
        SaveDbContext db, Aircraft a, Trip trip, DateTime now, CancellationToken ct = default)
    {
        var blockers = new List<string>();
        // An unknown type ends the check at once with that single reason, so no other blockers are
        // gathered.
        var type = a.Type;
        if (type == null)
            return ["Its type isn't in the aircraft table."];

        var span = SpanOf(trip, now);
        // For a queued trip with a 24-hour lead, now Monday 10:00 and a start of Tuesday 12:00,
        // the start falls past Tuesday 10:00, so pastDue is true.
        var pastDue = trip.Status == TripStatus.Booked && span.Item1 > now.AddHours(Ai.QueueLeadHours);

        // A delivery landing exactly at the trip start is not a blocker; only a later one is.
        if (a.DeliveryDueUtc is { } delivery && delivery > span.Item1)
            blockers.Add(string.Create(Inv, $"On its way to {a.LocationIcao}, landing {delivery:ddd dd MMM HH:mm}Z."));

        var rented = FleetService.RentedOutProblem(a);
        if (rented != null) blockers.Add(rented);
        if (trip.Status != TripStatus.Booked && a.InFlightSinceUtc.HasValue)
            blockers.Add("Flying now: it can take a trip once it's parked.");

        // Belt and braces: a leg of another scheduled, uncrewed trip already holds this jet.
        // A queued trip skips this check.
        if (trip.Status != TripStatus.Booked)
        {
            // Only the count of matching legs matters; the selected captain ids are not read.
            var busy = await db.TripLegs.Where(l => l.AircraftId == a.Id && l.TripId != trip.Id)
                .Join(
                    db.Trips.Where(t => t.Status == TripStatus.Accepted && !t.IsFreelance && t.CaptainId == null),
                    l => l.TripId, t => t.Id, (l, t) => t.CaptainId)
                .ToListAsync(ct);
            if (busy.Count > 0) blockers.Add("On your trip in hand.");
        }

        // Open squawks on the jet. Not checked when MaintenanceOptions isn't wired (the unit
        // tests), nor for a queued trip that starts beyond the queue lead hours.
        if (maintenance != null && !pastDue)
        {
            var outstanding = await db.Squawks.AsNoTracking()
                .Where(s => s.AircraftId == a.Id && s.FixedUtc == null)
                .ToListAsync(ct);
            // Trips without a deadline are measured against the end of their departure window.
            var deadline = trip.DeadlineUtc ?? trip.DepartureWindowEndUtc;
            // Whether a grounded bird could still be put right in time to fly the contract down.
            var readyInTime = a.InMaintenanceUntilUtc is { } shopEnds && shopEnds <= deadline;
            // Only the "still in the shop" reason is dropped, and only when the shop time ends on
            // or before that deadline; every other maintenance reason is kept.
            blockers.AddRange(MaintenanceRules.FlyBlockers(a, outstanding, now, maintenance)
                                              .Where(b => !b.Contains("still in the shop")
                                                          || !readyInTime));
        }

        if (trip.Status is TripStatus.Open or TripStatus.Booked)
        {
            // Cabin and management results stay null when their options are absent or cabin rules
            // are disabled, and Evaluate receives those nulls.
            var cabin = cabinOptions is { Enabled: true }
                ? CabinRules.Tail(a, await CabinFitted.FittedToAsync(db, a, ct), cabinOptions) : null;
            var mgmt = management == null ? null : await ManagementService.CharterCheckAsync(db, a, trip, ct);
            blockers.AddRange(CharterEligibility.Evaluate(
                trip, type, charters, economy.UpgradeBonus.MaxPercent, cabin, cabinOptions, mgmt, management).Blockers);
        }

        // An empty list means the aircraft is free for the trip.
        return blockers;
    }
}
