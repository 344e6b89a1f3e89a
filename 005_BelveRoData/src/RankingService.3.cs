/*
 * Builds one region's leaderboard for a viewer. RankRegionAsync checks access and lets the rules
 * pick a single measure. It then gathers every candidate company with a numeric value and a detail
 * text for that measure, drops hidden companies and those outside the viewer's fleet-size band,
 * and ranks what remains. The viewer's own company is fetched separately and appended unhidden, so
 * it always gets a rank. Sizes are aircraft counts grouped by registration prefix. All reads are
 * untracked, and much of the filtering and grouping runs in memory after whole tables are loaded.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Rankings;

namespace BelveRo.Data;

/// <summary>
/// The EF-backed rankings reader: it measures the charter companies of a
/// region, asks the rules which measure applies, and applies the size bands.
/// </summary>
public sealed partial class RankingService(
    LannetroDbContext db, IMarketService market, INpcCarrierService npcs, IUserLookService looks)
    : IRankingService
{
    /// <summary>The regions the user may look at, oldest first, then by name.</summary>
    public async Task<IReadOnlyList<string>?> RegionIdsAsync(
        Guid userId, CancellationToken cancellationToken = default)
    {
        // A null access means the user may see no leaderboard at all, and callers get null rather
        // than an empty list.
        var access = await LeaderboardAccess.ResolveAsync(db, userId, cancellationToken);
        if (access is null) return null;

        // Regions are loaded already ordered and then filtered in memory, so the allowed list
        // keeps the creation-then-name order.
        var regions = await db.Regions.AsNoTracking()
            .OrderBy(r => r.CreatedAtUtc)
            .ThenBy(r => r.Name)
            .Select(r => r.Id)
            .ToListAsync(cancellationToken);
        return regions.Where(r => access.AllowsRegion(r)).ToList();
    }

    /// <summary>
    /// navUserId decides access and the allowed regions. viewUserId is passed along with it to
    /// choose the viewing company. from and until reach only the admin candidate path.
    /// </summary>
    public async Task<RankingResult> RankRegionAsync(
        string regionId, Guid navUserId, Guid viewUserId, bool adminView = false,
        DateTime? from = null, DateTime? until = null,
        CancellationToken cancellationToken = default)
    {
        // 1. The scope test — may this viewer look at this region at all?
        var access = await LeaderboardAccess.ResolveAsync(db, navUserId, cancellationToken);
        // The region is queried only when access resolved. The combined check below gives the same
        // NoAccess result for no access, an unknown region id and a region outside the allowed
        // set.
        var region = access is null ? null : await db.Regions.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == regionId, cancellationToken);
        if (access is null || region is null || !access.AllowsRegion(region.Id))
            return RankingResult.NoAccess;

        // 2. Whose eyes: the relief player's, and that company's participation.
        var viewer = await LeaderboardAccess.ViewerCompanyAsync(
            db, navUserId, viewUserId, access, cancellationToken);
        // One measure serves the whole request: candidate values, ranking order and value text all
        // follow it.
        var measure = RankingRules.MeasureFor(viewer, access.MaxRank);

        var candidates = adminView
            ? await AdminCandidatesAsync(measure, region.Id, from, until, cancellationToken)
            : await CandidatesAsync(measure, region.Id, cancellationToken);

        // 2b. The player's own company is always present, hidden or not.
        RankingCandidate? mine = null;
        if (viewer is not null)
        {
            // The pool is fetched a second time to find the viewer, with the viewer's id as an
            // extra argument on the admin path. Only a non-NPC candidate with the viewer's id is
            // taken, and mine stays null when the viewer has no company or the pool lacks it.
            var pool = adminView
                ? await AdminCandidatesAsync(measure, region.Id, from, until, cancellationToken, viewer.Id)
                : await CandidatesAsync(measure, region.Id, cancellationToken);
            mine = pool.FirstOrDefault(c => c.Id == viewer.Id && !c.IsNpc);
        }

        var names = await db.Regions.AsNoTracking()
            .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);

        // hidden records whether the viewer's own company opted out of rankings. Below, it only
        // flags the viewer's row; that row is still shown.
        var hidden = mine is not null && mine.Hidden;
        var (npcSizes, companySizes, band) = await SizeBandFilterAsync(viewer, access, cancellationToken);

        // Player companies are looked up by Guid. NPCs are tried by their id as a string first and
        // then by name, both against the registration-prefix keys. Every miss yields 0.
        int Size(RankingCandidate c) =>
            !c.IsNpc ? companySizes.GetValueOrDefault(c.Id)
            : npcSizes.TryGetValue(c.Id.ToString(), out var size) ? size
            : npcSizes.GetValueOrDefault(c.Name);

        bool InBand(RankingCandidate c)
        {
            var size = Size(c);
            // Without an upper bound, every size from Min up passes. Example: band (1, null) drops
            // only size 0, a company with no aircraft under its prefix; band (3, 8) keeps sizes 3
            // to 8 inclusive.
            return size >= band.Min && (band.Max is not { } max || size <= max);
        }

        // The viewer's candidate is appended with Hidden cleared after the other filters have run,
        // so neither the hidden check nor the size band can remove it.
        IReadOnlyList<(int Rank, RankingCandidate Candidate)> RankWithMine(IEnumerable<RankingCandidate> list) =>
            RankingRules.Rank(mine is not null ? list.Append(mine with { Hidden = false }) : list, measure);

        // The viewer's id is taken out of the general list so the appended copy is its only entry
        // and is not ranked twice.
        var ranked = RankWithMine(candidates
            .Where(c => !c.Hidden && c.Id != viewer?.Id)
            .Where(InBand));

        // Region names come from the map loaded above, and are null for a candidate without a
        // region. The second flag is true only on the viewer's row when their company is hidden.
        // Look starts null and is filled in below.
        List<RankingRow> board = [.. ranked.Select(r => new RankingRow(
            r.Rank, r.Candidate.Id, r.Candidate.Name, r.Candidate.Code, r.Candidate.IsNpc, r.Candidate.Value,
            RankingRules.ValueText(measure, r.Candidate.Value), r.Candidate.Detail, r.Candidate.RegionId,
            r.Candidate.RegionId is { } id ? names.GetValueOrDefault(id) : null,
            r.Candidate.Id == viewer?.Id,
            (r.Candidate.Id == viewer?.Id) & hidden,
            null))];

        // Looks are attached after the rows are built, and rows without a look keep null.
        var looks = await LooksAsync(board, cancellationToken);
        board = [.. board.Select(r =>
            looks.TryGetValue(r.Id, out var look) ? r with { Look = look } : r)];
        // The finance flag is set only when an admin views the Finance measure.
        var finance = adminView && measure == RankingMeasure.Finance;
        return new RankingResult(region, access.MaxRank, measure, board, finance);
    }

    // ---------- The measures ----------

    private async Task<IReadOnlyList<RankingCandidate>> CandidatesAsync(
        RankingMeasure measure, string regionId, CancellationToken cancellationToken)
    {
        // The region a company belongs to is the one its home base lies in.
        var regions = await db.Airports.AsNoTracking()
            .ToDictionaryAsync(a => a.Icao, a => a.RegionId, cancellationToken);
        // Every company is loaded and then kept by the region of its home airport. A home base
        // missing from the airport table maps to null and never matches.
        var companies = (await db.Companies.AsNoTracking().ToListAsync(cancellationToken))
            .Where(c => regions.GetValueOrDefault(c.HomeBaseIcao) == regionId)
            .ToList();
        var ids = companies.Select(c => c.Id).ToList();

        // Every measure builds its candidates through this helper, so region and hidden flag are
        // set the same way in each case.
        RankingCandidate Candidate(Company c, double value, string detail) => new(
            c.Id, c.Name, c.AirlineCode, false, value, detail,
            regions.GetValueOrDefault(c.HomeBaseIcao), c.RankingsHidden);

        switch (measure)
        {
            case RankingMeasure.Finance:
                return companies
                    .Select(c => Candidate(c, c.Balance, "$" + c.Balance.ToString("N0", Text)))
                    .ToList();

            case RankingMeasure.NetWorth:
            {
                // Fleet value is the sum of each aircraft type's listed value, grouped per
                // company.
                var fleets = (await db.Aircraft.AsNoTracking()
                    .Select(a => new { a.CompanyId, a.Id, a.Type.Name, a.Type.ValueUsd })
                    .ToListAsync(cancellationToken))
                    .GroupBy(a => a.CompanyId).ToDictionary(g => g.Key);
                var fuel = (await db.FuelHoldings.AsNoTracking()
                    .Select(h => new { h.CompanyId, h.TonnesOwned, h.Tank.Code, Price = h.Tank.Airport.Fuel!.LastPriceUsdPerL })
                    .ToListAsync(cancellationToken))
                    .GroupBy(h => h.CompanyId).ToDictionary(g => g.Key);

                return companies.Select(c =>
                {
                    double fleetValue = fleets.TryGetValue(c.Id, out var f) ? f.Sum(a => a.ValueUsd) : 0;
                    // Tonnes are turned into litres at 1000 per tonne and priced at the airport's
                    // last price per litre, with a missing price counting as zero. Example: 2.5
                    // tonnes at 0.8 per litre add 2,000.
                    double fuelValue = fuel.TryGetValue(c.Id, out var h)
                        ? h.Sum(x => x.TonnesOwned * 1000.0 * (x.Price ?? 0)) : 0;
                    // The balance, then what the fleet and the owned fuel add.
                    var fleetCount = f?.Count() ?? 0;
                    var tokens = new List<string>();
                    if (fleetValue > 0) tokens.Add($"{fleetValue.ToString("N0", Text)} on {Count(fleetCount, "aircraft", "aircraft")}");
                    if (fuelValue > 0) tokens.Add($"{fuelValue.ToString("N0", Text)} on owned fuel");
                    // The detail starts with the balance and then appends each nonzero addition as
                    // ", +$" followed by its amount and source.
                    return Candidate(c, c.Balance + fleetValue + fuelValue,
                        $"${c.Balance.ToString("N0", Text)}{string.Concat(tokens.Select(t => ", +$" + t))}");
                }).ToList();
            }

            case RankingMeasure.ReputationStrongest:
                return companies
                    .Select(c =>
                    {
                        // The ranking value is the mean of the four slices, while the detail names
                        // the highest one. MaxBy keeps the first slice on a tie. Example: 80, 60,
                        // 40, 20 rank at 50 and read "strongest with corporate clients (80)".
                        var slices = new[]
                        {
                            ("corporate", c.ReputationCorporate), ("sports", c.ReputationSports),
                            ("medical", c.ReputationMedical), ("VIP", c.ReputationVip),
                        };
                        var strongest = slices.MaxBy(s => s.Item2);
                        return Candidate(c, slices.Average(s => s.Item2),
                            string.Create(Text, $"strongest with {strongest.Item1} clients ({strongest.Item2:0})"));
                    })
                    .ToList();

            case RankingMeasure.TripsFlown:
            case RankingMeasure.OperatingMargin:
            {
                // Flown is the durable record, dormancy zero; operated is the
                // MeasurableTrip rule the margin is over.
                var operated = db.Trips.Where(MeasurableTrip)
                    .Where(t => ids.Contains(t.CompanyId))
                    .Select(t => t.Id);
                // For margin, the value is the sum of agreed rates over operated trips. For trips
                // flown, it counts flown flight rows per company, so a trip with two flown legs
                // adds 2.
                var sums = measure == RankingMeasure.OperatingMargin
                    ? await db.Trips.Where(t => operated.Contains(t.Id)).GroupBy(t => t.CompanyId)
                        .Select(g => new { g.Key, V = g.Sum(t => t.AgreedRateUsd) })
                        .ToDictionaryAsync(r => r.Key, r => r.V, cancellationToken)
                    : await db.TripFlights.Where(f => f.IsFlown).Select(f => f.Trip)
                        .GroupBy(t => t.CompanyId)
                        .Select(g => new { g.Key, V = (double)g.Count() })
                        .ToDictionaryAsync(r => r.Key, r => r.V, cancellationToken);
                // A trip is late when any flown, non-cancelled leg without pilot fault took over
                // 1.25 times its scheduled duration. Example: a 2-hour leg is late only past 2.5
                // hours.
                var trips = (await db.Trips.AsNoTracking()
                    .Where(t => operated.Contains(t.Id))
                    .Select(t => new
                    {
                        t.CompanyId,
                        t.Id,
                        Late = t.Flights.Any(f => f.IsFlown && !f.Cancelled && !f.PilotFault
                            && f.DurationHours > f.ScheduledDurationHours * 1.25),
                    })
                    .ToListAsync(cancellationToken))
                    .GroupBy(t => t.CompanyId)
                    .ToDictionary(g => g.Key, g => g.Select(t => (t.Id, !t.Late)).ToList());
                // Only companies with a sum appear, so a company with nothing to count is left off
                // rather than ranked at zero. The detail counts operated trips, not the value.
                return companies.Where(c => sums.ContainsKey(c.Id))
                    .Select(c => Candidate(c, sums[c.Id], Count(trips.GetValueOrDefault(c.Id)?.Count ?? 0, "trip")))
                    .ToList();
            }

            // Each flight's profit is its trip's agreed rate minus the flight's operating cost.
            // The flight needs a known cost and an aircraft type with seats. A company's value is
            // the sum over its flights. Example: a rate of 12,000 and a cost of 9,500 add 2,500.
            case RankingMeasure.OperatingProfit:
            {
                // The fleet ranking by profit, over the durable flight record —
                // only flights with a real cost and seats count.
                var flights = (await db.TripFlights.AsNoTracking()
                    .Where(f => f.IsFlown && f.OperatingCostUsd != null)
                    .Select(f => new
                    {
                        f.Trip.CompanyId, f.Trip.AgreedRateUsd,
                        f.OperatingCostUsd, f.Trip.NmEstimate,
                        f.Aircraft.Type.Passengers,
                    })
                    .ToListAsync(cancellationToken))
                    .Where(f => f.Passengers > 0)
                    .GroupBy(f => f.CompanyId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => (
                            x.AgreedRateUsd - x.OperatingCostUsd!.Value,
                            (double?)x.NmEstimate,
                            x.Passengers, !x.OperatingCostUsd!.HasZeroComponent())).ToList());

                return companies
                    .Where(c => flights.ContainsKey(c.Id))
                    .Select(c => Candidate(c, flights[c.Id].Sum(f => f.Item1), Count(flights[c.Id].Count, "flight")))
                    .ToList();
            }

            default:
            {
                // On-time record is over *trips* (the rule that groups a missed
                // leg with its reschedule, so one rescue is not counted twice);
                // flight efficiency is over every flown leg.
                var flown = companies.Where(c => c.FlightsFlown > 0).Select(c => c.Id).ToHashSet();
                if (measure == RankingMeasure.FlightEfficiency)
                {
                    // Each clean leg contributes SpeedKtas times estimated distance over actual
                    // hours, and the company value is the sum. Example: 300 kt, 600 nm in 2.5 h
                    // give 300 × 240 = 72,000. The filters exclude zero hours, distance and speed.
                    var flights = (await db.TripFlights.AsNoTracking()
                        .Where(f => f.IsFlown)
                        .Select(f => new
                        {
                            f.Trip.CompanyId, f.DurationHours, f.Trip.NmEstimate,
                            f.Aircraft.Type.SpeedKtas, f.Cancelled, f.PilotFault,
                        })
                        .ToListAsync(cancellationToken))
                        .Where(f => !f.Cancelled && !f.PilotFault && f.DurationHours > 0 && f.NmEstimate > 0 && f.SpeedKtas > 0)
                        .GroupBy(f => f.CompanyId)
                        .ToDictionary(g => g.Key, g => g.Select(x => (
                            x.SpeedKtas * (x.NmEstimate / x.DurationHours!.Value), (double?)null,
                            x.SpeedKtas, true)).ToList());
                    return companies.Where(c => flights.ContainsKey(c.Id))
                        .Select(c => Candidate(c, flights[c.Id].Sum(f => f.Item1), Count(flights[c.Id].Count, "flight")))
                        .ToList();
                }
                // Flown trips count only when at least one leg was not cancelled. Lateness uses
                // the same 1.25 rule as above.
                var trips = (await db.Trips.AsNoTracking()
                    .Where(t => t.Status == TripStatus.Flown)
                    .Select(t => new
                    {
                        t.CompanyId,
                        t.Id,
                        Any = t.Flights.Any(f => !f.Cancelled),
                        Late = t.Flights.Any(f => f.IsFlown && !f.Cancelled && !f.PilotFault
                            && f.DurationHours > f.ScheduledDurationHours * 1.25),
                    }).ToListAsync(cancellationToken))
                    .Where(t => t.Any)
                    .GroupBy(t => t.CompanyId)
                    .ToDictionary(g => g.Key, g => g.Select(t => (t.Id, !t.Late)).ToList());
                // A company needs at least max(1, MinTrips) qualifying trips, which also keeps the
                // division below from being by zero. The value is the on-time share. Example: 9 of
                // 12 on time gives 0.75.
                return companies
                    .Where(c => flown.Contains(c.Id))
                    .Where(c => trips.GetValueOrDefault(c.Id)?.Count >= Math.Max(1, options.MinTrips))
                    .Select(c =>
                    {
                        var record = trips[c.Id];
                        var onTime = record.Count(x => x.Item2);
                        return Candidate(c, (double)onTime / record.Count,
                            string.Create(Text, $"{onTime} of {record.Count} trips on time"));
                    })
                    .ToList();
            }
        }
    }

    /// <summary>
    /// The size of every company, and the band of sizes the viewer's list
    /// shows: a company past the viewer's size band is dropped from the list.
    /// </summary>
    private async Task<(Dictionary<string, int> Npcs, Dictionary<Guid, int> Companies,
        (int Min, int? Max) Band)> SizeBandFilterAsync(
            Company? viewer, LeaderboardAccess access, CancellationToken cancellationToken)
    {
        // This query counts aircraft per registration prefix. It is run twice: once plain for NPC
        // sizes and once joined to companies.
        var fleets = db.Aircraft.AsNoTracking()
            .GroupBy(a => a.RegistrationPrefix!)
            .Select(g => new { g.Key, Count = g.Count() });
        var npcSizes = (await fleets.ToListAsync(cancellationToken))
            .ToDictionary(r => r.Key, r => r.Count);
        // Company sizes come from joining prefixes to each company's RegistrationPrefix. A company
        // whose prefix has no aircraft gets no entry and later reads as size 0.
        var companySizes = (await fleets
            .Join(db.Companies.AsNoTracking(), r => r.Key, c => c.RegistrationPrefix,
                (r, c) => new { c.Id, r.Count })
            .ToListAsync(cancellationToken))
            .ToDictionary(r => r.Id, r => r.Count);

        // With no viewer, the band runs from 1 up with no cap. Otherwise the rules derive both
        // bounds from admin status and the viewer's own fleet count.
        var own = viewer is null ? 0 : companySizes.GetValueOrDefault(viewer.Id);
        int min = viewer is null ? 1 : RankingRules.SizeMin(access.Admin, own);
        int? max = viewer is null ? null : RankingRules.SizeMax(access.Admin, own);
        return (npcSizes, companySizes, (min, max));
    }
}
