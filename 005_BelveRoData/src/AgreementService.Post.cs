/*
 * Posts one region's travel agreement for an hour the region's roll hit: of the firms there whose
 * tender falls due that hour (Agreements.Tenders) and that hold no agreement in force, the one the
 * seeded roll puts first is drawn up by IssueAgreementAsync. Nothing here saves.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Randomness;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    /// <summary>Draws up the agreement of one firm of the region whose tender is due at <paramref name="hour"/>, if any.</summary>
    private async Task PostInRegionAsync(SaveDbContext db, Region region, DateTime hour, long seed, DateTime now,
        List<string> news, CancellationToken ct)
    {
        var agreements = db.TravelAgreements.IgnoreQueryFilters(["Company"]);
        var firms = await db.Firms.Where(f => f.RegionId == region.Id).ToListAsync(ct);
        var ids = firms.Select(f => f.Id).ToList();
        var held = await agreements.Where(a => ids.Contains(a.FirmId))
            .Select(a => new { a.FirmId, a.Status, a.CreatedUtc }).ToListAsync(ct);
        foreach (var firm in firms.OrderBy(f => WorldRoll.Of(seed, f.Id, $"agreement-firm:{hour:yyyyMMddHH}")))
        {
            var own = held.Where(a => a.FirmId == firm.Id).ToList();
            var inForce = own.Any(a => a.Status is AgreementStatus.Offered or AgreementStatus.Tendered or AgreementStatus.Active);
            var last = own.Count == 0 ? (DateTime?)null : own.Max(a => a.CreatedUtc);
            if (!Agreements.Tenders(firm, inForce, last, hour, options, firm.Health)) continue;
            await IssueAgreementAsync(db, firm, now, seed, news, ct);
            return;
        }
    }

    // Convergence: the firm's recent liveness — late trips count as misses, so a
    // firm trading only during suspension decays too. Guarded by the caller.
    public async Task<(int RecentTrips, double Pct)> OnTimeRecordAsync(
        SaveDbContext db, Guid companyId, DateTime now, CancellationToken ct)
    {
        var from = now.AddDays(-options.RecordDays);
        var trips = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => t.CompanyId == companyId && t.Status == TripStatus.Completed && t.SettledUtc >= from &&
                        !t.IsFerry && !t.IsFreelance && t.SubcharterId == null && t.Pax > 0)
            .Select(t => new { t.DepartedLate, t.ArrivedLate })
            .ToListAsync(ct);
        // With 8 trips, 6 neither departing nor arriving late, the result is (8, 75.0). With no
        // trips, it is (0, 0).
        return (trips.Count, trips.Count == 0 ? 0 : 100.0 * trips.Count(t => !t.DepartedLate && !t.ArrivedLate) / trips.Count);
    }
}
