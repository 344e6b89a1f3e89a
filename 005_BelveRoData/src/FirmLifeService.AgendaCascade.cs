/*
 * Finds a client's agenda entries keyed to one firm that are pending, tentative or confirmed for
 * the future, and resolves each through the shared SaveDbContext. Entries without a charter, and
 * entries whose trip is an open empty-leg request, are marked missed, and those requests are
 * removed. The remaining entries get client cancellations queued. Nothing is saved here; every
 * change stays tracked for the caller to commit.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;

namespace BelveRo.Data;

public sealed partial class FirmLifeService
{
    private async Task DropClientAgendaCascadeAsync(Client c, DateTime now, Firm from, SaveDbContext save, CancellationToken ct)
    {
        // The "N" format gives the firm id as 32 hex digits without hyphens, so only keys with
        // exactly this prefix match.
        var key = $"firm:{from.Id:N}:";
        var firmEntries = await save.ClientAgendaEntries
            .Where(e => e.ClientId == c.Id &&
                        e.FirmDateKey != null &&
                        e.FirmDateKey.StartsWith(key) &&
                        (e.Status == AgendaStatus.Planned || e.Status == AgendaStatus.Posted || (e.Status == AgendaStatus.Contracted && e.StartUtc > now)))
            .ToListAsync(ct);
        // An unplaced agenda entry has no charter id to carry to the
        // lead's new home; it is stranded, not savable.
        foreach (var ae in firmEntries.Where(ae => ae.TripId == null))
        {
            ae.Status = AgendaStatus.Dropped;
            ae.UpdatedUtc = now;
        }
        var savable = firmEntries.Where(ae => ae.TripId != null).ToList();
        // The missed marks set above stay tracked even on this early return.
        if (savable.Count == 0) return;

        var tripIds = savable.Select(ae => ae.TripId!.Value).ToList();
        var open = await save.Trips
            .Where(b => tripIds.Contains(b.Id) && b.Status == TripStatus.Open && b.CompanyId == null && b.TenderKind == TenderKind.None)
            .ToListAsync(ct);
        // This only marks the trips for deletion on the context.
        save.Trips.RemoveRange(open);

        foreach (var ae in savable.Where(ae => open.Any(t => t.Id == ae.TripId)))
        {
            ae.Status = AgendaStatus.Dropped;
            ae.UpdatedUtc = now;
        }

        // A booked entry is a promise the Company cannot meet once the lead
        // is released to another firm; ask the client to release it instead.
        var booked = savable.Where(ae => !open.Any(t => t.Id == ae.TripId)).Select(ae => ae.Id).ToList();
        // A null clientCancel skips cancellation, just like Enabled being false.
        if (booked.Count > 0 && _cancels?.Enabled == true)
        {
            // Trips are matched by AgendaEntryId, not TripId, with the "Company" query filter
            // turned off.
            await TripService.QueueClientCancelsAsync(save, save.Trips
                .IgnoreQueryFilters(["Company"])
                .Where(t => t.AgendaEntryId != null && booked.Contains(t.AgendaEntryId.Value)),
                "dropped-date", now, ct);
        }
    }
}
