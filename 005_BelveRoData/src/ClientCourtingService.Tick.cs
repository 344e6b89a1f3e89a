/*
 * Runs one courting sweep over a save and reports how many dossier changes it made. Lapsing always
 * runs; the play, let-down and neglect phases run only when both the rivalry setting and the
 * courting options are enabled, and each phase has its own switch. All steps share one context, so
 * their tracked edits are committed together by a single save at the end. Rivals are loaded
 * separately as a read-only projection of operators that have not folded.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class ClientCourtingService : IRivalOfferService
{
    /// <summary>
    /// Loads every operator that has not folded as a rival.
    /// </summary>
    private static async Task<List<Rival>> LoadRivalsAsync(SaveDbContext db, CancellationToken ct)
    {
        // Only the id, name and region are fetched; an operator counts as active while FoldedUtc
        // is null.
        var ops = await db.Operators.AsNoTracking()
            .Where(op => op.FoldedUtc == null)
            .Select(op => new { op.Id, op.Name, op.RegionId })
            .ToListAsync(ct);
        return ops.Select(op => new Rival(op.Id, op.Name, op.RegionId)).ToList();
    }

    /// <summary>
    /// Sweeps one save. The dossier lapse and each dossier phase run under a single
    /// SaveDbContext, which is saved once at the end if anything changed.
    /// Returns the number of dossier changes made.
    /// </summary>
    public async Task<int> TickCourtingAsync(DateTime now, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Lapsing runs before the enable checks, so stale dossiers still expire when rivalry or
        // courting is off; its count seeds the total.
        int total = await ExpireStaleOffersAsync(db, now, ct);
        var opts = Options;
        if (_newswire.Options.Rivalry.Enabled && opts.Enabled)
        {
            // The named "Company" query filter is bypassed, and sandbox and soft-deleted companies
            // are excluded by hand instead.
            var companies = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(c => !c.IsSandbox && c.DeletedUtc == null)
                .Select(c => new { c.Id, c.Name, c.HomeBaseIcao })
                .ToListAsync(ct);
            // With no companies the phases are skipped, but lapse changes are still saved below.
            if (companies.Count > 0)
            {
                if (opts.Play.Enabled)
                {
                    total += await CourtAsync(db, companies.Select(c => (c.Id, c.Name)).ToList(), now, ct);
                }

                if (opts.LetDown.Enabled)
                {
                    // Let-down is the only phase that also receives each company's home base ICAO.
                    total += await RunAsync(db, companies.Select(c => (c.Id, c.Name, c.HomeBaseIcao)).ToList(), now, ct);
                }

                if (opts.Neglected.Enabled)
                {
                    total += await ScanNeglectedAsync(db, companies.Select(c => (c.Id, c.Name)).ToList(), now, ct);
                }
            }
        }

        // HasChanges also catches tracked edits that no phase counted; when there is neither a
        // count nor a change, nothing is written.
        if (total > 0 || db.ChangeTracker.HasChanges())
        {
            await db.SaveChangesAsync(ct);
        }
        return total;
    }
}
