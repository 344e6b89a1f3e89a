/*
 * Builds a per-rating tally of aircraft per region from two queries, passing each row through one
 * shared counting helper, and keeps the result with its build time in a cache field.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    // Regional weightings: per type rating, the count of aircraft per region, taken from the fleets of
    // operators that have not folded and from the company's own non-deleted aircraft by their location.
    // Cached; a refresh rebuilds it only once the cache is a day old.
    private async Task<IReadOnlyDictionary<string, Dictionary<string, int>>> RegionalWeightsAsync(SaveDbContext db, bool refresh, CancellationToken ct)
    {
        // A cached tally is returned when no refresh is asked, or when it is under a day old in
        // either direction; for example, built at 08:00 and refreshed at 20:00, it is kept.
        if (_regionWeights is { } cached && (!refresh || (Now - cached.Day).Duration() < TimeSpan.FromDays(1))) return cached.Weights;
        // ToDictionary throws if two entries share a type name.
        var infos = _pilots.Infos.Where(i => i.TypeRating != null).ToDictionary(i => i.TypeName, i => i.TypeRating!);
        var result = new Dictionary<string, Dictionary<string, int>>();
        void Add(string? regionId, string? jetCard)
        {
            // Rows with no region, no type, or a type without a rating are dropped uncounted.
            if (regionId is null or "" || jetCard is null || !infos.TryGetValue(jetCard, out var rating)) return;
            if (!result.TryGetValue(rating, out var t)) result[rating] = t = [];
            // A region's first aircraft counts from zero to one.
            t[regionId] = t.GetValueOrDefault(regionId) + 1;
        }
        // Operator fleets, counted at the operator's region.
        foreach (var row in await db.OperatorAircraft.AsNoTracking()
            .Join(db.Operators.AsNoTracking(), a => a.OperatorId, o => o.Id, (a, o) => new { a, o })
            .Where(x => x.o.FoldedUtc == null)
            .Select(x => new { x.o.RegionId, x.a.TypeName }).ToListAsync(ct))
            Add(row.RegionId, row.TypeName);
        // The company's own aircraft, counted at the region of their location.
        foreach (var row in await db.Aircraft.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(a => a.Type != null && a.DeletedUtc == null).Select(a => new { a.LocationIcao, a.Type!.JetCardName }).ToListAsync(ct))
            Add(RegionOf(row.LocationIcao), row.JetCardName);
        // Storing the build time makes the next refresh measure age from now.
        _regionWeights = (Now, result);
        return result;
    }
}
