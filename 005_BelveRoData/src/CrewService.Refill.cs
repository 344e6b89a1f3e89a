/*
 * Refills the candidate pilot pool while holding both the game scope and the gate. It deletes
 * candidates whose offer has expired, counts the remaining candidates per region and works out
 * each region's shortfall against its pool target. Shortfalls are minted only at airports the
 * world database knows, then saved region by region. Market aircraft types are covered last, and
 * the result sums both counts.
 */
#pragma warning disable CS1591

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>
/// Pilots for hire: keeps the pool of open candidates topped up in every region.
/// Expired candidates are dropped, each region's shortfall is minted at its known
/// airports, and the posting market's types are covered afterwards.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    public async Task<int> RefillCrewAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        // The gate is released in the finally block, and the game scope is disposed after it when
        // the method exits.
        await _gate.WaitAsync(ct);
        try
        {
            var now = Now;
            await using var save = await _saves.CreateDbContextAsync(ct);

            // Candidates whose offer has run out leave the pool.
            await save.Crew
                .Where(c => c.Status == CrewStatus.Candidate && c.AvailableUntilUtc <= now)
                .ExecuteDeleteAsync(ct);

            // Regions with no candidates are absent here, so GetValueOrDefault treats them as
            // zero.
            var counts = await save.Crew
                .Where(c => c.Status == CrewStatus.Candidate)
                .GroupBy(c => c.RegionId)
                .Select(g => new { Region = g.Key, Count = g.Count() })
                .ToDictionaryAsync(g => g.Region, g => g.Count, ct);

            // With a target of 5 and 3 open candidates, the shortfall is 2; regions at or above
            // target are dropped.
            var regions = Regions()
                .Select(r => (r, _crewOptions.CandidatesPerRegion - counts.GetValueOrDefault(r.Id)))
                .Where(x => x.Item2 > 0)
                .ToList();

            await using var world = await _world.CreateDbContextAsync(ct);
            // Market types are still covered when no region needs pilots.
            if (regions.Count == 0)
                return await TopUpMarketTypesAsync(save, world, now, ct);

            var wanted = regions.SelectMany(x => x.Item1.Airports).Distinct().ToList();
            // A region whose airports are all unknown gets no homes and is skipped at the check
            // below.
            var known = (await world.Airports.AsNoTracking()
                .Where(a => wanted.Contains(a.Icao))
                .Select(a => a.Icao)
                .ToListAsync(ct)).ToHashSet();

            var random = new Random();
            var (first, last) = Names();
            await EnsureNamesAsync(ct);
            var types = await save.AircraftTypes.AsNoTracking().ToListAsync(ct);
            var weights = await RegionalWeightsAsync(save, true, ct);

            var added = 0;
            foreach (var (region, n) in regions)
            {
                // Ordinal ordering gives the same home list on every run.
                var homes = region.Airports.Where(known.Contains).Order(StringComparer.Ordinal).ToList();
                if (homes.Count == 0)
                    continue;
                var regionWeights = weights.GetValueOrDefault(region.Id) ?? new Dictionary<string, int>();
                var crew = Enumerable.Range(0, n)
                    .Select(_ => NewCandidate(region, homes[random.Next(homes.Count)], first, last, types, random, now, regionWeights))
                    .ToList();
                added += await SaveCandidatesAsync(save, region.Id, crew, ct);
            }

            if (added > 0)
                _log.LogInformation("Pilots for hire: {Added} added across {Regions} regions", added, regions.Count);
            // The total adds the saved candidates to the count reported by TopUpMarketTypesAsync.
            return added + await TopUpMarketTypesAsync(save, world, now, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Adds a region's new candidates to the pool and saves them; answers how many were added.</summary>
    private static async Task<int> SaveCandidatesAsync(SaveDbContext db, string regionId, List<CrewMember> crew,
        CancellationToken ct)
    {
        if (crew.Count == 0) return 0;
        db.Crew.AddRange(crew);
        await db.SaveChangesAsync(ct);
        return crew.Count;
    }
}
