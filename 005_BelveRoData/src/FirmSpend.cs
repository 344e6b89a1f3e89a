/*
 * Decides whether a firm paid for a trip by finding the agenda entry the trip came from and
 * testing that entry's FirmDateKey with FirmNetworks.IsNetworkKey. One overload takes a loaded
 * trip; the other first reads the trip's AgendaEntryId by trip id, then does the same lookup.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>The per-trip clients-cost payer question, asked by cash-flow postings
/// and remittances alike — so the two ledger sides cannot disagree about who
/// funded a trip (RELEASE-1-16.17.1: the remittance charged every flight to the
/// company while the ledger let sponsors write off the same trip).</summary>
internal static class FirmSpend
{
    /// <summary>Whether the agenda sourcing <paramref name="trip"/> was net'd
    /// against a firm account — the NETWORK marker, not date-only sourcing: an
    /// unsponsored agenda that coincides with firm bookings records
    /// <c>SponsorFirmId</c> yet the remittance settled those flights as company
    /// spend, and the ledger must follow the remittance (16.17.2).</summary>
    public static async Task<bool> FirmPaysAsync(this SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // A trip with no agenda entry is never firm-paid.
        if (trip.AgendaEntryId is not { } id) return false;
        // Only the key column is read. If the entry row is missing, the default key is what
        // IsNetworkKey receives.
        return FirmNetworks.IsNetworkKey(await db.ClientAgendaEntries.AsNoTracking()
            .Where(e => e.Id == id).Select(e => e.FirmDateKey).FirstOrDefaultAsync(ct));
    }

    /// <inheritdoc cref="FirmPaysAsync(SaveDbContext, Trip, CancellationToken)"/>
    public static async Task<bool> FirmPaysAsync(this SaveDbContext db, Guid tripId, CancellationToken ct)
    {
        // Reads just the AgendaEntryId column. A missing trip or a trip with no agenda entry both
        // give false.
        if (await db.Trips.AsNoTracking().Where(t => t.Id == tripId).Select(t => t.AgendaEntryId)
                .FirstOrDefaultAsync(ct) is not { } id) return false;
        // Same key test as the Trip overload.
        return FirmNetworks.IsNetworkKey(await db.ClientAgendaEntries.AsNoTracking()
            .Where(e => e.Id == id).Select(e => e.FirmDateKey).FirstOrDefaultAsync(ct));
    }
}
