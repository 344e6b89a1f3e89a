/*
 * Opens at most one new travel agreement per call for a region and reports a company's recent
 * on-time percentage. MaintainAsync counts qualifying firms, reads a window of up to FirmSample of
 * them at a seeded offset, gathers their agreements from tracked and stored rows, rolls each firm
 * against a factor product, then loads one winner tracked for OpenAsync. Seeds combine seed,
 * region and hour, so a repeated hour gives the same window and pick.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Randomness;

namespace BelveRo.Data;

// The standing travel-agreement market: per-firm size-scaled creation favoured by
// reputation and the firm's Marketing skill, a drawn renewal term, early-termination
// by either side, and the region's live-cap competition. Creation buffers its rolls;
// the region's open agreements are read from the change tracker (loaded by the fuel
// cycle's survey), so the competition context matches a pooled read even in the same
// unsaved scope. Reputation convergence is dormancy-blind by design: the slate probes
// every simulated day, so only genuinely offline firms (API suspended) converge.
public sealed partial class AgreementService : IAgreementService
{
    public async Task MaintainAsync(SaveDbContext db, Region region, long seed, DateTime now, DateTime hour,
        List<string> news, CancellationToken ct)
    {
        var firms = await db.Firms.AsNoTracking()
            .Where(f => f.RegionId == region.Id && f.Group == 0 && f.MaxTravellers >= options.MinTravellers)
            .CountAsync(ct);
        if (firms == 0) return;

        // The same rng draws the window offset first and then the winner, so the draw order fixes
        // the outcome.
        var rng = WorldRoll.Rng(seed, region.Id, $"agreement-pick:{hour:yyyyMMddHH}");
        // The offset lies in 0..firms-FirmSample, keeping the window full: with 10 firms and a
        // sample of 4, it starts at 0 to 6. Fewer firms than the sample give Next(1), which is 0,
        // so all are taken. OrderBy Id keeps paging stable.
        var picked = await db.Firms.AsNoTracking()
            .Where(f => f.RegionId == region.Id && f.Group == 0 && f.MaxTravellers >= options.MinTravellers)
            .OrderBy(f => f.Id)
            .Skip(rng.Next(Math.Max(1, firms - FirmSample + 1)))
            .Take(FirmSample)
            .ToListAsync(ct);

        // Counterparties hold at most one non-terminal agreement — exclude any with an
        // open one, with this unsaved scope's own creations, the per-pass cap included.
        var ids = picked.Select(f => f.Id).ToList();
        // Local includes unsaved additions from this scope, which the store query below cannot
        // return.
        var local = db.TravelAgreements.Local
            .Where(a => ids.Contains(a.FirmId))
            .Select(a => new { a.Id, a.FirmId, a.Status, a.CreatedUtc, a.AgreementKey, a.RenewalOfAgreementId })
            .ToList();
        var store = await db.TravelAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => ids.Contains(a.FirmId))
            .Select(a => new { a.Id, a.FirmId, a.Status, a.CreatedUtc, a.AgreementKey, a.RenewalOfAgreementId })
            .ToListAsync(ct);
        // Stored rows whose Id is also tracked are dropped, so each agreement appears once and the
        // tracked copy wins.
        var history = store.Where(a => local.All(l => l.Id != a.Id)).Concat(local).ToList();
        // Each roll is keyed by firm Id, not window position, so a firm's result holds however the
        // window shifts. A firm with an offered, tendered or active agreement in history is left out.
        var eligible = picked.Where(f => !history.Any(a => a.FirmId == f.Id && a.Status is AgreementStatus.Offered or AgreementStatus.Tendered or AgreementStatus.Active)
                                         && WorldRoll.Next(seed, $"agreement-firm:{hour:yyyyMMddHH}:{f.Id}") <
                                         options.Base * SizeFactor(f) * ReputationFactor(f.Reputation) * MarketingFactor(f))
                             .ToList();
        if (eligible.Count == 0) return;
        var pickedId = eligible[rng.Next(eligible.Count)].Id;
        // Picked firms were read untracked; reloading attaches the instance handed to OpenAsync.
        var firm = await db.Firms.FirstAsync(f => f.Id == pickedId, ct);
        await OpenAsync(db, firm, seed, now, news, ct);
    }
}
