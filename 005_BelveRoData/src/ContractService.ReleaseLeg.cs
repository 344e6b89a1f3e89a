/*
 * Books one contract occurrence as a trip, or releases it when the client's schedule clashes.
 * ReleaseLegAsync draws the world data to pick the aircraft profile for the contract's minimum
 * class and builds the trip through ContractRules.Booking. For project contracts it then resolves
 * the leg's agenda entry. A clash marks the occurrence and agenda entries released and returns
 * null. Otherwise, agenda entries sharing the firm date key point at the trip, passenger names are
 * filled in, and the trip is added to the context, where all changes stay tracked, unsaved by this
 * method.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>
    /// Null comes back both when no profile matches and when the leg is released, so only the
    /// occurrence status tells the two cases apart.
    /// </summary>
    public async Task<Trip?> ReleaseLegAsync(SaveDbContext db, Contract c, ContractOccurrence o, CancellationToken ct)
    {
        var world = await DrawWorldAsync(db, ct);
        // This early return leaves the occurrence untouched, so its status stays as it was.
        if (!world.Profiles.TryGetValue(c.MinClass, out var profile))
            return null;

        // A destination missing from the usable airports passes a runway length of 0 to Booking.
        double runway = world.Usable.TryGetValue(o.ToIcao, out var ap) ? ap.LongestHardRunwayFt : 0;
        var now = Now;
        var country = await board.CountryAsync(c.OriginIcao, ct);
        var trip = ContractRules.Booking(c, o, profile, charter, economy, now, country, runway);

        // A project contract resolves the client's agenda entry for this leg.
        ClientAgendaEntry? date = null;
        // Only project contracts with a project id get an agenda entry; for every other contract
        // date stays null and all agenda linking below is skipped.
        if (c.Kind == ContractKind.Project && c.ProjectId is { } project)
            date = await ProjectDateAsync(db, c, o, project, ct);

        // The client is booked on another flight then: the charter leg is not flown and not
        // charged, and the agenda entries of that day are released.
        if (c.Kind == ContractKind.Project && c.ClientId is { } clientId
            && await ClientBookedThenAsync(db, clientId, trip, ct))
        {
            // The trip built above is dropped here: it was never added to db.Trips, so no row
            // results.
            o.Status = OccurrenceStatus.Released;
            o.Note = "The client is booked on another flight then: not flown, not charged.";
            o.SettledUtc = Now;
            if (date is not null)
            {
                date.Status = AgendaStatus.Dropped;
                date.UpdatedUtc = Now;
                // Only Pending entries on the same firm date key are released; entries in any
                // other state keep theirs.
                if (date.FirmDateKey is { } dropKey)
                    foreach (var e in await db.ClientAgendaEntries
                        .Where(e => e.FirmDateKey == dropKey && e.Id != date.Id
                            && e.Status == AgendaStatus.Planned)
                        .ToListAsync(ct))
                    {
                        e.Status = AgendaStatus.Dropped;
                        e.UpdatedUtc = Now;
                    }
            }
            // The release is noted on the company's ledger.
            if (c.CompanyId is { } taken)
                news?.Add(taken,
                    $"{c.ClientName}'s flight {o.FromIcao} → {o.ToIcao} on {Stamp(o.DepartsUtc)}: " +
                    "The client is booked on another flight then: not flown, not charged.", Now);
            log.LogInformation("Contract {Key}: flight {Sequence} released, the client is booked on another flight then",
                c.ContractKey, o.Sequence);
            return null;
        }

        // The client is flown as the agenda says, the one for whom the agenda was drawn.
        if (date is not null)
        {
            // The link runs both ways, and trip.Id is read before the trip is added to the
            // context.
            trip.AgendaEntryId = date.Id;
            date.TripId = trip.Id;
            date.UpdatedUtc = Now;
            trip.ClientReturnUtc = await board.ProjectReturnForAsync(db, date, ct);
            // The day's other engagements carry the same flight: their agenda explains itself too.
            if (date.FirmDateKey is { } key)
            {
                // Unlike the release path, this takes every entry on the key, whatever its status.
                var others = await db.ClientAgendaEntries
                    .Where(e => e.FirmDateKey == key && e.Id != date.Id)
                    .ToListAsync(ct);
                foreach (var other in others)
                {
                    other.TripId = trip.Id;
                    other.UpdatedUtc = Now;
                }

                // The people who flew with them, named on the flight they shared.
                var ids = others.Select(m => m.ClientId).ToList();
                // The names are read from Clients ordered by id, so other entries for clients 7, 3
                // and 7 give the names of 3 and then 7.
                var aboard = await db.Clients.AsNoTracking()
                    .Where(x => ids.Contains(x.Id))
                    .OrderBy(x => x.Id)
                    .Select(x => x.Name)
                    .ToListAsync(ct);
                // With no other entries, AboardNames stays null, which lets the firm block below
                // fill it.
                if (aboard.Count > 0)
                    trip.AboardNames = string.Join(", ", aboard);
            }
        }

        // A firm's charter brings along up to three of the firm's other active clients that are
        // related to the company or referred for it.
        if (c.FirmId is { } firmId && c.CompanyId is { } holder && trip.AboardNames is null
            && trip.Pax > 1)
        {
            // The named Company query filter is switched off for this lookup. The query is not run
            // here; it becomes a subquery of the next one.
            var related = db.ClientRelations.IgnoreQueryFilters(["Company"])
                .Where(r => r.CompanyId == holder)
                .Select(r => r.ClientId);
            // The take is capped at Pax minus one and at three. For example, Pax 3 gives two names
            // and Pax 10 gives three; the Pax > 1 guard keeps the count at least one.
            var ctx = await db.Clients.AsNoTracking()
                .Where(x => x.FirmId == firmId && x.Id != c.ClientId && x.RetiredUtc == null
                    && (related.Contains(x.Id) || x.ReferredForCompanyId == holder))
                .OrderBy(x => x.Id)
                .Select(x => x.Name)
                .Take(Math.Min(3, trip.Pax - 1))
                .ToListAsync(ct);
            if (ctx.Count > 0)
                trip.AboardNames = string.Join(", ", ctx);
        }

        // The trip is only added after every link is set, and the occurrence keeps its id.
        db.Trips.Add(trip);
        o.TripId = trip.Id;
        o.Status = OccurrenceStatus.Booked;
        log.LogInformation("Contract {Key}: flight {Sequence} {From}->{To} booked for {Departs:yyyy-MM-dd HH:mm}Z",
            c.ContractKey, o.Sequence, o.FromIcao, o.ToIcao, o.DepartsUtc);
        return trip;
    }
}
