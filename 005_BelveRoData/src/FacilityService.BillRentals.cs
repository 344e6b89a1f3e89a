/*
 * Bills open aircraft hangar rentals. It loads rentals not yet billed to their end and each
 * plane's state, including soft-deleted planes, then resolves every rental's effective end. It
 * bills nights through that end with FboDeals.BillNightsAsync and records EndedUtc where the stay
 * is over. Only tracked rentals are changed; nothing here saves them.
 */
namespace BelveRo.Data;

using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

public sealed partial class FacilityService : IFacilityService
{
    /// <summary>
    /// Bill every open leased hangar rental up to its effective end: EndedUtc if set, else the plane's
    /// delete/in-flight/rented-out moment, else its first departure after the rental started, else now.
    /// A rental whose end is known gets that end recorded.
    /// </summary>
    private async Task BillRentalsAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // Rentals with EndedUtc set stay in this query until nights are billed through that end,
        // so a finished rental gets its last nights billed on a later pass.
        var open = await db.HangarRentals
            .Where(h => h.Kind == HangarKind.Nightly
                        && (h.EndedUtc == null || h.NightsBilledThroughUtc == null || h.NightsBilledThroughUtc < h.EndedUtc))
            .ToListAsync(ct);
        if (open.Count == 0) return;
        var ids = open.Select(h => h.AircraftId).ToHashSet();
        // A deleted plane is still in the table (soft-delete); rental end resolves to its DeletedUtc.
        var aircraft = await db.Aircraft.IgnoreQueryFilters(["Deleted"])
            .AsNoTracking().Where(a => ids.Contains(a.Id))
            .Select(a => new
            {
                a.Id, a.Registration, a.LocationIcao,
                a.InFlightSinceUtc, a.DeletedUtc, a.RentedOutSinceUtc, a.RentedOutTo,
            })
            .ToListAsync(ct);

        foreach (var h in open)
        {
            // A plane missing from the lookup leaves ac null, which gives an end of now and an
            // empty registration.
            var ac = aircraft.FirstOrDefault(a => a.Id == h.AircraftId);
            // The end is capped at now, so a future EndedUtc never bills ahead.
            if (h.EndedUtc is { } endedAt)
            {
                // Rental already ended: bill through its exact end moment.
                await FboDeals.BillNightsAsync(db, _fuel, h, endedAt < now ? endedAt : now, ac?.Registration ?? "", ct);
                continue;
            }
            // Effective end: airframe gone first; else in flight or rented out; else still "here".
            var end = ac == null
                ? now
                : ac.DeletedUtc ?? ac.InFlightSinceUtc
                  ?? (ac.RentedOutTo != null ? ac.RentedOutSinceUtc ?? now : (DateTime?)null);
            // With no end found and the plane parked somewhere other than the rental's airport,
            // the first departure after the rental began is the end, or now if no such flight
            // exists.
            if (end == null && ac?.LocationIcao != h.AirportIcao)
            {
                var blockOut = await db.FlightLogs.AsNoTracking()
                    .Where(f => f.AircraftId == h.AircraftId && f.BlockOutUtc > h.StartedUtc)
                    .OrderBy(f => f.BlockOutUtc).Select(f => f.BlockOutUtc).FirstOrDefaultAsync(ct);
                end = blockOut ?? now;
            }

            // For example, an end of 10:00 with now at 12:00 bills through 10:00, while a null end
            // bills through 12:00.
            var through = end is { } e && e < now ? e : now;
            await FboDeals.BillNightsAsync(db, _fuel, h, through, ac?.Registration ?? "", ct);
            if (end != null)
            {
                h.EndedUtc = through;      // gone/returned/swapped: the leased spot frees (no longer occupying the hangar)
            }
            else if (!_options.HangarNights.Enabled)
            {
                h.EndedUtc = now;          // rent-less: a leave-flight starts it and a return ends it
            }
        }
    }
}
