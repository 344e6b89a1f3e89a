/*
 * Selects aircraft created inside the guard window that have no price and are owned or financed,
 * with the "Company" query filter bypassed so every company is covered. It then loads their
 * purchase loans and their companies' fleet-investment ledger entries in two read-only queries and
 * matches them in memory. Loan principal is preferred over the ledger. Changes are saved in one
 * call, and only when something was filled.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task<ResaleBackfill> BackfillResaleBasisAsync(
        BelveRo.Core.Fleet.FleetOptions options,
        DateTime nowUtc,
        SaveDbContext db,
        CancellationToken ct)
    {
        // A disabled guard or a non-positive day count returns all zeros without querying the
        // database.
        if (options.ResaleGuardEnabled && options.ResaleGuardDays > 0)
        {
            var since = nowUtc.AddDays(-options.ResaleGuardDays);

            // These entities are tracked, unlike the loans and ledger, so the assignments below
            // are what SaveChangesAsync persists.
            var aircraft = await db.Aircraft
                .IgnoreQueryFilters(["Company"])
                .Where(a => a.PaidUsd == null && a.CreatedUtc > since && a.Tenure == BelveRo.Core.Domain.AircraftTenure.Owned)
                .ToListAsync(ct);
            if (aircraft.Count > 0)
            {
                var ids = aircraft.Select(a => a.Id).ToList();
                var loans = await db.Loans.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Where(l => l.Kind == BelveRo.Core.Domain.LoanKind.Aircraft
                             && l.AircraftId != null && ids.Contains(l.AircraftId.Value))
                    .ToListAsync(ct);
                // With several purchase loans, the earliest StartedUtc wins: loans of 50,000 and
                // later 70,000 give 50,000.
                var principalByAircraft = loans
                    .GroupBy(l => l.AircraftId!.Value)
                    .ToDictionary(g => g.Key, g => g.OrderBy(l => l.StartedUtc).First().Principal);

                var companies = aircraft.Select(a => a.CompanyId).Distinct().ToList();
                // The extra minute keeps entries for aircraft created just after the window start
                // inside the one-minute match below.
                var ledger = await db.LedgerEntries.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Where(e => e.Category == BelveRo.Core.Domain.LedgerCategory.AircraftPurchase
                             && companies.Contains(e.CompanyId)
                             && e.OccurredUtc > since.AddMinutes(-1))
                    .ToListAsync(ct);

                int backfilled = 0, derived = 0;
                foreach (var a in aircraft)
                {
                    // A zero or negative principal falls through to the ledger.
                    if (principalByAircraft.TryGetValue(a.Id, out var principal) && principal > 0)
                    {
                        a.PaidUsd = principal;
                        a.PaidUtc = a.CreatedUtc;
                        backfilled++;
                        continue;
                    }
                    // The registration match is case-sensitive, and the first qualifying entry
                    // wins.
                    var entry = ledger.FirstOrDefault(e =>
                        e.CompanyId == a.CompanyId &&
                        Math.Abs((e.OccurredUtc - a.CreatedUtc).TotalMinutes) <= 1 &&
                        e.Description.Contains(a.Registration, StringComparison.Ordinal));
                    // Outflows are negative, so -250,000 becomes 250,000; otherwise the price
                    // stays null and is not counted.
                    if (entry != null && entry.Amount < 0)
                    {
                        a.PaidUsd = -entry.Amount;
                        a.PaidUtc = entry.OccurredUtc;
                        derived++;
                    }
                }
                if (backfilled + derived > 0)
                    await db.SaveChangesAsync(ct);
                // The first count includes aircraft left unfilled.
                return new ResaleBackfill(aircraft.Count, backfilled, derived);
            }
            return new ResaleBackfill(0, 0, 0);
        }
        return new ResaleBackfill(0, 0, 0);
    }

}
