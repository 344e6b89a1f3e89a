/*
 * Keeps the save database's aircraft-for-sale market in step with the game clock. A tick removes
 * expired listings, works out how many of each listable type to add, and places them at pooled
 * airports drawn by region weight. When coverage is on, it also lists each type in regions with no
 * standing offer within range, drawing from one registration set so no two listings collide. The
 * read methods each open their own context from _saveFactory and return live listings or filtered type
 * lists. New aircraft registrations take the home region's pattern, found by pool membership or
 * the nearest pooled airport, and retry until unused.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Advances the aircraft market. Every tick the airports in the regions' pools restock
/// listings toward each listable type's target, and listings expire when their day comes.
/// </summary>
public sealed partial class FleetService : IFleetService
{
    /// <summary>
    /// One market tick: expired listings are removed, each listable type is restocked at
    /// airports drawn by region weight, and with coverage on a type is listed in every region
    /// that has no live listing of it within range.
    /// </summary>
    private async Task RestockListingsAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // Loaded tracked and whole, including rented and sold listings, so expired ones can be
        // removed and every listing's registration later counts as taken.
        List<AircraftListing> listings = await db.AircraftListings.ToListAsync(ct);
        List<AircraftType> types = (await db.AircraftTypes.AsNoTracking().ToListAsync(ct))
            .Where(t => t.JetCardName != null).ToList();
        // ToDictionary throws on a repeated key, so jet-card names must be unique among the kept
        // types.
        Dictionary<string, AircraftType> byName = types.ToDictionary(t => t.JetCardName!);
        // Expiry is inclusive: a listing whose ExpiresUtc equals now is removed this tick.
        List<AircraftListing> expired = listings.Where(l => l.ExpiresUtc <= now).ToList();
        db.AircraftListings.RemoveRange(expired);
        // Rented and sold listings survive the tick but don't count as stock, so TargetStock sees
        // only offers still open to buyers.
        List<AircraftListing> liveListings = listings.Except(expired)
            .Where(l => l.RentedByCompanyId == null && l.SoldToOperatorUtc == null).ToList();
        // the live-listing count per type
        Dictionary<string, int> live = liveListings
            .GroupBy(l => l.TypeName)
            .ToDictionary(g => g.Key, g => g.Count());
        IReadOnlyList<AircraftType> listable = AircraftMarket.ListableTypes(types, _economy, now);
        // Types whose target comes out zero or less are dropped, so toList holds only types that
        // need new listings.
        List<(AircraftType Type, int Count)> toList = listable
            .Select(t => (Type: t, Count: TargetStock(
                t, _options.ListingsPerType, live.GetValueOrDefault(t.JetCardName!), DateOnly.FromDateTime(now))))
            .Where(x => x.Count > 0).ToList();
        // With nothing to top up and coverage off, no airport data is needed; expirations are
        // still logged.
        if (toList.Count == 0 && _options.ListingCoverageNm <= 0)
        {
            if (expired.Count > 0)
                _logger.LogInformation("Aircraft market: {Added} listed, {Expired} expired", 0, expired.Count);
            return;
        }
        IReadOnlyList<Region> regions = Regions();
        List<string> ids = regions.SelectMany(r => r.Airports).Distinct().ToList();
        Dictionary<string, Airport> airports = await AirportsAsync(ids, ct);
        // An airport pooled by two regions appears twice, once with each region's weight.
        List<(string Icao, Region Region, double Weight)> places =
            regions.SelectMany(r => r.Airports.Select(a => (Icao: a, Region: r, Weight: _options.ListingRegionWeights.GetValueOrDefault(r.Id, 1.0)))).ToList();
        // No pooled airports means there is nowhere to place a listing.
        if (places.Count == 0) return;
        // a drifting tick reads each type's asking shift; the opening leaves it out
        Dictionary<string, double>? drift = !Drifting ? null : await db.TypeMarkets.AsNoTracking()
            .ToDictionaryAsync(m => m.TypeName, m => m.AskingShiftPoints, ct);
        // One generator serves airport picks, region shuffling and every listing built in this
        // tick.
        Random random = new();
        // every registration already taken by an aircraft or a listing (the set fills as listings are added)
        HashSet<string> used = (await db.Aircraft.Select(a => a.Registration).ToListAsync(ct))
            .Concat(listings.Select(l => l.Registration)).ToHashSet();
        // the operators' frames
        foreach (string registration in await db.OperatorAircraft.Select(a => a.Registration).ToListAsync(ct))
            used.Add(registration);
        List<string> names = SellerNames();
        int added = 0;
        // Positions of standing listings whose jet-card name maps to a type sold new, keyed by
        // type name. Listings added in this tick are not recorded here, so the coverage pass tests
        // only standing offers.
        Dictionary<string, List<(double Latitude, double Longitude)>> spots = liveListings
            .Where(l => byName.GetValueOrDefault(l.TypeName)?.InProduction == "Yes" && airports.ContainsKey(l.LocationIcao))
            .GroupBy(l => l.TypeName)
            .ToDictionary(g => g.Key, g => g.Select(l => (airports[l.LocationIcao].Latitude, airports[l.LocationIcao].Longitude)).ToList());
        // Every listing goes through here, so its registration joins used at once and later draws
        // in the same tick can't repeat it.
        AircraftListing Add(AircraftType type, string icao, Region region)
        {
            AircraftListing listing = ListingFor(type, region, airports[icao], now,
                BuildYears(type, now.Year), used, random, names, drift?.GetValueOrDefault(type.JetCardName!) ?? 0);
            db.AircraftListings.Add(listing);
            used.Add(listing.Registration);
            added++;
            return listing;
        }
        foreach (var (type, count) in toList)
            for (int i = 0; i < count; i++)
            {
                // Weight sits on each place, not on the region, so every airport of a region
                // carries the region's full weight.
                var (icao, region, _) = PickWeighted(places, p => p.Weight, random);
                Add(type, icao, region);
            }
        if (_options.ListingCoverageNm > 0)
        {
            // Regions with no loaded airport are skipped. The rest run smallest Size first, with
            // ties in random order.
            var weighted = regions.Select(r => (R: r, Ids: r.Airports.Where(airports.ContainsKey).ToList()))
                .Where(x => x.Ids.Count > 0)
                .Select(x => (x.R, x.Ids, Weight: _options.ListingRegionWeights.GetValueOrDefault(x.R.Id, 1.0), Size: x.R.Size))
                .OrderBy(x => x.Size).ThenBy(_ => random.Next()).ToList();
            // This pass can add one listing per listable type per region, on top of the weighted
            // pass.
            foreach (var type in listable)
                foreach (var (region, reachable, _, _) in weighted)
                {
                    // a type with a live listing within range of one of the region's airports
                    // needs no further offer there
                    if (spots.TryGetValue(type.JetCardName!, out var standing) &&
                        standing.Any(spot => reachable.Any(i => airports.TryGetValue(i, out Airport? at) &&
                            GeoMath.DistanceNm(at.Latitude, at.Longitude, spot.Latitude, spot.Longitude)
                                <= _options.ListingCoverageNm)))
                        continue;
                    // The offer goes to a random loaded airport of the region.
                    Add(type, reachable[random.Next(reachable.Count)], region);
                }
        }
        if (added > 0 || expired.Count > 0)
            _logger.LogInformation("Aircraft market: {Added} listed, {Expired} expired", added, expired.Count);
    }

    /// <summary>
    /// A listing's build-year window: the configured age span (default one to twenty-five
    /// years) cut to the type's delivery years; where the two don't overlap, the window ends
    /// at the type's last delivery year (at most this year) and reaches back by the span's width.
    /// </summary>
    public (int First, int Last) BuildYears(AircraftType type, int year)
    {
        // A span of any length other than two falls back to one and twenty-five years.
        int[] span = _options.ListingAgeYears;
        int fallback = span is [var f, _] ? f : 1;
        int oldest = span is [_, var o] ? o : 25;
        // A type delivered 1970 to 1980, seen in 2024, gives last = min(1980, 2023) = 1980 and
        // first = max(1970, 1999) = 1999. The window is empty, so the branch below applies.
        int last = Math.Min(type.LastDeliveryYear ?? year, year - fallback);
        // A type with no first delivery year is bounded only by the age limit.
        int first = Math.Max(type.FirstDeliveryYear ?? int.MinValue, year - oldest);
        if (last < first)
        {
            last = Math.Min(type.LastDeliveryYear ?? year, year);
            // For the 1970 to 1980 type, last = min(1980, 2024) = 1980 and first = min(max(1970,
            // 1980 − 24), 1980) = 1970, giving (1970, 1980). The outer Min keeps first from
            // passing last.
            first = Math.Min(Math.Max(type.FirstDeliveryYear ?? last - (oldest - fallback), last - (oldest - fallback)), last);
        }
        return (first, last);
    }

    /// <summary>
    /// Unexpired listings neither rented nor sold, grouped by type and the cheapest first within each.
    /// </summary>
    public async Task<IReadOnlyList<AircraftListing>> ListingsAsync(CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // Now is read once into the query; the context is disposed when the method returns, and
        // the results are untracked.
        List<AircraftListing> all = await db.AircraftListings.AsNoTracking()
            .Where(l => l.ExpiresUtc > Now && l.RentedByCompanyId == null && l.SoldToOperatorUtc == null).ToListAsync(ct);
        // Ordering happens in memory after the query.
        return all.OrderBy(l => l.TypeName).ThenBy(l => l.AskingPrice).ToList();
    }

    /// <summary>
    /// The priced, listable jet-card models sold new and already delivered by this year,
    /// ordered by class and then by price.
    /// </summary>
    public async Task<IReadOnlyList<AircraftType>> NewTypesAsync(CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // Unpriced types never reach the listable filter.
        var all = await db.AircraftTypes.AsNoTracking()
            .Where(t => t.JetCardPriceMillionsUsd != null).ToListAsync(ct);
        return AircraftMarket.ListableTypes(all, _economy, Now)
            .Where(t => t.InProduction == "Yes" && (t.FirstDeliveryYear ?? 0) <= Now.Year)
            .OrderBy(t => t.Class).ThenBy(t => t.JetCardPriceMillionsUsd).ToList();
    }

    /// <summary>
    /// The market's aircraft types, with the models the operator already flies taken into account.
    /// </summary>
    public async Task<IReadOnlyList<AircraftType>> MarketTypesAsync(CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        var all = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        // The operator's fleet types are read through the same context before it is disposed.
        return AircraftMarket.MarketTypes(all, _economy, Now, await OperatorFleetTypesAsync(db, ct));
    }

    /// <summary>The operator's cash and credit from the save's own lines.</summary>
    private Task<(decimal Cash, decimal Credit)> CashAndCreditAsync(SaveDbContext db, CancellationToken ct)
        => FinanceService.CashAndCreditAsync(db, _finance, Now, ct);

    /// <summary>
    /// A free registration from the home airport's region (or the fallback scheme where none is
    /// found), avoiding every aircraft's, listing's and operator frame's registration
    /// (<see cref="FreeRegistration"/>).
    /// </summary>
    internal async Task<string> NewRegistrationAsync(SaveDbContext db, string homeIcao, CancellationToken ct)
    {
        // A home airport with no region found falls back to FallbackRegistration.
        string pattern = (await RegionNearAsync(homeIcao, ct))?.RegistrationPattern ?? FallbackRegistration;
        // Built afresh from the three tables on each call, not from the market tick's set.
        HashSet<string> used = (await db.Aircraft.Select(a => a.Registration).ToListAsync(ct))
            .Concat(await db.AircraftListings.Select(l => l.Registration).ToListAsync(ct))
            .Concat(await db.OperatorAircraft.Select(a => a.Registration).ToListAsync(ct)).ToHashSet();
        return FreeRegistration(pattern, used, new Random());
    }

    /// <summary>
    /// A region that lists the airport directly wins, first in Regions() order. Otherwise the
    /// region of the nearest loaded pooled airport is used. Null comes back when the airport itself
    /// isn't found or no pooled airport loads.
    /// </summary>
    private async Task<Region?> RegionNearAsync(string icao, CancellationToken ct)
    {
        IReadOnlyList<Region> regions = Regions();
        if (regions.FirstOrDefault(r => r.Airports.Contains(icao)) is { } region) return region;
        // The home airport is fetched with the pools so its coordinates are available for the
        // distance test.
        List<string> ids = regions.SelectMany(r => r.Airports).Append(icao).ToList();
        Dictionary<string, Airport> airports = await AirportsAsync(ids, ct);
        if (!airports.TryGetValue(icao, out Airport? at)) return null;
        // an airport off every pool takes the region of the nearest pooled airport
        return regions.SelectMany(r => r.Airports.Where(airports.ContainsKey)
                .Select(a => (Region: r, Distance: GeoMath.DistanceNm(
                    at.Latitude, at.Longitude, airports[a].Latitude, airports[a].Longitude))))
            .OrderBy(x => x.Distance).Select(x => x.Region).FirstOrDefault();
    }

    /// <summary>
    /// A registration off the pattern that is absent from the set; after 2000 tries the
    /// fallback scheme is drawn instead.
    /// </summary>
    private static string FreeRegistration(string pattern, ISet<string> used, Random random)
    {
        // The loop has no bound of its own. It returns the first draw that ISet.Add accepts, which
        // also reserves that registration in the caller's set.
        for (int i = 0; ; i++)
        {
            // From the 2001st try (i = 2000) every draw uses the fallback scheme.
            string registration = WorldMarket.Registration(i < 2000 ? pattern : FallbackRegistration, random);
            if (used.Add(registration)) return registration;
        }
    }
}
