/*
 * Reads the current company's newest submissions from the database and labels each with the given
 * name of the submission it was based on.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;

namespace BelveRo.Data;

/// <summary>
/// The DB-backed <see cref="IModelService"/>. Each call opens its own <see cref="SaveDbContext"/> from the factory and
/// disposes it before returning.
/// </summary>
public sealed partial class ModelService : IModelService
{
    #region decl

    public async Task<IReadOnlyList<ModelSubmissionLine>> MineAsync(CancellationToken ct = default)
    {
        var companyId = CompanyScope.Current;
        // No company in scope returns an empty list before any context is opened.
        if (companyId is null) return [];

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Without an accounts scope, accountId stays null and is passed to Senders as is.
        var accountId = _accounts is null ? null : await _accounts.AccountOfAsync(companyId.Value, ct);

        // Page-sized — at most one page in memory. `Senders()` scopes the submitted rows to this company and account.
        var rows = await Senders(db, companyId.Value, accountId)
            .OrderByDescending(s => s.CreatedUtc)
            .Take(100)
            .ToListAsync(ct);

        // Resolve each row's parent via one IN-select — no N+1 per row.
        var parents = rows.Where(r => r.DuplicateOfId is not null).Select(r => r.DuplicateOfId!.Value)
            .Distinct().ToList();
        // A parent id missing from this lookup leaves that line's LiveryOf null.
        var byId = await db.ModelSubmissions.AsNoTracking().Where(s => parents.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, ct);

        var lines = await MapAsync(db, rows, ct);
        // Lines are paired with rows by index, so MapAsync must return at most one line per row,
        // in the same order; an extra line would index past the end of rows.
        return [.. lines.Select((l, i) => l with
            {
                LiveryOf = rows[i].DuplicateOfId is { } parent && byId.TryGetValue(parent, out var p)
                    ? p.DecidedTypeName : null,
            })];
    }

    #endregion decl
}
