/*
 * Reads and closes out a company's aircraft management agreements through an EF Core context.
 * EligibleClassesAsync reads untracked rows to list the classes of aircraft the company owns and
 * the classes behind its pending or active agreements. EndAllOpenAgreementsAsync changes tracked
 * agreements and aircraft in place but never saves, so the caller must save the same context.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;

namespace BelveRo.Data;

/// <summary>
/// Management actions against own aircraft.
/// </summary>
public sealed partial class ManagementService : IManagementService
{
    // ---- eligibility ----

    public async Task<(List<AircraftClass> NewOwn, List<AircraftClass> Current)>
        EligibleClassesAsync(SaveDbContext db, Guid companyId, CancellationToken ct)
    {
        // Skips only the Company filter, so rows are selected by companyId alone; aircraft without
        // a type are excluded.
        var held = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(a => a.CompanyId == companyId && a.Type != null)
            .Select(a => new { a.Tenure, Class = a.Type!.Class }).ToListAsync(ct);
        // One entry per owned aircraft, so a class can repeat.
        var newOwn = held.Where(a => ManagedLocks.IsOwn(a.Tenure)).Select(a => a.Class).ToList();

        var managedTypes = await db.ManagementAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => a.CompanyId == companyId && (a.Status == ManagementStatus.Offered || a.Status == ManagementStatus.Active))
            .Select(a => a.TypeName).ToListAsync(ct);
        // Agreements refer to types by JetCardName, so names are mapped to classes here.
        var classOf = await db.AircraftTypes.AsNoTracking()
            .Where(t => managedTypes.Contains(t.JetCardName))
            .ToDictionaryAsync(t => t.JetCardName, t => t.Class, ct);
        // Names with no matching type are dropped; each remaining agreement adds its class.
        var current = managedTypes.Where(classOf.ContainsKey).Select(n => classOf[n]).ToList();
        return (newOwn, current);
    }

    /// <summary>Ends every still-open agreement of a company. Proposals are
    /// rescinded; the rest are terminated for cause and their aircraft retired.
    /// This is what closing a charterer does — termination doesn't wait on the parties.</summary>
    public async Task EndAllOpenAgreementsAsync(SaveDbContext db, Guid companyId, DateTime now, CancellationToken ct)
    {
        var open = await db.ManagementAgreements.IgnoreQueryFilters(["Company"])
            .Where(x => x.CompanyId == companyId && (x.Status == ManagementStatus.Offered || x.Status == ManagementStatus.Active))
            .ToListAsync(ct);
        foreach (var agr in open)
        {
            if (agr.Status == ManagementStatus.Offered)
            {
                // Proposals only get a status and end time; their aircraft are left alone.
                agr.Status = ManagementStatus.Declined; agr.EndedUtc = now; continue;
            }
            agr.Status = ManagementStatus.Ended; agr.End = ManagementEnd.ByCompany;
            agr.EndedUtc = now; agr.NextFeeUtc = null; agr.UpdatedUtc = now;
            if (agr.AircraftId is { } aid)
            {
                // Loaded tracked, so the retirement is saved along with the agreement.
                var ac = await db.Aircraft.IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync(x => x.Id == aid, ct);
                // An aircraft already retired keeps its earlier DeletedUtc.
                if (ac is { DeletedUtc: null }) ac.DeletedUtc = now;
            }
        }
    }
}
