/*
 * Founds new charter operators during a books pass. Settled regions with enough turned-away work
 * are visited busiest first, and each eligible region gets one company from OperatorFactory,
 * flying the class its live non-freelance trips ask for most. The caller's operator list is
 * appended to, and the `left` budget caps how many are created. Each newcomer is added to the
 * context for the caller to save, has each aircraft priced, gets cash set from its fleet's value,
 * and is reported in a news line and a log entry.
 */
using BelveRo.Core;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BelveRo.Data;

public sealed partial class OperatorBooksService
{
    /// <summary>Founds new operators, at most <paramref name="left"/> of them, in the regions whose
    /// markets have settled with at least <see cref="OperatorOptions.FoundTurnedAwayAtLeast"/> jobs
    /// turned away. A region is skipped when it already holds its share of running operators or one
    /// of them is operating right now. Each new company flies the class the region's live trips ask
    /// for most, and starts with cash set against the value of its fleet.
    /// <para>Returns the number actually founded; every founding is announced.</para></summary>
    private async Task<int> FoundAsync(SaveDbContext db, IReadOnlyDictionary<string, AircraftType> types,
        List<Operator> all, int left, DateTime now, CancellationToken ct)
    {
        // Only settled markets at or above the turned-away threshold qualify; the rows are
        // read-only, so they are not tracked.
        var granted = await db.MarketRegions.AsNoTracking()
            .Where(r => r.OperatorsSettledUtc != null && r.NpcTurnedAway >= options.FoundTurnedAwayAtLeast)
            .ToListAsync(ct);
        // With no qualifying market, nothing else is loaded.
        if (granted.Count == 0)
        {
            return 0;
        }
        // Markets whose region id has no entry here are skipped below.
        var regions = Regions().ToDictionary(r => r.Id);
        // Registrations in use and the name pools are loaded lazily, once the first region reaches
        // founding, then reused for every later founding in this call.
        HashSet<string>? taken = null;
        ClientNamePools? names = null;
        var founded = 0;
        // In `TurnedAway` descending: when more regions went unserved than there are
        // operators left, the busiest regions found first.
        foreach (var market in granted.OrderByDescending(r => r.NpcTurnedAway).ThenBy(r => r.RegionId))
        {
            // Stops once `left` companies have been founded; `left` at zero or below founds none.
            if (founded >= left)
            {
                break;
            }
            if (!regions.TryGetValue(market.RegionId, out var region))
            {
                continue;
            }
            var settled = all.Where(o => o.RegionId == region.Id).ToList();
            // Skips a region that already has OperatorsPerRegion unfolded operators, or that has
            // an unfolded operator whose operating window contains now. For example, with a share
            // of two, one running operator plus one folded one still leaves room.
            if (settled.Count(o => !o.FoldedUtc.HasValue) >= charters.Freelance.OperatorsPerRegion
                || settled.Any(o => o.FoldedUtc == null
                    && o.BooksFromUtc <= now
                    && now < o.BookedThroughUtc))
            {
                continue;
            }
            var trip = await db.Trips.AsNoTracking().Where(t => t.RegionId == region.Id && t.Status == TripStatus.Open && !t.IsFreelance)
                .Select(t => t.MinClass)
                .ToListAsync(ct);
            // Ranks the trips' minimum classes by how many trips ask for them, breaking ties by
            // class key, and takes the first class that has a known type. For trips [B, A, B], B
            // wins; if B has no types, A is used. With no live trips the tuple is default, so
            // types2 is null.
            var (commonClass, types2) = trip.GroupBy(c => c).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                .Select(g => (Class: g.Key, Types: types.Values.Where(t => t.Class == g.Key).OrderBy(t => t.Id).ToList()))
                .FirstOrDefault(x => x.Types.Count > 0);
            if (types2 == null)
            {
                continue;
            }
            var homeCandidates = await HomesAsync(region, ct);
            if (homeCandidates.Count == 0)
            {
                continue;
            }

            // Covers every aircraft with the Company filter ignored, every listing, and fleets in
            // the in-memory list, including companies founded earlier in this call and not yet
            // saved.
            taken ??= (await db.Aircraft.IgnoreQueryFilters(["Company"])
                    .Select(a => a.Registration)
                    .ToListAsync(ct))
                .Concat(await db.AircraftListings.Select(l => l.Registration).ToListAsync(ct))
                .Concat(all.SelectMany(o => o.Fleet).Select(a => a.Registration))
                .ToHashSet();
            names ??= CharterBoardService.LoadNames(files.ClientNamesJson);
            // A single class weighted 1 makes the whole seeded fleet that class.
            var factory = new OperatorFactory(new FreelanceOptions
            {
                FleetSize = options.FoundFleetSize,
                FleetClassWeights = new Dictionary<string, double> { [ClassProfiles.RateKey(commonClass)] = 1 },
                OperatorNameSuffixes = charters.Freelance.OperatorNameSuffixes
            }, names, _random)
            {
                // A founding takes a name from the registry, when the turn is on.
                Namer = nameRegistry is { On: true } registry ? o => registry.OperatorName(o.RegionId, o.HomeIcao, o.Id, [o.HomeIcao])! : null!,
            };
            // The registry is readied before Create runs.
            if (nameRegistry is { On: true })
            {
                await nameRegistry.EnsureAsync(ct);
            }
            var op = factory.Create(region.Id, homeCandidates, types2, region.RegistrationPattern, taken, null);
            foreach (var a in op.Fleet)
            {
                // Monthly charge is the aircraft's value times the percentage, rounded to a whole
                // amount with halves away from zero: 812,345 at 2% gives 16,246.9, charged as
                // 16,247.
                var type = types[a.TypeName];
                (a.YearBuilt, a.AirframeHours) = OperatorBooks.SeedAirframe(a.Registration, type.Class,
                    fleet.BuildYears(type, now.Year), now.Year, fleetOptions);
                a.MonthlyCharge = Math.Round(FleetService.ValueOf(type, a.YearBuilt, a.AirframeHours,
                        fleetOptions.RentalAircraftCondition, economy, fleetOptions, now) * (decimal)options.MonthlyChargePercentOfPrice / 100m,
                    0, MidpointRounding.AwayFromZero);
            }
            // What the jets are worth, so the balance sheet isn't a young company's
            // cash with a fleet hanging off it.
            var fleetValue = op.Fleet.Sum(a => FleetService.ValueOf(types[a.TypeName], a.YearBuilt, a.AirframeHours,
                fleetOptions.RentalAircraftCondition, economy, fleetOptions, now));
            // Balance and window stamps start at the founding moment; only BookedThroughUtc is
            // truncated to midnight.
            op.Cash = OperatorBooks.StartingCash(fleetValue, options);
            op.BooksFromUtc = now;
            op.BookedThroughUtc = now.Date;
            op.WindowUtc = now;
            op.FoundedUtc = now;
            op.Health = OperatorHealth.Steady;
            db.Operators.Add(op);
            // Appended so the per-region checks for later markets count this newcomer.
            all.Add(op);
            founded++;
            // The fleet count is followed by the class display name, with an s added unless the
            // fleet has exactly one aircraft; the key built from the operator id identifies this
            // announcement.
            _lines.Add(Line(op, "operator.started", $"{Described(op)} starts at {op.HomeIcao} with {NewsText.Number(op.Fleet.Count)} {ClassProfiles.DisplayName(commonClass)}{(op.Fleet.Count == 1 ? "" : "s")}", $"operator.started:{op.Id:N}",
                45, "Good"));
            logger.LogInformation("{Operator} started in {Region} with {Count} {Class} aircraft: {TurnedAway:0} jobs went unserved there", op.Name, region.Id, op.Fleet.Count, commonClass, market.NpcTurnedAway);
        }
        return founded;
    }
}
