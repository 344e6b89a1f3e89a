/*
 * Tops up the pilot hire market so that every rating group among the aircraft types on sale has
 * enough available candidates who can fly it or train for it. It reads aircraft types, operator
 * fleet types, listings and region weights from the save database, and checks which region
 * airports exist in the world database. For each group it counts current crew against the group's
 * most capable type. Any shortfall becomes new candidates, spread in turn over the group's home
 * regions, each given ratings, hours and pay, and saved region by region.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class CrewService
{
    /// <summary>
    /// The market floor: for each rating group among the aircraft types on the market, adds rated
    /// and trainable candidates until the configured minimums are met. New pilots are placed in the
    /// regions where those types are listed or weighted, or else in any region with a known airport.
    /// </summary>
    private async Task<int> TopUpMarketTypesAsync(SaveDbContext db, WorldDbContext world, DateTime now, CancellationToken ct)
    {
        // Returns zero without querying anything when both minimums are zero or negative.
        if (_crewOptions.Search.MinRatedPerType <= 0 && _crewOptions.Search.MinTrainablePerType <= 0) return 0;
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        IReadOnlyList<string> opTypes = await FleetService.OperatorFleetTypesAsync(db, ct);
        // Keeps only types that have a type rating or more than one engine. Untyped multi-engine
        // types share the "ME" group, so two untyped twins form one group keyed "ME".
        Dictionary<string, List<AircraftRatingInfo>> byCode = AircraftMarket.MarketTypes(types, _economy, now, opTypes)
            .Select(t => _pilots.InfoFor(t.JetCardName))
            .OfType<AircraftRatingInfo>()
            .Where(i => i.TypeRating != null || i.Engines > 1)
            .GroupBy(i => i.TypeRating ?? "ME").ToDictionary(g => g.Key, g => g.ToList());
        if (byCode.Count == 0) return 0;
        // Counts only crew with status 0 whose availability runs past now.
        List<string> pilots = await db.Crew.AsNoTracking()
            .Where(c => c.Status == 0 && c.AvailableUntilUtc > now).Select(c => c.Ratings).ToListAsync(ct);
        // This list grows as candidates are added, so later groups also count the pilots created
        // for earlier groups.
        List<IReadOnlySet<string>> hands = pilots.Select(CrewRules.Ratings).ToList();
        var edges = await db.AircraftListings.AsNoTracking()
            .Select(l => new { l.TypeName, l.LocationIcao }).ToListAsync(ct);
        IReadOnlyDictionary<string, Dictionary<string, int>> weights = await RegionalWeightsAsync(db, false, ct);
        IReadOnlyList<Region> regions = Regions();
        List<string> wanted = regions.SelectMany(r => r.Airports).Distinct().ToList();
        List<string> found = await world.Airports.AsNoTracking().Where(a => wanted.Contains(a.Icao))
            .Select(a => a.Icao).ToListAsync(ct);
        HashSet<string> known = found.ToHashSet();
        // Drops regions that have no airport in the world database. Ordinal ordering by Id keeps
        // the fallback rotation stable.
        List<Region> withAirports = regions.Where(r => r.Airports.Any(known.Contains))
            .OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
        // Every candidate needs a resident airport, so nothing is added when no region has a known
        // one.
        if (withAirports.Count == 0) return 0;
        Random rng = new();
        (IReadOnlyList<string> givens, IReadOnlyList<string> surnames) = Names();
        await EnsureNamesAsync(ct);
        var fresh = new List<CrewMember>();
        foreach (var (code, group) in byCode.OrderBy(n => n.Key, StringComparer.Ordinal))
        {
            // Each group is judged by its type with the most engines.
            var sample = group.OrderByDescending(i => i.Engines).First();
            int canRated = hands.Count(h => RatingRules.CanFly(h, sample));
            int canTrainable = hands.Count(h => CrewSearchRules.Fit(h, sample).Fit == ModelFit.Trainable);
            // For example, a minimum of 3 rated pilots with 1 already able to fly gives needRated
            // 2. Needs never go below zero.
            int needRated = Math.Max(0, _crewOptions.Search.MinRatedPerType - canRated);
            int needTrainable = Math.Max(0, _crewOptions.Search.MinTrainablePerType - canTrainable);
            if (needRated + needTrainable == 0) continue;
            HashSet<string> names = group.Select(i => i.TypeName).ToHashSet();
            // Home regions are those holding listings of the group's types, plus regions whose
            // weights for this code name them. Airports that map to no region are dropped.
            var home = edges.Where(l => names.Contains(l.TypeName)).Select(l => l.LocationIcao).OfType<string>()
                .Select(RegionOf)
                .Concat(weights.GetValueOrDefault(code)?.Keys ?? Enumerable.Empty<string>())
                .Select(id => regions.FirstOrDefault(r => r.Id == id)).OfType<Region>().Distinct().ToList();
            if (home.Count == 0) { home = withAirports; }
            bool twin = group.Any(i => i.Engines > 1);
            for (int n = 0; n < needRated + needTrainable; n++)
            {
                // Candidates rotate over home regions: with 2 regions and 3 needed, they go to
                // regions 0, 1, 0.
                Region region = home[n % home.Count];
                var resident = region.Airports.Where(known.Contains)
                    .Order(StringComparer.Ordinal).ToList();
                CrewMember pilot = NewCandidate(region, resident[rng.Next(resident.Count)],
                    givens, surnames, types, rng, now);
                var tokens = new List<string> { "SEP", "SET" };
                // The first needRated candidates get the type rating, and the rest are left
                // trainable.
                bool rated = n < needRated;
                if (twin && (rated || sample.TypeRating != null)) tokens.Add("ME");
                if (rated) { string? rating = sample.TypeRating; if (rating != null) tokens.Add(rating); }
                pilot.Ratings = string.Join(';', tokens);
                // Hours are raised to at least (ratings beyond the first) times HoursPerRating.
                // With SEP;SET;ME;X that is 3 × HoursPerRating.
                pilot.TotalHours = Math.Max(pilot.TotalHours, (tokens.Count - 1) * _crewOptions.HoursPerRating);
                (pilot.MonthlySalary, pilot.DayRate) = PayFor(tokens.ToHashSet(), pilot.TotalHours,
                    pilot.Service, pilot.Discipline, Handling(pilot), null, types);
                fresh.Add(pilot);
                hands.Add(tokens.ToHashSet());
            }
        }
        int added = 0;
        // The count returned is the sum that SaveCandidatesAsync reports for each region.
        foreach (var region in fresh.GroupBy(c => c.RegionId))
            added += await SaveCandidatesAsync(db, region.Key, region.ToList(), ct);
        if (added > 0)
            _log.LogInformation("Pilots for hire: {Added} added so every market type has pilots who can fly it", added);
        return added;
    }
}
