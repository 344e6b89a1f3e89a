/*
 * Reviews one managed aircraft over the window since its last review, passing counts of non-owner
 * trips, new squawks, open squawks and incurred cost to Management.Review. The items it returns
 * are stored on the agreement as JSON. Their summed loyalty deltas move the client's relation, and
 * they also build the returned line. Nothing here calls SaveChanges.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

public sealed partial class ManagementService : IManagementService
{
    public async Task<IReadOnlyList<string>> ReviewAsync(ManagementAgreement a, DateTime now, Aircraft aircraft, SaveDbContext db, CancellationToken ct)
    {
        // The window falls back to the agreement start, then one month back; it excludes from and
        // includes now, so back-to-back reviews never count a trip twice.
        var from = a.LastReviewUtc ?? a.StartedUtc ?? now.AddMonths(-1);
        var charters = await db.Trips.AsNoTracking()
            .Where(t => t.ManagementId == a.Id && t.SettledUtc > from && t.SettledUtc <= now)
            .Select(t => new { t.Id, t.IsOwnerTrip, t.Outcome }).ToListAsync(ct);
        var flown = charters.Count(t => t.IsOwnerTrip == false);
        var squawks = await db.Squawks.AsNoTracking().Where(s => s.AircraftId == aircraft.Id)
            .Select(s => new { s.RaisedUtc, s.FixedUtc, s.Severity }).ToListAsync(ct);
        var newSquawks = squawks.Count(s => s.RaisedUtc > from);
        // Open squawks are checked across all time, not just the window.
        var openAny = squawks.Any(s => s.FixedUtc == null);

        var ids = charters.Where(t => t.IsOwnerTrip == false && t.Outcome != TripOutcome.Cancelled)
            .Select(t => (Guid?)t.Id).ToList();
        // An empty id list skips the ledger query entirely.
        var entries = ids.Count == 0
            ? new List<LedgerEntry>()
            : await db.LedgerEntries.AsNoTracking().Where(e => ids.Contains(e.TripId)).ToListAsync(ct);
        // What the charters' entries come to: earnings less charges.
        var occurred = entries.Sum(e => e.Amount);

        var items = Management.Review(new ManagementReviewInput(flown, newSquawks, openAny, occurred), _options);
        // The stamp is set even when no items result, so the next window starts at now.
        a.LastReviewUtc = now;
        a.LastReviewJson = JsonSerializer.Serialize(items);
        a.UpdatedUtc = now;

        if (items.Count == 0) return Array.Empty<string>();

        var loyaltyMoved = items.Sum(i => i.Loyalty);
        if (loyaltyMoved != 0)
        {
            var relation = await db.ClientRelations.SingleOrDefaultAsync(r => r.ClientId == a.ClientId, ct);
            if (relation is not null)
                relation.Loyalty = ReputationRules.Move(relation.Loyalty, loyaltyMoved);
        }

        var headline = $"{a.OwnerName}'s month with their {a.TypeName} {a.Registration}: "
            + string.Join("; ", items.Select(i => i.Words))
            + string.Create(CultureInfo.InvariantCulture, $" (loyalty {loyaltyMoved:+0;-0;0}).");
        return [headline];
    }
}
