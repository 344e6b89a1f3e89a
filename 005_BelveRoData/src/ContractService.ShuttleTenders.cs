/*
 * Tops up recurring shuttle tenders, region by region, in the board's region order. Current open or
 * boarding shuttle contracts are counted per region and compared with a weekly target drawn from
 * the region's size. Each short region with business clients gets at most one new tender, for a
 * client picked with a seed of region, week and count. The shared busy set is updated so a client
 * chosen here is skipped by later picks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Globalization;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    private async Task GenerateShuttlesAsync(SaveDbContext db, HashSet<Guid> busy, DateTime now, CancellationToken ct, DrawWorld? world = null)
    {
        var week = Week(now);
        var current =
            await db.Contracts.AsNoTracking().Where(c =>
                c.Kind == ContractKind.Shuttle &&
                (c.Status == ContractStatus.Offered || c.Status == ContractStatus.Tendered))
            .GroupBy(c => c.RegionId).Select(g => new { Region = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        var counts = current.ToDictionary(x => x.Region, x => x.Count);
        var corporate = await GetCorporateRegionCountsAsync(db, now, ct);
        var posted = 0;
        var dispatched = 0;
        var hour = now.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);
        foreach (var region in board.Regions())
        {
            // Stops after MaxPostsPerRun posts or after trying three times that many short
            // regions; with MaxPostsPerRun 2, at most 6 regions are tried.
            if (posted >= options.Shuttle.MaxPostsPerRun || dispatched >= 3 * Math.Max(1, options.Shuttle.MaxPostsPerRun))
                break;
            if (!options.Shuttle.OpenBySize.TryGetValue(region.Size.ToString(), out var expected) || expected <= 0) continue;
            // With expected 2.3, the target is 2, plus 1 when the stable value for this region and
            // week is below 0.3.
            var target = (int)Math.Floor(expected) +
                (ContractRules.StableUnit($"{region.Id}:shuttles:{week}") < expected - Math.Floor(expected) ? 1 : 0);
            // Regions with no open or boarding shuttle contracts are missing from counts and read
            // as 0.
            var desired = counts.GetValueOrDefault(region.Id);
            if (desired >= target) continue;
            var businesses = corporate.GetValueOrDefault(region.Id);
            if (businesses <= 0) continue;
            dispatched++;
            // The seed includes the current count, so each count gives its own repeatable pick
            // within a week.
            var random = new Random(StableSeed($"{region.Id}:{week}:{desired}"));
            // The offset keeps a full window of ShuttleSample clients; with fewer businesses than
            // that, Next(1) yields 0.
            var candidates = await db.Clients.Where(c => c.RegionId == region.Id && c.Group == ClientGroup.Corporate && c.Company != null)
                .OrderBy(c => c.Id).Skip(random.Next(Math.Max(1, businesses - ShuttleSample + 1)))
                .Take(ShuttleSample).ToListAsync(ct);
            foreach (var client in candidates.Where(c => !busy.Contains(c.Id)).OrderBy(_ => random.Next()))
            {
                var draft = await ShuttleDraftAsync(client, world!, now, ct);
                if (draft is null) continue;
                if (await KeyTakenAsync(db, draft.Contract.ContractKey, ct)) continue;
                Add(db, draft);
                await ToTenderAsync(db, draft.Contract, now, ct, world);
                busy.Add(client.Id);
                posted++;
                // One tender per region per run.
                break;
            }
        }
        if (posted > 0) log.LogInformation("Contracts: {Count} shuttle tenders posted", posted);
    }
}
