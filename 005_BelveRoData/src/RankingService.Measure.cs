/*
 * Ranks the live player companies for one measure over a time window and, for the revenue and
 * seat-hour measures, adds computer-run operators. Companies are loaded once and narrowed by the
 * region of their home base. Their ids then restrict every per-measure query, and each branch
 * yields one candidate per company that has data. Operator candidates come either from faded
 * window columns, evaluated against Now and only for all-time, or from summing the scheduled trips
 * they took inside the window. The list is returned in the order built, with players first, and is
 * not sorted here.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Rankings;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>The leaderboards, in SQL.</summary>
/// <remarks>
/// <para>
/// Everything is measured as of <c>Now</c>. Only live companies are ranked: sandbox and deleted
/// airlines are left out.
/// </para>
/// <para>
/// For the two summed measures the NPC operators run beside the player airlines: from their books
/// when those are kept, otherwise from the trips they took.
/// </para>
/// </remarks>
public sealed partial class RankingService : IRankingService
{
    public async Task<IReadOnlyList<RankingCandidate>> MeasureAsync(
        RankingPeriod period, RankingMeasure measure, string? regionId, bool playersOnly, CancellationToken ct)
    {
        // from and until may each be null, meaning no lower or upper bound. Every window filter
        // below treats from as inclusive and until as exclusive.
        var (from, until) = RankingRules.Window(period, Now);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // IgnoreQueryFilters with the "Company" name lifts only that named filter, so rows of
        // every company are visible. The sandbox and deletion tests then decide which companies
        // are live.
        var companies = await db.Companies.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(c => !c.IsSandbox && c.DeletedUtc == null).ToListAsync(ct);

        var regions = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // One region lookup is made per distinct home base. The case-insensitive comparer makes
        // differently cased codes share a single lookup and dictionary entry.
        foreach (var icao in companies.Select(c => c.HomeBaseIcao).Distinct(StringComparer.OrdinalIgnoreCase))
            regions[icao] = await _board.RegionIdAsync(icao, ct);

        // When a region is requested, a company whose base resolves to a null region is dropped.
        // The region id comparison itself is case-sensitive.
        if (regionId is not null)
            companies = companies.Where(c => regions.TryGetValue(c.HomeBaseIcao, out var r) && r == regionId).ToList();
        // ids limits every player query below to the companies that survived the region filter.
        var ids = companies.Select(c => c.Id).ToList();
        var candidates = new List<RankingCandidate>();
        // A player company's row, in the region of its home base.
        RankingCandidate Candidate(Company c, double value, string detail) =>
            new(c.Id, c.Name, c.AirlineCode, false, value, detail, regions.GetValueOrDefault(c.HomeBaseIcao), c.RankingsHidden);

        switch (measure)
        {
            case RankingMeasure.Revenue:
            {
                // This is not enumerated here. It stays a subquery so that ledger lines belonging
                // to subchartered trips are excluded in SQL.
                var operated = db.Trips.IgnoreQueryFilters(["Company"])
                    .Where(t => t.SubcharterId != null).Select(t => t.Id);
                var realMoney = db.LedgerEntries.AsNoTracking().IgnoreQueryFilters(["Company"])
                    .Where(l => ids.Contains(l.CompanyId)
                             && (l.Category == LedgerCategory.CharterRevenue
                                 || l.Category == LedgerCategory.TripServiceIncome));
                // Entries without a trip are always kept. Trip-linked entries count only if that
                // trip has no subcharter.
                var money = realMoney
                    .Where(l => l.TripId == null || !operated.Contains(l.TripId.Value));
                var due = money.Where(l => (from == null || l.OccurredUtc >= from)
                                        && (until == null || l.OccurredUtc < until));
                // Postgres sums in SQL. Other providers fetch each company id and amount and sum
                // in memory, which gives the same per-company totals. A company with no matching
                // entry in the window gets no key, and so no candidate.
                Dictionary<Guid, double> sums = DatabaseProvider.IsPostgres(db.Database)
                    ? await due.GroupBy(l => l.CompanyId)
                        .Select(g => new { Company = g.Key, Sum = g.Sum(l => l.Amount) })
                        .ToDictionaryAsync(x => x.Company, x => (double)x.Sum, ct)
                    : (await due.Select(l => new { l.CompanyId, l.Amount }).ToListAsync(ct))
                        .GroupBy(l => l.CompanyId)
                        .ToDictionary(g => g.Key, g => (double)g.Sum(l => l.Amount));

                var trips = await CostPerformanceAsync(db, ids, from, until, ct);
                // The raw sum is the score, and RankingRules.Money words it for the detail.
                candidates.AddRange(companies
                    .Where(c => sums.ContainsKey(c.Id))
                    .Select(c => Candidate(c, sums[c.Id],
                        RankingRules.Money(sums[c.Id]))));
                break;
            }

            case RankingMeasure.HoursFlown:
            {
                var flights = await FleetUtilisationAsync(db, ids, from, until, ct);
                // The score is the sum of each flight's first tuple item, and the detail counts
                // the flights.
                candidates.AddRange(companies.Where(c => flights.ContainsKey(c.Id))
                    .Select(c => Candidate(c, flights[c.Id].Sum(f => f.Item1),
                        Count(flights[c.Id].Count, "flight"))));
                break;
            }

            case RankingMeasure.Reputation:
            {
                // Passing null bounds ignores the period, so any valid flight ever qualifies a
                // company. The score is the company's average reputation.
                var flown = (await FleetUtilisationAsync(db, ids, null, null, ct)).Keys.ToHashSet();
                candidates.AddRange(companies.Where(c => flown.Contains(c.Id)).Select(c => Candidate(c, c.AverageReputation, "")));
                break;
            }

            case RankingMeasure.OnTime:
            {
                var trips = await CostPerformanceAsync(db, ids, from, until, ct);
                candidates.AddRange(companies.Where(c => trips.ContainsKey(c.Id)).Select(c =>
                {
                    // Every settled trip neither departed nor arrived late counts as on time. For example, 10
                    // settled trips with 2 late give 0.8.
                    var completed = trips[c.Id].Count(t => t.OnTime);
                    return Candidate(c, (double)completed / trips[c.Id].Count,
                        $"{Count(completed, "flight")} of {trips[c.Id].Count} on time");
                }));
                break;
            }

            case RankingMeasure.SmoothLandings:
            {
                // A landing without a measured rate, or one in weather, is not counted.
                var flights = await FleetUtilisationAsync(db, ids, from, until, ct);
                foreach (var company in companies)
                {
                    // A company with no flights gets an empty list and then fails the minimum
                    // check below.
                    var landings = (flights.GetValueOrDefault(company.Id) ?? [])
                        .Where(f => f.Item2.HasValue && !f.Item4)
                        .Select(f => (f.Item2!.Value, f.Item3))
                        .ToList();
                    // Math.Max keeps the floor at one, so a MinLandings of 0 still needs one
                    // landing. With MinLandings 3, a company with two counted landings is skipped.
                    if (landings.Count < Math.Max(1, _options.MinLandings)) continue;
                    // A landing counts as bounced when its second value is above zero. The bounce
                    // suffix is added only when at least one exists.
                    var bounced = landings.Count(l => l.Item2 > 0);
                    candidates.Add(Candidate(company, RankingRules.LandingScore(landings, _options.BounceFpm),
                        Count(landings.Count, "landing")
                        + (bounced > 0 ? ", " + Count(bounced, "bounced", "bounced") : "")));
                }
                break;
            }
        }

        // The pattern binds as measure is (Revenue or SeatHours). NPCs also need IncludeNpcs on
        // and playersOnly off.
        var npcs = !playersOnly && _options.IncludeNpcs
            && measure is RankingMeasure.Revenue or RankingMeasure.HoursFlown;
        if (npcs && NpcsFromBooks)
        {
            // An operator's Fade columns only mean something evaluated now, so a past window
            // ranks the players alone.
            if (period != RankingPeriod.AllTime)
                return candidates;

            // Now is read once, so every operator ages against the same instant.
            var now = Now;
            var operators = await db.Operators.AsNoTracking()
                .Where(o => o.FoldedUtc == null && o.BooksFromUtc != null)
                .Where(o => regionId == null || o.RegionId == regionId)
                .Select(o => new { o.Id, o.Name, o.RegionId, o.WindowRevenue, o.WindowBlockHours, o.WindowJobs, o.WindowUtc })
                .ToListAsync(ct);
            foreach (var o in operators)
            {
                // Age is clamped at zero, and a missing WindowUtc gives an age of zero. For
                // example, a window stamped 10 days ago is faded by 10 days against _operators!.
                var age = TimeSpan.FromDays(Math.Max(0, (now - (o.WindowUtc ?? now)).TotalDays));
                double score = measure switch
                {
                    RankingMeasure.Revenue => (double)OperatorBooks.Fade(o.WindowRevenue, age.TotalDays, _operators!),
                    _ => OperatorBooks.Fade(o.WindowBlockHours, age.TotalDays, _operators!)
                };
                // Operators whose faded measure is zero or below are left off.
                if (score <= 0) continue;
                // Jobs fade the same way and are rounded to a whole count for the label.
                var detail = $"last 30 days, {Count((int)Math.Round(OperatorBooks.Fade(o.WindowJobs, age.TotalDays, _operators!)), "job")}";
                candidates.Add(new RankingCandidate(o.Id, o.Name, null, IsNpc: true, score, detail, o.RegionId));
            }
        }
        else if (npcs)
        {
            // Only trips still Scheduled and taken by a named operator count. They are windowed on
            // TakenUtc.
            var npcTrips = await db.Trips.AsNoTracking().IgnoreQueryFilters(["Company"])
                .Where(t => t.Status == TripStatus.Booked && t.TakenByOperatorName != null && t.TakenUtc != null)
                .Where(t => regionId == null || t.RegionId == regionId)
                .Where(t => from == null || t.TakenUtc >= from)
                .Where(t => until == null || t.TakenUtc < until)
                .Select(t => new { Operator = t.TakenByOperatorName!, t.Price, t.EstimatedBlockHours, t.RegionId })
                .ToListAsync(ct);
            // An operator is ranked in the region it took most of its jobs in.
            foreach (var team in npcTrips.GroupBy(t => t.Operator))
            {
                // On a tie, MaxBy keeps the first region group met in the fetched order. With a
                // region filter, every job matches it, and so does the chosen region.
                var region = team.GroupBy(t => t.RegionId).MaxBy(r => r.Count())?.Key;
                // Price is converted to double for the revenue score, while block hours are summed
                // as they are.
                var score = measure == RankingMeasure.Revenue
                    ? (double)team.Sum(t => t.Price)
                    : team.Sum(t => t.EstimatedBlockHours);
                // Operators are keyed by name here, so two operators sharing a name merge into one
                // candidate.
                candidates.Add(new RankingCandidate(NpcId(team.Key), team.Key, null,
                    IsNpc: true, score, Count(team.Count(), "job"), region));
            }
        }

        return candidates;
    }
}
