/*
 * Books a managed aircraft's owner share when a charter flies. It skips owner, freelance, unpaid
 * or company-less trips, then finds a managed aircraft among the trip's leg and booked aircraft
 * and loads its agreement tracked. It tags the trip, adds block hours to the allowance, and
 * returns an unsaved entry for the caller to save with these changes.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;

namespace BelveRo.Data;

/// <summary> Tags a program charter with its managing shareholder and books his share as a
/// <c>-$ OwnerDistribution</c> ledger entry in the same save as the trip.</summary>
public sealed partial class ManagementService : IManagementService
{
    /// <summary> Returns the owner-distribution ledger entry for <paramref name="trip"/> (already
    /// persisted, so its <see cref="Entity.Id"/> is in hand), or null if this charter doesn't
    /// qualify — not a tenure flight on a tenure aircraft, or the residual share is zero. Tags
    /// the trip, increments the agreement's allowance hours and returns the -$ entry for the
    /// caller to save with the trip. A charter of 0 (as on a forfeit) books nothing. </summary>
    public static async Task<LedgerEntry?> CommitTenureFlownAsync(Trip trip, decimal charter,
        SaveDbContext db, DateTime now, string route, CancellationToken ct)
    {
        // A charter of zero or less and a trip without a company both stop here, before any query
        // runs.
        if (trip.IsOwnerTrip || trip.IsFreelance || charter <= 0 || trip.CompanyId is not { } companyId)
            return null;

        // Leg aircraft and the booked aircraft are pooled and deduplicated, so a trip flown wholly
        // on its booked aircraft still matches.
        var flown = trip.Legs.Select(l => l.AircraftId).OfType<Guid>()
            .Append(trip.BookedAircraftId ?? Guid.Empty).Distinct().ToList();
        if (await db.Aircraft.AsNoTracking()
            .Where(a => flown.Contains(a.Id) && a.Tenure == AircraftTenure.Managed
                     && a.ManagementId != null)
            .Select(a => a.ManagementId).FirstOrDefaultAsync(ct) is not { } managementId)
            return null;

        // Loaded tracked, after the Aircraft query and before any SaveChanges, so the
        // allowance update is written by the caller's save.
        var agr = await db.ManagementAgreements.SingleOrDefaultAsync(a => a.Id == managementId, ct);
        if (agr is null)
            return null;
        trip.ManagementId = managementId;
        // Rounds to one decimal, e.g. 12.0 + 2.25 gives 14.25, which Math.Round's default to-even
        // rule makes 14.2.
        agr.AllowanceUsedHours = Math.Round(agr.AllowanceUsedHours + trip.EstimatedBlockHours, 1);
        agr.UpdatedUtc = now;

        // Only the owner half of the split is booked.
        var (company, owner) = Management.Split(charter, (decimal)agr.SharePercent);
        // The owner's share is stored as a negative amount, and a zero share returns null even
        // though the trip is already tagged.
        return owner <= 0 ? null : new LedgerEntry
        {
            CompanyId = companyId, OccurredUtc = now,
            Category = LedgerCategory.ManagementIncome, Amount = -owner, TripId = trip.Id,
            Description = $"Owner's share ({100 - agr.SharePercent:0.#}%): {agr.OwnerName}, " +
                          $"charter {route} on {agr.Registration}",
        };
    }
}
