/*
 * Loads each listed operator's base once, then returns a lookup from operator and airport to an
 * arrival facility id that needs no further database trip.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class OperatorBooksService
{
    /// <summary>Finds where an operator's aircraft arrive: the facility
    /// at its base. Returns null when basing is off, an empty lookup
    /// when no operator is given, and otherwise a lookup by operator and
    /// airport that covers only operators that still trade and have a
    /// base.</summary>
    private async Task<Func<Guid?, string, string?>?> ServicedInfoAsync(
        SaveDbContext db, IEnumerable<Guid?> operatorIds,
        CancellationToken ct)
    {
        // A null result tells callers basing is off, unlike the empty lookup below.
        if (Basing is null || !options.Enabled) return null;
        // Null ids are dropped and repeats merged, so [a, null, a] queries only a.
        var ids = operatorIds.OfType<Guid>().Distinct().ToList();
        if (ids.Count == 0) return (_, _) => null;
        // Folded operators and those without a base are filtered out here, so the lookup answers
        // null for them.
        var bases = await db.Operators.AsNoTracking()
            .Where(o => ids.Contains(o.Id) && o.BaseFboId != null
                && o.FoldedUtc == null)
            .Select(o => new { o.Id, o.HomeIcao, o.BaseFboId })
            .ToDictionaryAsync(o => o.Id, ct);
        // Any id not loaded, including null, maps to null.
        return (id, icao) => id is { } who && bases.TryGetValue(who, out var v)
            ? FboBasing.ArrivalFboId(v.BaseFboId, v.HomeIcao, icao) : null;
    }
}
