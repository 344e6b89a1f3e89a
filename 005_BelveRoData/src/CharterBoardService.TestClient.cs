/*
 * Finds or creates a broker or consultant client at an airport, reprices chosen open agreement
 * trips, and gathers direct-tender acceptance times per region, all against the caller's save
 * context. None of these helpers calls SaveChanges, so added clients and changed prices reach the
 * save only when the caller commits.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>The EF Core half of the Charter Board — the seams ICharterBoardService
/// names.</summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task<Client?> FindTestClientAsync(string icao, SaveDbContext save, Random random, CancellationToken ct)
    {
        var data = LoadClientData();
        if (data == null) return null;
        var region = await NearestRegionAsync(icao, ct);
        if (region == null) return null;
        var city = await save.Clients.Where(c => c.RegionId == region.Id
            && c.HomeIcao == icao && (c.Group == Core.Domain.ClientGroup.Corporate
                || c.Group == Core.Domain.ClientGroup.Corporate)).ToListAsync(ct);
        // An existing broker or consultant homed at this airport in its nearest region is picked
        // at random, and nothing new is built.
        if (city.Count > 0) return city[random.Next(city.Count)];

        var geo = await GeoAsync(ct);
        var archetypes = data.Archetypes.Where(a => a.Group == Core.Domain.ClientGroup.Corporate
            || a.Group == Core.Domain.ClientGroup.Corporate).ToList();
        // Without a broker or consultant archetype no client can be made, so the lookup yields
        // null.
        if (archetypes.Count == 0) return null;
        var world = ClientWorldOf(geo, data, archetypes);
        var existing = await save.Clients.Where(c => c.RegionId == region.Id)
            .Select(c => new { c.Name, c.Company }).ToListAsync(ct);
        // Names and companies already used in the region are passed as case-insensitive sets, so
        // "Acme" and "ACME" count as one taken company.
        var client = new ClientFactory(world, random).Create(icao, region.Id,
            existing.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase),
            existing.Where(c => c.Company != null).Select(c => c.Company!).ToHashSet(StringComparer.OrdinalIgnoreCase));
        save.Clients.Add(client);
        return client;
    }

    private static async Task RepriceOpenAsync(List<Guid> ids, SaveDbContext save, CancellationToken ct)
    {
        // Ids with no matching trip, trips with no agreement and trips priced at zero or less are
        // all skipped.
        var open = await save.Trips.Where(t => ids.Contains(t.Id) && t.AgreementId != null
            && t.MarketPrice > 0).ToListAsync(ct);
        foreach (var trip in open)
            CharterPricing.PriceAt(trip, trip.MarketPrice);
    }

    private static async Task<Dictionary<string, List<DateTime>>> AcceptedSinceAsync(
        IEnumerable<MarketRegion> states, DateTime now, SaveDbContext save, CancellationToken ct)
    {
        // One cutoff serves every region: with regions advanced at 09:00 and 11:00 it is 09:00, so
        // a region's list may hold times before its own advance; with no regions it is now.
        var since = states.Select(s => s.AdvancedUtc).DefaultIfEmpty(now).Min();
        var rows = await save.Trips.AsNoTracking()
            .Where(t => t.RegionId != null && t.CompanyId != null && t.AcceptedUtc > since
                && t.TenderKind == TenderKind.None && !t.IsFreelance && !t.IsFerry
                && !t.DirectToPlayer)
            .Select(t => new { t.RegionId, t.AcceptedUtc })
            .ToListAsync(ct);
        return rows
            .GroupBy(t => t.RegionId!)
            .ToDictionary(g => g.Key, g => g.Select(t => t.AcceptedUtc!.Value).ToList());
    }
}
