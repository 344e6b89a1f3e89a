/*
 * Another version's market-monitor report, moved here from MarketMonitorService.cs: a ReportAsync
 * over jobs, claim records and operator engagements (db.Jobs, PlayerJobClaims, OperatorEngagements,
 * MarketPricing, Demand) with its own RhythmAsync, CompaniesAsync and BooksAsync. This version reports
 * through MarketMonitorService.Report.cs, with LoadAsync (.RivalBooks), ReadAsync (.Companies) and RhythmsAsync (.Rhythms).
 */
using System.Text.Json;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class MarketMonitorService : IMarketMonitorService
{
    /// <summary>
    /// The window is from now minus the given hours up to now. Zero hours leaves only records
    /// stamped at this moment or later.
    /// </summary>
    public async Task<MarketMonitorReport> ReportAsync(int hours, CancellationToken ct = default)
    {
        await using var db = await this._saveFactory.CreateDbContextAsync(ct);
        var now = (this._time ?? TimeProvider.System).GetUtcNow().UtcDateTime;
        var from = now - TimeSpan.FromHours(hours);

        // The snapshots are ordered oldest first, so LastOrDefault later gives the newest.
        var runs = await db.MarketSnapshots
            .Where(s => s.TakenUtc >= from)
            .OrderBy(s => s.TakenUtc)
            .ToListAsync(ct);

        var jobRows = await db.Jobs
            .Where(j => j.PostedUtc >= from)
            .Select(j => new { j.Class, j.WorkSold, j.Price, j.RequiredHours, j.DistanceNm })
            .ToListAsync(ct);

        // Only the first element of the tuple is used: claim rows with posting and taking times.
        var (waiting, _) = await this.BooksAsync(db, ct);
        var (claims, _) = await CompaniesAsync(db, from, ct);
        // Each NPC claim's wait is in minutes. It is clamped at zero, so a take stamped before its
        // posting counts as 0 and not as a negative wait.
        var npcMinutes = waiting
            .Where(w => w.IsClaim && w.NpcCompany is not null)
            .Select(w => Math.Max(0, (w.TakenUtc!.Value - w.PostedUtc).TotalMinutes))
            .ToList();

        var fleetRows = await db.Aircraft
            .Where(a => !a.Retired && a.OwnerKind == Ownership.OwnerCompany)
            .Select(a => new { a.Class, a.IsNpcContractor, a.Status })
            .ToListAsync(ct);

        // For each class, a non-gig row with no acceptance time counts as an ended open-market
        // job. It is tallied as NPC-taken when an NPC company is set, as expired when no work was
        // sold, and as claimed when work was sold with no NPC company.
        var classRows = claims
            .GroupBy(c => c.Class)
            .Select(g =>
            {
                var ended = g.Where(c => !c.IsGig && c.AcceptedUtc is null).ToList();
                var taken = ended.Count(c => c.NpcCompany is not null);
                var expired = ended.Count(c => c.WorkSold == 0);
                var claimed = ended.Count(c => c.WorkSold > 0 && c.NpcCompany is null);
                // The class's average company wait in hours, or null when no company claimed in
                // that class. Null keeps Average from throwing on an empty set.
                double? workedHours = claimed == 0 ? null :
                    waiting.Where(w => w.IsClaim && w.Class == g.Key && w.WorkSold > 0 && w.NpcCompany is null)
                           .Average(w => Math.Max(0, (w.TakenUtc!.Value - w.PostedUtc).TotalHours));
                // The share is taken over ended jobs. For example, 12 NPC takes of 40 ended give
                // 30.0, and no ended jobs give 0.
                return new MonitorClassRow(
                    g.Key,
                    g.Count(c => c.IsGig),
                    ended.Count,
                    taken,
                    claimed,
                    expired,
                    ended.Count == 0 ? 0 : 100.0 * taken / ended.Count,
                    workedHours);
            })
            .OrderBy(r => r.Class)
            .ToList();

        // Company claim waits in hours, sorted so the percentiles below can read them.
        var ownList = waiting
            .Where(w => w.IsClaim && w.NpcCompany is null && w.WorkSold > 0)
            .Select(w => Math.Max(0, (w.TakenUtc!.Value - w.PostedUtc).TotalHours))
            .Order()
            .ToList();

        int npcTaken = classRows.Sum(r => r.NpcTaken);
        // A take counts as quick when its minutes divided by 60 are at most 6. A 360-minute take
        // counts; a 361-minute take does not.
        double quick = npcMinutes.Count(m => m / 60.0 <= QuickTakeHours);

        // This is null when no snapshot falls in the window. The board figures then report 0, and
        // Observations returns only its info note.
        var last = runs.LastOrDefault();
        int ended_ = classRows.Sum(r => r.NpcTaken + r.Claimed + r.Expired);
        int claimedAll = classRows.Sum(r => r.Claimed);
        int expired_ = classRows.Sum(r => r.Expired);

        int fleet = fleetRows.Count;
        int npcAircraft = fleetRows.Count(a => a.IsNpcContractor);
        // An NPC contractor aircraft counts as busy unless it is at base, with or without an
        // inspection due.
        int busy = fleetRows.Count(a =>
            a.IsNpcContractor
            && a.Status != AircraftStatus.AtBase && a.Status != AircraftStatus.AtBaseNeedsInspection);

        // Only jobs that sold work count as travel. A job is marked long haul by distance.
        var travels = jobRows
            .Where(j => j.WorkSold > 0)
            .Select(j => new { j.Class, j.Price, j.RequiredHours, j.DistanceNm, LongHaul = j.DistanceNm > LongHaulNm })
            .ToList();
        var longs = travels.Where(t => t.LongHaul).ToList();
        // This is true only when both the board service and the operator books were injected.
        bool rivalry = this._saveFactory is not null && this._board is not null && this._operatorBooks is not null;
        // Demand and its price scales are built only when region demand rows exist. Otherwise
        // scales stays empty and the payout note cannot fire.
        Demand? demand = db.RegionDemand.Count() > 0 ? new Demand(db, _files, this.RegionSizes()) : null;
        var scales = demand is null ? [] :
            db.RegionDemand.Select(r => r.PriceScalePercent).ToList();

        // The values fill the report record by position. Company waits give percentiles 50 and 80,
        // or 0 when there are none. The short-haul average is null when every sold job is long
        // haul. The per-class posted and NPC-taken counts come from the newest snapshot's JSON.
        return new MarketMonitorReport(
            now,
            this._options.Market.NpcTakePercentPerHour,
            this._options.Market.ClaimMinAheadHours,
            this._options.Market.ExpiryPayoutPercent,
            last?.OpenMarket ?? 0,
            last?.OpenGigs ?? 0,
            last?.Target ?? 0,
            last?.Hours ?? 0,
            claimedAll,
            expired_,
            npcTaken,
            ownList.Count,
            ownList.Count == 0 ? 0 : MarketPortraits.Percentile(ownList, 50),
            ownList.Count == 0 ? 0 : MarketPortraits.Percentile(ownList, 80),
            npcMinutes.Count == 0 ? 0 : npcMinutes.Average(m => m / 60.0),
            npcMinutes.Count == 0 ? 0 : 100.0 * quick / npcMinutes.Count,
            last is null ? [] : [.. Counts(last.PostedJson).Values],
            last is null ? [] : [.. Counts(last.NpcTakenJson).Values],
            travels.Count,
            travels.Count == 0 ? 0 : travels.Average(t => t.RequiredHours),
            travels.Count == 0 ? 0 : travels.Average(t => t.Price),
            longs.Count == 0 ? [] : [.. longs.Select(t => t.DistanceNm)],
            travels.Where(t => t.DistanceNm <= LongHaulNm).ToList() is var shorts && shorts.Count == 0
                ? (double?)null : shorts.Average(t => t.DistanceNm),
            classRows.Sum(r => r.Posted),
            last?.TakenUtc ?? default,
            runs.Count == 0 ? [] : [.. runs.Select(r => (double)r.OpenMarket)],
            Series(runs.Select(r => (r, Counts(r.PostedJson))).ToList(), claims.Select(c => new Claim(c.Class, c.IsGig, c.AcceptedUtc)).ToList()),
            classRows,
            Observations(classRows, ended_, npcTaken, expired_, claimedAll, npcMinutes.Sum(m => m / 60.0), (int)Math.Round(quick), last?.OpenMarket ?? 0, last, fleet, busy, scales, demand is not null && rivalry))
        {
            // RhythmAsync runs last, through the object initializer, after the main report values
            // are built.
            RhythmRegions = await RhythmAsync(db, this._board!, ct),
        };
    }

    /// <summary>
    /// Ranks the board's regions by score and keeps the top eight. It then reads every snapshot,
    /// not only the window, to build weekday and hour bars. Finally it works out two demand mixes:
    /// one over all jobs that sold work, and one over jobs posted in the last 24 hours whose task
    /// id does not start with "open-".
    /// </summary>
    private static async Task<MonitorRhythm> RhythmAsync(SaveDbContext db, CharterBoardService board, CancellationToken ct)
    {
        var rows = await board.RestingRegionRhythmAsync(60, ct);
        var ranked = rows.OrderByDescending(r => r.Score).Take(RhythmRegions).ToList();

        var runs = await db.MarketSnapshots
            .Select(s => new { s.TakenUtc, s.PostedJson })
            .OrderBy(s => s.TakenUtc)
            .ToListAsync(ct);
        // This demand object has no file set and no region sizes, unlike the one in ReportAsync.
        var demand = new Demand(db, null);

        // Pairs each snapshot time with the next snapshot's time. The newest snapshot gets null.
        var ends = runs.Select((r, i) => (r.TakenUtc, next: i + 1 < runs.Count ? runs[i + 1].TakenUtc : (DateTime?)null)).ToList();
        // Run counts keyed by weekday number, where Sunday is 0, and by hour of day. Hours with no
        // run are missing from the map.
        var weekdayCounts = runs.GroupBy(r => (int)r.TakenUtc.DayOfWeek).ToDictionary(g => g.Key, g => g.Count());
        var hourCounts = runs.GroupBy(r => r.TakenUtc.Hour).ToDictionary(g => g.Key, g => g.Count());

        (double opposite, double sign, double scale) Mix(IEnumerable<(IGrouping<string?, MarketPricing.JobLine> gigs, Region region)> rows)
        {
            // Mix returns three figures over the grouped jobs: the percentage whose region bias is
            // Out or Back, the percentage with a positive signed bias, and the mean scale percent.
            // For example, four groups with one positive bias give 25 for the second figure. An
            // empty set gives zeros, which avoids dividing by zero.
            var set = rows.ToList();
            if (set.Count == 0)
            {
                return (0, 0, 0);
            }

            int n = set.Count;
            return (
                100.0 * set.Count(r => demand.Bias(r.region) is (HaulDirection.Out, _) or (HaulDirection.Back, _)) / n,
                100.0 * set.Count(r => demand.SignedBias(r.region) > 0) / n,
                set.Sum(r => Demand.ScalePercent(demand.Bias(r.region))) / n);
        }

        // Jobs are grouped by GigAck, and each group takes the region of its first line.
        return new MonitorRhythm(
            ranked.Select(r => new MonitorRegionRhythm(r.City, r.Planes, r.Active, (int)r.Score, r.Incoming, r.Outgoing, r.Net)).ToList(),
            WeekdayBars(ends, weekdayCounts),
            HourBars(ends, hourCounts),
            Mix(db.Jobs.Where(j => j.WorkSold > 0).Select(j => new MarketPricing.JobLine(j.OriginAirportId, j.DestinationAirportId, j.RequiredHours, j.DistanceNm, j.ExpiresUtc, j.Class, j.WorkSold)).ToList().GroupBy(j => j.GigAck).Select(g => (g, demand.RegionOf(g.First()))).ToList()),
            Mix(db.Jobs.Where(j => j.PostedUtc >= DateTime.UtcNow.AddHours(-24) && !j.TaskId.StartsWith("open-")).Select(j => new MarketPricing.JobLine(j.OriginAirportId, j.DestinationAirportId, j.RequiredHours, j.DistanceNm, j.ExpiresUtc, j.Class, j.WorkSold)).ToList().GroupBy(j => j.GigAck).Select(g => (g, demand.RegionOf(g.First()))).ToList()));
    }

    /// <summary>
    /// For every company with a market slot set, this collects the ranking's waiting figures that
    /// sold work and its NPC minutes since the given time. The awaits run one after another,
    /// because a single DbContext does not allow concurrent operations.
    /// </summary>
    private static async Task<(List<MonitorFigure> Waiting, List<MonitorObservation> NpcMinutes)> CompaniesAsync(
        SaveDbContext db, DateTime from, CancellationToken ct)
    {
        // AsNoTracking is used because the companies are only read here.
        var observed = await db.Companies.AsNoTracking()
            .Where(c => c.MarketNextSlot != null)
            .ToListAsync(ct);

        var waiting = new List<MonitorFigure>();
        var npcMinutes = new List<MonitorObservation>();
        foreach (var company in observed)
        {
            var ranks = await MarketPortraits.RankingAsync(db, company.PlayerCharterName, from);
            waiting.AddRange(ranks.Waiting.Where(w => w.WorkSold > 0));
            npcMinutes.AddRange(ranks.NpcWoundedUpMinutes);
        }

        return (waiting, npcMinutes);
    }

    /// <summary>
    /// Finds the operator book's display name. It looks first in the database for code "WCA", then
    /// in the configured books for jurisdiction "US-CA" with engagement model "operator". It then
    /// returns every non-"npc" claim as a figure, leaving out companies with an open engagement
    /// under that book.
    /// </summary>
    private async Task<(List<MonitorFigure> Waiting, List<MonitorObservation> NpcMinutes)> BooksAsync(SaveDbContext db, CancellationToken ct)
    {
        var ours = await db.OperatorBooks
            .Where(_ => _.Code == "WCA")
            .Select(_ => _.DisplayName)
            .FirstOrDefaultAsync(ct)
            ?? this._operatorBooks?.Books.FirstOrDefault(_ => _.Jurisdiction == "US-CA" && _.EngagementModel == "operator")?.DisplayName;

        // The claims stay as an uncomposed query, so the optional exclusion below is added to the
        // same database query before anything runs.
        var selfClaims = db.PlayerJobClaims.Where(c => c.CompanyId != "npc");
        if (ours is not null)
        {
            // Only engagements with no end time exclude a company. A company whose engagement has
            // ended is counted again.
            var mine = db.OperatorEngagements.Where(_ => _.OperatorBookName == ours && _.EndedUtc == null)
                .Select(_ => _.CompanyId);
            selfClaims = selfClaims.Where(c => !mine.Contains(c.CompanyId));
        }

        var waiting = await selfClaims
            .Select(c => new MonitorFigure(c.JobClass, false, false, c.AcceptedUtc, c.PostedUtc))
            .ToListAsync(ct);
        // Only observations that had an NPC claim and a recorded minute count are kept. Both the
        // class and the minutes are turned into strings.
        var npcMinutes = await db.ClaimObservations
            .Where(o => o.HadNpcClaim && o.MinutesWounded != null)
            .Select(o => new MonitorObservation(o.JobClass.ToString(), o.MinutesWounded!.Value.ToString()))
            .ToListAsync(ct);
        return (waiting, npcMinutes);
    }
}
