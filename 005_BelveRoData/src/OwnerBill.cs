/*
 * Before a save commits, finds new aircraft-linked ledger costs that have no mirror yet, reads
 * which managed aircraft and owner trips they touch, and resolves those to management agreements
 * that are active or on notice. It then adds one opposite-signed mirror entry per billable cost to
 * the same context, so the cost and its mirror are saved together. Pending, the lookup reads and
 * Add share only the change tracker and the maps passed between them. The save must call
 * MirrorPending or MirrorPendingAsync before it commits, since mirrors are only added here, never
 * saved.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Data;

namespace BelveRo.Data;

// When a cost is booked against a managed aircraft, or against an owner trip,
// the owner of that aircraft is billed for it. OwnerBill writes one mirror entry
// per such cost: the same charge with the opposite sign, in the same company,
// category and trip context, described as billed to the owner named on the
// management agreement.

internal static class OwnerBill
{
    // The start of a mirror entry's description; it says who the charge was
    // billed to.
    public const string Prefix = "Billed to ";

    // Crew pay and crew expenses are billed to an owner only through the owner
    // trip they belong to, never through the managed aircraft alone.
    private static bool IsCrew(LedgerCategory c) =>
        c is LedgerCategory.PilotPay or LedgerCategory.CrewPay or LedgerCategory.CrewTravel;

    // The mirror entry for one cost: the same company, time, category and trip
    // context, the opposite sign, linked back with MirrorOfId. The owner's name
    // qualifies the description.
    internal static LedgerEntry Mirror(LedgerEntry cost, string owner) => new()
    {
        CompanyId   = cost.CompanyId,
        OccurredUtc = cost.OccurredUtc,
        Category    = cost.Category,
        Amount      = -cost.Amount,
        MirrorOfId  = cost.Id,
        Description = Prefix + owner + ": " + cost.Description,
        TripId      = cost.TripId,
        FlightLogId = cost.FlightLogId
    };

    // The aircraft costs this save would book that carry no mirror: an added
    // (unsaved) aircraft-linked entry with a non-zero amount, not itself a
    // mirror, and not already mirrored among the unsaved entries. A save can
    // carry several; each gets its own mirror.
    private static List<LedgerEntry> Pending(SaveDbContext db)
    {
        // Only entries in the Added state count, so costs committed by earlier saves are never
        // mirrored again here.
        var added = db.ChangeTracker.Entries<LedgerEntry>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity)
            .ToList();

        // Ids of costs that already have an unsaved mirror, so running this step twice before one
        // save adds no second mirror; mirrors get no AircraftId from Mirror, so they never qualify
        // as costs themselves.
        var mirrored = added
            .Where(l => l.MirrorOfId != null)
            .Select(l => l.MirrorOfId!.Value)
            .ToHashSet();

        // A zero amount is skipped because its mirror would also be zero.
        return added
            .Where(l => l.AircraftId != null
                     && l.MirrorOfId == null
                     && l.Amount != 0m
                     && !mirrored.Contains(l.Id))
            .ToList();
    }

    // The managed-fleet read of one save's pending costs: the management
    // agreement of each managed aircraft among those costs, the agreement of
    // each owner trip they ride on, and the owner named on every sent or
    // executed agreement among them.
    private sealed record Read(
        Dictionary<Guid, Guid> ManagedAircraft,
        Dictionary<Guid, Guid> OwnerTrips,
        Dictionary<Guid, string> Owners);

    // Adds the mirror entries for the context's aircraft costs, each with the
    // name of the owner it is billed to.
    private static void Add(SaveDbContext db, List<LedgerEntry> pending, Read read)
    {
        foreach (var l in pending)
        {
            // An owner trip wins over the aircraft, and a crew cost off an owner trip gets no
            // owner at all. Example: crew expenses on a managed aircraft, on a trip that is not an
            // owner trip, give null, while a non-crew cost on the same aircraft falls back to the
            // aircraft's agreement.
            Guid? owner = l.TripId is { } tripId && read.OwnerTrips.TryGetValue(tripId, out var viaTrip)
                ? viaTrip
                : IsCrew(l.Category)
                    ? (Guid?)null
                    : l.AircraftId is { } aid && read.ManagedAircraft.TryGetValue(aid, out var via)
                        ? via
                        : (Guid?)null;
            // Owners holds only sent or executed agreements, so a cost whose agreement has another
            // status gets no mirror and raises no error.
            if (owner is { } m && read.Owners.TryGetValue(m, out var name))
                db.LedgerEntries.Add(Mirror(l, name));
        }
    }

    // The billing step of the asynchronous save: books a mirror for each
    // pending cost that a sent or executed management agreement bills to its
    // owner, through the owner trip it rides on or the managed aircraft.
    internal static async Task MirrorPendingAsync(SaveDbContext db, CancellationToken ct)
    {
        var pending = Pending(db);
        // With nothing to bill, no database read is made.
        if (pending.Count == 0)
            return;

        // The null-forgiving access holds because Pending keeps only entries with an AircraftId.
        var aircraftIds = pending.Select(l => l.AircraftId!.Value).Distinct().ToList();
        var tripIds = pending.Where(l => l.TripId != null)
                             .Select(l => l.TripId!.Value).Distinct().ToList();

        // Owner-company relationships are cross-company, so the reads are not
        // filtered by the caller's company context.
        var managed = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => aircraftIds.Contains(a.Id)
                     && a.Tenure == AircraftTenure.Managed
                     && a.ManagementId != null)
            .ToDictionaryAsync(a => a.Id, a => a.ManagementId!.Value, ct);

        // With no trip ids the trip query is skipped and an empty map is used instead.
        var ownerTrips = tripIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => tripIds.Contains(t.Id)
                         && t.IsOwnerTrip
                         && t.ManagementId != null)
                .ToDictionaryAsync(t => t.Id, t => t.ManagementId!.Value, ct);

        // Tracked trips, including ones added or changed in this save and not yet in the database,
        // are laid over the database result, so their current owner-trip agreement is the one
        // used.
        var loaded = db.Trips.Local.Where(t => tripIds.Contains(t.Id));
        foreach (var t in loaded)
        {
            if (t.IsOwnerTrip && t.ManagementId != null)
                ownerTrips[t.Id] = t.ManagementId!.Value;
            else
                ownerTrips.Remove(t.Id);
        }

        // If no aircraft is managed and no trip is an owner trip, nothing can be billed and the
        // agreement read is skipped.
        if (managed.Count == 0 && ownerTrips.Count == 0)
            return;

        // Several aircraft or trips may share one agreement, so the ids are deduplicated before
        // the read.
        var agreementIds = managed.Values.Concat(ownerTrips.Values).Distinct().ToList();
        var owners = await db.ManagementAgreements
            .IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => agreementIds.Contains(a.Id)
                     && (a.Status == ManagementStatus.Active
                      || a.Status == ManagementStatus.Notice))
            .ToDictionaryAsync(a => a.Id, a => a.OwnerName, ct);

        // Add only reads the three maps; the mirrors it adds join this same pending save.
        Add(db, pending, new Read(managed, ownerTrips, owners));
    }

    // The billing step of the synchronous save: the same mirrors as
    // MirrorPendingAsync, without the async state machine.
    internal static void MirrorPending(SaveDbContext db)
    {
        // Keeps the same steps and order as MirrorPendingAsync, so sync and async saves bill the
        // same costs only while both stay alike.
        var pending = Pending(db);
        if (pending.Count == 0)
            return;

        var aircraftIds = pending.Select(l => l.AircraftId!.Value).Distinct().ToList();
        var tripIds = pending.Where(l => l.TripId != null)
                             .Select(l => l.TripId!.Value).Distinct().ToList();

        // Owner-company relationships are cross-company, so the reads are not
        // filtered by the caller's company context.
        var managed = db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => aircraftIds.Contains(a.Id)
                     && a.Tenure == AircraftTenure.Managed
                     && a.ManagementId != null)
            .ToDictionary(a => a.Id, a => a.ManagementId!.Value);

        var ownerTrips = tripIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => tripIds.Contains(t.Id)
                         && t.IsOwnerTrip
                         && t.ManagementId != null)
                .ToDictionary(t => t.Id, t => t.ManagementId!.Value);

        // As in the async path, tracked trips override the database read.
        foreach (var t in db.Trips.Local.Where(t => tripIds.Contains(t.Id)))
        {
            if (t.IsOwnerTrip && t.ManagementId != null)
                ownerTrips[t.Id] = t.ManagementId!.Value;
            else
                ownerTrips.Remove(t.Id);
        }

        if (managed.Count == 0 && ownerTrips.Count == 0)
            return;

        var agreementIds = managed.Values.Concat(ownerTrips.Values).Distinct().ToList();
        // The same status filter applies: only sent or executed agreements yield an owner name.
        var owners = db.ManagementAgreements
            .IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => agreementIds.Contains(a.Id)
                     && (a.Status == ManagementStatus.Active
                      || a.Status == ManagementStatus.Notice))
            .ToDictionary(a => a.Id, a => a.OwnerName);

        // The mirrors are added to the context and committed by the save that called this step.
        Add(db, pending, new Read(managed, ownerTrips, owners));
    }
}
