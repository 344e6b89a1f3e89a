/*
 * Builds a sorted aircraft catalogue and clears the spam flag on a company's held model
 * submissions. The catalogue joins stored aircraft types with rating details looked up by ICAO
 * code and with model-scan aliases keyed by jet card name. Both methods open their own short-lived
 * context from the factory. The unspam path takes the review lock before doing anything else.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>Database-backed <see cref="IModelService"/>.</summary>
public sealed partial class ModelService : IModelService
{
    public async Task<IReadOnlyList<ModelCatalogueRow>> CatalogueAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        var infos = await _pilot.InfosAsync(ct);
        // Membership is ordinal, so a type name differing only in case does not count as added.
        var added = _catalog.Additions.Select(a => a.TypeName).ToHashSet(StringComparer.Ordinal);

        // Each alias shows its ModelName, or its Title when ModelName is null or empty; entries
        // differing only in case collapse, so "A320" and "a320" yield one.
        var known = _catalog.Aliases.Where(a => !a.NotType)
            .GroupBy(a => a.TypeName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => g.Select(a => string.IsNullOrEmpty(a.ModelName) ? a.Title : a.ModelName!)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
                    .ToList());

        // Rows sort by class, then by jet card name ordinally. A type absent from the rating infos
        // gets empty sim-model text and counts as flyable; one without aliases gets an empty list.
        var scope = new CatalogueRowScope { infos = infos, known = known, added = added };
        return [.. types.OrderBy(t => t.Class).ThenBy(t => t.JetCardName, StringComparer.Ordinal).Select(scope.Row)];
    }

    public async Task<ModelReviewOutcome> LiftBlockAsync(Guid companyId, CancellationToken ct = default)
    {
        using var _ = await _gate.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // Without an account lookup, accountId stays null and only rows with this companyId match.
        var accountId = _accounts is null ? null
            : await _accounts.AccountOfAsync(companyId, ct);
        var held = await db.ModelSubmissions
            .Where(s => (s.CompanyId == companyId || (accountId != null && s.AccountId == accountId))
                        && s.Spam)
            .ToListAsync(ct);
        // The loaded rows are tracked, so one SaveChanges writes every cleared flag.
        foreach (var s in held)
            s.Spam = false;
        await db.SaveChangesAsync(ct);

        // An empty match still saves, then reports that nothing was blocked.
        return new ModelReviewOutcome(null, held.Count == 0
            ? "That company had no spam rejections."
            : $"The block is lifted ({held.Count} spam rejection(s) no longer count).");
    }
}
