/*
 * Decides whether a booked trip can be scheduled on a given aircraft, and returns hard errors and
 * softer flags. It first turns away anything that isn't this company's own plain booking. It then
 * collects charter-eligibility blockers and aircraft availability problems, and, when a captain is
 * named, payroll, rating and day-pilot problems. Last, it compares the trip's time span with the
 * company's other queued trips and, when no captain is named, with other trips' open legs on the
 * same aircraft. Flags are only added in that last step, so every early return carries an empty
 * flag list.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <inheritdoc />
    public async Task<(List<string> Errors, List<string> Flags)> ColumnProblemsAsync(
        SaveDbContext db, Trip trip, Aircraft jet, Guid? captainId, Guid? foId, CancellationToken ct)
    {
        List<string> errors = [];
        List<string> flags = [];
        // SingleAsync throws unless exactly one company row exists, and that company's Id scopes
        // the queued-trip query further down.
        Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
        if (trip.Status != TripStatus.Booked || trip.CompanyId != company.Id)
            return (["Only a booking can be scheduled."], flags);
        if (trip.SubcharterId is not null)
            return (["An operator flies this booking for you: call it off first."], flags);
        if (trip.IsFreelance)
            return (["A freelance job flies in the operator's aircraft."], flags);
        AircraftType type = jet.Type!;
        // The cabin tail is computed only when cabin options exist and are enabled. Otherwise null
        // goes to the eligibility check.
        TailCabin? cabinTail = cabinOptions is { Enabled: true }
            ? CabinRules.Tail(jet,
                await CabinFitted.FittedToAsync(db, jet, ct),
                cabinOptions) : null;
        // Non-null only when the charter check is on.
        ManagedCharterCheck? charterCheck = management is null
            ? null
            : await ManagementService.CharterCheckAsync(db, jet, trip, ct);

        // Only the Blockers of the evaluation are kept, and they are all errors.
        errors.AddRange(CharterEligibility.Evaluate(trip, type,
            charters,
            economy.UpgradeBonus.MaxPercent, cabinTail, cabinOptions, charterCheck,
            management).Blockers);

        (DateTime s, DateTime e) = SpanOf(trip, Now);
        // Pilots may be seated only while the jet is still here.
        string? rentedSeat = FleetService.RentedOutProblem(jet);
        if (rentedSeat is not null) errors.Add(rentedSeat);
        // The comparisons are strict, so a delivery or maintenance that ends exactly at the trip
        // start s does not block.
        if (jet.DeliveryDueUtc is { } due && due > s)
            errors.Add(string.Create(QueueInv,
                $"{jet.Registration} reaches {jet.LocationIcao} only {due:ddd dd MMM HH:mm}Z."));
        if (jet.InMaintenanceUntilUtc is { } er && er > s)
            errors.Add(string.Create(QueueInv, $"{jet.Registration} is in maintenance until {er:ddd dd MMM HH:mm}Z."));
        // Holds the zero to two non-null ids, used both for the crew query and for matching pilots
        // on other queued trips.
        List<Guid> pilots = new Guid?[] { captainId, foId }.OfType<Guid>().ToList();
        if (captainId is { } capId)
        {
            // Returns a fresh list, dropping any errors already gathered.
            if (!Ai.Enabled)
                return (["AI crews are off on this server."], flags);
            if (foId == capId) errors.Add("The captain can't be their own first officer.");
            // Only hired crew are loaded, so a pilot with any other status falls into the
            // "isn't on the payroll" errors below.
            List<CrewMember> found = await db.Crew.AsNoTracking().Where(c => pilots.Contains(c.Id) && c.Status == CrewStatus.Hired)
                .ToListAsync(ct);
            List<AircraftType> types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
            CrewMember? captain = found.FirstOrDefault(c => c.Id == capId);
            if (captain is null) errors.Add("That captain isn't on the payroll.");
            else errors.AddRange(PilotProblems(captain, type, true, null, types,
                s).Select(p => $"Captain {p}"));
            if (foId is { } f)
            {
                CrewMember? fo = found.FirstOrDefault(c => c.Id == f);
                if (fo is null) errors.Add("That first officer isn't on the payroll.");
                else errors.AddRange(PilotProblems(fo, type, false, null, types, s)
                    .Select(p => $"First officer {p}"));
            }
            else if (CrewRules.NeedsFirstOfficer(type))
                errors.Add($"The {type.DisplayName} needs two pilots: choose a first officer.");
            // A day pilot blocks when their quick-hire end is earlier than the trip end e.
            foreach (CrewMember c in found.Where(c =>
                         c.Contract == CrewContract.QuickHire &&
                         CrewRules.QuickHireEndsUtc(c, crew) is not null && CrewRules.QuickHireEndsUtc(c, crew) < e))
                errors.Add(string.Create(QueueInv,
                    $"{c.Name} is a day pilot until {CrewRules.QuickHireEndsUtc(c, crew):ddd HH:mm}Z, before this booking ends."));
        }
        // Captured once so every queued trip's span is measured against the same instant.
        DateTime now = Now;
        // Counts as queued: the company's other non-subchartered trips that are Booked, or Invalid
        // with no block-out and no captain.
        List<Trip> queued = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .Where(t => t.Id != trip.Id &&
                        (t.CompanyId == company.Id && t.SubcharterId == null &&
                         (t.Status == TripStatus.Booked ||
                          (t.Status == TripStatus.Voided && t.FirstBlockOutUtc == null && t.CaptainId == null)))).ToListAsync(ct);
        var queuedIds = queued.Select(t => t.Id).ToList();

        // Every other queued booking that holds this jet or a pilot at an overlapping time.
        var relief = (await db.TripReliefPilots.AsNoTracking().Where(r => queuedIds.Contains(r.TripId)).ToListAsync(ct))
            .ToLookup(r => r.TripId, r => r.CrewMemberId);

        foreach (Trip t in queued)
        {
            // The aircraft a trip holds is its booked aircraft, or else the first leg that has
            // one.
            Guid? held = t.BookedAircraftId ?? t.Legs.Select(l => l.AircraftId).FirstOrDefault(a => a is not null);
            // Relief pilots count only on a trip with a booked captain.
            IEnumerable<Guid> ops = t.BookedCaptainId is not null ? relief[t.Id] : [];
            var held2 = new Guid?[] { t.BookedCaptainId, t.BookedFirstOfficerId }
                .OfType<Guid>().Concat(ops).ToList();
            bool sameJet = held == jet.Id;
            // With a named captain, any shared id matches, relief pilots included. Without one,
            // every queued trip lacking a booked captain is treated as a clash.
            bool samePilot = captainId is not null
                ? held2.Intersect(pilots).Any()
                : t.BookedCaptainId is null; // a freelance job takes the whole jet off the queue
            if (!sameJet && !samePilot) continue;
            (DateTime tFrom, DateTime tTo) = SpanOf(t, now);
            // Spans touching end to start don't overlap. A trip from 10:00 to 12:00 against
            // another from 12:00 to 14:00 fails tFrom < e, because 12:00 < 12:00 is false.
            if (!(s < tTo && tFrom < e)) continue;
            string why = string.Create(QueueInv, $"Overlaps {Itinerary.Route(t, " → ")} on {tFrom:ddd HH:mm}Z.");
            // The && binds first. This is an error when a captain is named, or when the same jet
            // is held by a trip with a booked captain. Every other overlap is only flagged.
            if (captainId.HasValue || sameJet && t.BookedCaptainId is not null) errors.Add(why);
            else flags.Add(why);
        }
        // Without a named captain the whole jet is taken, so any other trip's open leg on it blocks.
        if (captainId is null)
            foreach (var c in (await OpenLegs(db)
                    .AsNoTracking().Where(l => l.TripId != trip.Id && l.AircraftId == jet.Id)
                    .Select(l => new { l.TripId, l.FromIcao, From = l.PlannedReportUtc, To = l.BlockInUtc ?? l.PlannedBlockInUtc })
                    .ToListAsync(ct))
                .GroupBy(x => x.TripId))
            {
                // Each other trip's open legs on this jet merge into one span, from the earliest
                // planned report to the latest block-in. The actual block-in is used when present,
                // else the planned one.
                DateTime cFrom = c.Min(x => x.From);
                DateTime cTo = c.Max(x => x.To);
                if (s < cTo && cFrom < e)
                    errors.Add(string.Create(QueueInv,
                        $"Overlaps a crew's trip from {c.OrderBy(x => x.From).First().FromIcao}, until {cTo:ddd HH:mm}Z."));
            }

        // An empty errors list means the trip can be scheduled, and any flags are warnings only.
        return (errors, flags);
    }
}
