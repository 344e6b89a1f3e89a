/*
 * Runs the operators' month region by region. MonthAsync first samples the board's company-less
 * cargo trips into each region's stored airport work. It then hands every region whose month is
 * due to RegionAsync, which loads live operators and open bases, closes and opens bases through
 * StationsAsync, tries one merger per due month, stamps the month and posts the news lines. The
 * region's airport work JSON is shared state: SampleAsync adds to it at most once a day, and
 * RegionAsync reads it and then resets it to null. Each region gets its own context and
 * transaction, so a region that throws leaves the others' commits in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>The operators' month, once a simulated month per region. Bases open and close against
/// the cargo work sampled at each airport, and a floundering house is bought out by a stronger one.
/// The month's news lines are posted with it.</summary>
public sealed partial class OperatorLifeService(
    IDbContextFactory<SaveDbContext> saveFactory,
    OperatorLifeOptions options,
    IWorldSecret secret,
    TimeProvider time,
    ILogger<OperatorLifeService> logger,
    BelveRo.Core.Operators.OperatorOptions? operators = null,
    Newswire? newswire = null)
{
    private readonly IDbContextFactory<SaveDbContext> _saves = saveFactory;
    private readonly OperatorLifeOptions _options = options;
    private readonly IWorldSecret _secret = secret;
    private readonly TimeProvider _time = time;
    private readonly ILogger<OperatorLifeService> _logger = logger;
    /// <summary>
    /// When this is null, On is false and MonthAsync returns without sampling or running anything.
    /// </summary>
    private readonly BelveRo.Core.Operators.OperatorOptions? _operators = operators;
    /// <summary>
    /// When this is null, news lines are still built during the month but never posted.
    /// </summary>
    private readonly Newswire? _newswire = newswire;

    private static readonly TripStatus[] Done = [TripStatus.Completed, TripStatus.Cancelled];

    /// <summary>Whether the month runs at all — Operators master switch and ours.</summary>
    public bool On => _options.Enabled && _operators is { Enabled: true };

    /// <summary>Runs every region's operator month that has come due. Each region opens its own
    /// context and commits on its own; a failure in one region does not stop the others.</summary>
    public async Task<List<OperatorMonthRun>> MonthAsync(CancellationToken ct = default)
    {
        var runs = new List<OperatorMonthRun>();
        // Switched off means an empty list and no database work at all.
        if (!On) return runs;
        // One timestamp serves the whole pass, so the sample day and every region's due check
        // agree.
        var now = _time.GetUtcNow().UtcDateTime;
        // The daily sample first. A sample that fails does not stop the month.
        try
        {
            await SampleAsync(now, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The operators' daily look at the board failed");
        }
        // The region list is read in its own short-lived context and sorted ordinally, so regions
        // always run in the same order.
        var save = await _saves.CreateDbContextAsync(ct);
        List<(string RegionId, DateTime? OperatorsMonthUtc)> regions;
        try
        {
            regions = (await save.MarketRegions.AsNoTracking()
                .Select(r => new { r.RegionId, r.OperatorsMonthUtc }).ToListAsync(ct))
                .Select(r => (r.RegionId, r.OperatorsMonthUtc)).OrderBy(r => r.RegionId, StringComparer.Ordinal).ToList();
        }
        finally { await save.DisposeAsync(); }
        foreach (var r in regions)
        {
            ct.ThrowIfCancellationRequested();
            // A region is skipped when the start of its stamped month already reaches its target
            // month. A region never stamped always goes through, and RegionAsync only stamps it.
            if (r.OperatorsMonthUtc is { } last
                && OperatorLife.MonthStart(last) >= OperatorLife.TargetMonth(r.RegionId, now)) continue;
            try
            {
                // A null run means nothing was due or this was a first pass, so it is left out of
                // the result.
                var run = await RegionAsync(r.RegionId, now, ct);
                if (run is not null) runs.Add(run);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The operators' month failed for {Region}", r.RegionId);
            }
        }
        return runs;
    }

    /// <summary>The daily look at the board: for every region not yet sampled today, the open and
    /// assigned freelance-free cargo trips without a company are counted per origin airport.</summary>
    internal async Task SampleAsync(DateTime now, CancellationToken ct)
    {
        // A region is sampled when its stamp is null or earlier than today's midnight, so at most
        // once per UTC calendar day.
        var today = now.Date;
        await using var save = await _saves.CreateDbContextAsync(ct);
        var regions = await save.MarketRegions
            .Where(r => r.AirportWorkSampledUtc == null || r.AirportWorkSampledUtc < today).ToListAsync(ct);
        if (regions.Count == 0) return;
        var ids = regions.Select(r => r.RegionId).ToList();
        // Only the named "Company" query filter is lifted. The trips kept have a region, no
        // company, are neither freelance nor ferry, and are Open or Assigned.
        var byRegion = (await save.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(t => t.RegionId != null &&
            ids.Contains(t.RegionId) && t.CompanyId == null && !t.IsFreelance && !t.IsFerry &&
            (t.Status == TripStatus.Open || t.Status == TripStatus.Booked))
            .Select(t => new { t.RegionId, t.OriginIcao, t.Status }).ToListAsync(ct))
            .GroupBy(j => j.RegionId).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var r in regions)
        {
            var w = AirportWork.Read(r.AirportWorkJson);
            // A region with no matching trips still samples an empty list, so the day is counted.
            // Each pair is the origin airport and whether the trip is still Open rather than
            // Assigned.
            w.Sample((byRegion.GetValueOrDefault(r.RegionId) ?? []).Select(j => (j.OriginIcao, j.Status == TripStatus.Open)));
            r.AirportWorkJson = w.Write(); r.AirportWorkSampledUtc = today;
        }
        // A single save covers every region's updated work and stamp.
        await save.SaveChangesAsync(ct);
    }

    /// <summary>One region's months through now, in one transaction: the stations, then the
    /// mergers month by month, then the news lines. A region's first pass only stamps its month.</summary>
    internal async Task<OperatorMonthRun?> RegionAsync(string regionId, DateTime now, CancellationToken ct)
    {
        await using var save = await _saves.CreateDbContextAsync(ct);
        var region = await save.MarketRegions.SingleOrDefaultAsync(r => r.RegionId == regionId, ct);
        // The region can vanish between the listing and this read; that gives no run.
        if (region is null) return null;
        var months = OperatorLife.MonthsDue(regionId, region.OperatorsMonthUtc, now, _options);
        // Nothing is done when no months are due or the stamp already covers the last due month.
        if (months.Count == 0 || region.OperatorsMonthUtc is { } done
            && OperatorLife.MonthStart(done) >= months[^1])
            return null;
        if (region.OperatorsMonthUtc is null)
        {
            // On a first pass the latest due month is stamped with no other change, so earlier
            // months are not replayed.
            region.OperatorsMonthUtc = months[^1];
            await save.SaveChangesAsync(ct);
            return null;
        }
        // Only unfolded operators are loaded, with their fleets, in Id order, so the later passes
        // run in a fixed order.
        var ops = await save.Operators.Include(o => o.Fleet)
            .Where(o => o.RegionId == regionId && o.FoldedUtc == null)
            .OrderBy(o => o.Id).ToListAsync(ct);
        var ids = ops.Select(o => o.Id).ToList();
        var stations = await save.OperatorStations
            .Where(x => ids.Contains(x.OperatorId) && x.ClosedUtc == null)
            .ToListAsync(ct);
        // Bases still open under folded operators close now.
        var gone = save.Operators.Where(o => o.RegionId == regionId && o.FoldedUtc != null).Select(o => o.Id);
        // ExecuteUpdateAsync writes straight to the database, bypassing the change tracker, and it
        // runs before the transaction below is opened.
        await save.OperatorStations.Where(x => gone.Contains(x.OperatorId) && x.ClosedUtc == null)
            .ExecuteUpdateAsync(x => x.SetProperty(s => s.ClosedUtc, now), ct);

        var lines = new List<NewsPost>();
        int opened = 0, closed = 0, merged = 0;
        // The stations, mergers, news posts and final save all share this transaction.
        await using var tx = await save.Database.BeginTransactionAsync(ct);
        if (ops.Count > 0)
        {
            // Aircraft in this set are never moved by closing or opening a base.
            var held = await HeldAircraftAsync(save, ops, now, ct);
            var work = AirportWork.Read(region.AirportWorkJson);
            // Bases are judged only once the work has been sampled on at least the configured
            // number of days.
            if (_options.Stations.Enabled && work.Days >= _options.Stations.MinSampleDays)
                (opened, closed) = StationsAsync(save, ops, stations, held, work, now, lines);
            if (_options.Mergers.Enabled)
            {
                var secret = await _secret.SeedAsync(ct);
                // These are the operators still allowed to buy during this pass; State reads
                // membership from this set.
                var free = await FreeAsync(save, ops, now, ct);
                foreach (var m in months)
                {
                    // The live list is rebuilt for each due month, so any operator whose FoldedUtc
                    // is set drops out of later months.
                    var live = ops.Where(o => !o.FoldedUtc.HasValue).ToList();
                    var target = OperatorLife.Merger(
                        live.Select(o => State(o, free.Contains(o.Id))).ToList(),
                        live.Sum(o => o.Fleet.Count), regionId, m, secret, _options.Mergers);
                    if (target is null) continue;
                    // Item1 of the chosen pair is the buyer and Item2 the house bought.
                    var buyer = live.First(o => o.Id == target.Value.Item1.Id);
                    var bought = live.First(o => o.Id == target.Value.Item2.Id);
                    await MergeAsync(save, buyer, bought, stations, now, lines, ct);
                    // A buyer takes in one house per pass.
                    free.Remove(target.Value.Item1.Id);
                    merged++;
                }
            }
        }
        region.OperatorsMonthUtc = months[^1];
        // The sampled work is discarded so the next month is judged on fresh days.
        region.AirportWorkJson = null;
        if (_newswire is not null)
        {
            // News posts go through the same context, so they commit or fail together with the
            // month.
            foreach (var line in lines)
                await _newswire.PostAsync(save, line, ct);
        }
        await save.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Quiet months are not logged.
        if (opened + closed + merged > 0)
            _logger.LogInformation("Operators' month in {Region}: {Opened} bases opened, {Closed} closed, {Merged} mergers",
                regionId, opened, closed, merged);
        return new OperatorMonthRun(regionId, months.Count, opened, closed, merged);
    }

    /// <summary>One course of the operators' stations: each base counts its weak months against the
    /// sampled work and closes when due, its free aircraft going home; then the richest operators
    /// open a base where the unserved work is densest, moving aircraft there from home.</summary>
    private (int Opened, int Closed) StationsAsync(
        SaveDbContext save, List<Operator> ops, List<OperatorStation> stations, HashSet<Guid> held,
        AirportWork work, DateTime now, List<NewsPost> lines)
    {
        var station = _options.Stations;
        // Unserved work per day, keyed by airport, is what new bases are placed against.
        var unserved = work.UnservedPerDay();
        int opened = 0, closed = 0;
        // The loop walks a copy because closed bases are removed from the shared list inside it.
        foreach (var st in stations.ToList())
        {
            st.WeakMonths = OperatorLife.WeakAfter(st.WeakMonths, work.PerDay(st.Icao), station);
            if (!OperatorLife.Closes(st.WeakMonths, station)) continue;
            var op = ops.First(x => x.Id == st.OperatorId);
            st.ClosedUtc = now;
            stations.Remove(st);
            int back = 0;
            // Only aircraft standing at the closing base go home, and only when they are neither
            // held nor rented by a company; all others stay where they are.
            foreach (var a in op.Fleet.Where(a => string.Equals(At(op, a), st.Icao, StringComparison.OrdinalIgnoreCase)
                                                 && !held.Contains(a.Id) && !a.RentedByCompanyId.HasValue))
                { a.LocationIcao = op.HomeIcao; back++; }
            lines.Add(Line(op, st.Icao, "operator.base.closed",
                $"{op.Name} closes its base at {st.Icao} after {st.WeakMonths} quiet months"
                + (back > 0 ? $": {NewsText.Number(back)} aircraft back to {op.HomeIcao}" : ""),
                $"operator.base.closed:{op.Id:N}:{st.Icao}:{now:yyyyMM}", 30));
            closed++;
        }
        int madeThisMonth = 0;
        // The richest operators choose first, with Id breaking ties, until the region's cap on
        // opens per month is reached.
        foreach (var op in ops.Where(x => !x.FoldedUtc.HasValue).OrderByDescending(x => x.Cash).ThenBy(x => x.Id))
        {
            if (madeThisMonth >= station.MaxOpensPerRegionMonth) break;
            var existing = stations.Where(x => x.OperatorId == op.Id).Select(x => x.Icao).ToList();
            // An airport where a base opened this same pass is not offered again.
            var skip = unserved.Where(kv => stations.All(x => x.OpenedUtc != now
                || !string.Equals(x.Icao, kv.Key, StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // Here the operator is always passed as free.
            var icao = OperatorLife.StationFor(State(op, true), op.HomeIcao, existing, skip, station);
            if (icao is null) continue;
            // Movable aircraft are those at home, not held and not rented, sorted by registration
            // so the choice of which move is repeatable.
            var moving = op.Fleet.Where(a => string.Equals(At(op, a), op.HomeIcao, StringComparison.OrdinalIgnoreCase)
                                        && !held.Contains(a.Id) && !a.RentedByCompanyId.HasValue)
                .OrderBy(a => a.Registration, StringComparer.Ordinal).ToList();
            var n = OperatorLife.Moving(op.Fleet.Count, moving.Count, station);
            // When no aircraft can move, no base is opened.
            if (n == 0) continue;
            foreach (var a in moving.Take(n)) a.LocationIcao = icao;
            var opened_ = new OperatorStation { OperatorId = op.Id, Icao = icao, OpenedUtc = now,
                CreatedUtc = now, UpdatedUtc = now };
            save.OperatorStations.Add(opened_);
            // The new base joins the shared list so that later operators in this loop see its
            // airport as taken.
            stations.Add(opened_);
            lines.Add(Line(op, icao, "operator.base.opened",
                $"{op.Name} opens a base at {icao}: {NewsText.Number(n)} aircraft move there from {op.HomeIcao}",
                $"operator.base.opened:{op.Id:N}:{icao}:{now:yyyyMM}", 40));
            opened++;
            madeThisMonth++;
        }
        return (opened, closed);
    }

    /// <summary>
    /// Builds an airport news post tagged with the operator and given the weight passed in: 30 for
    /// a closing, 40 for an opening.
    /// </summary>
    private static NewsPost Line(Operator op, string icao, string kind, string headline, string key, int weight)
        => NewsPost.Airport(icao, op.RegionId, kind, headline, key) with { Weight = weight, OperatorId = op.Id };

    /// <summary>Where the aircraft stands — its own location, or the operator's home when it has none.</summary>
    private static string At(Operator op, OperatorAircraft aircraft)
        => aircraft.LocationIcao.Length > 0 ? aircraft.LocationIcao : op.HomeIcao;

    /// <summary>
    /// An operator counts as free only when it is also not acquired by a company and none of its
    /// aircraft are rented by one.
    /// </summary>
    private static OperatorMonthState State(Operator o, bool free)
        => new(o.Id, o.Health, o.StrugglingDays, o.DaysInRed, o.Cash, o.Fleet.Count, free && !o.AcquiredByCompanyId.HasValue && o.Fleet.All(a => !a.RentedByCompanyId.HasValue));

    /// <summary>The operators' aircraft tied up now: committed to a trip or a leg flown for another
    /// card (<see cref="OperatorHolds"/>), or held by a live sub-charter.</summary>
    internal static async Task<HashSet<Guid>> HeldAircraftAsync(SaveDbContext db, List<Operator> ops, DateTime now, CancellationToken ct)
    {
        var holds = await OperatorHolds.ReadAsync(db, now, ops.Select(o => o.Id).ToList(),
            ops.SelectMany(o => o.Fleet).Select(a => a.Id).ToList(), ct);
        var held = holds.Where(h => h.AircraftId is not null && h.FromUtc <= now && h.UntilUtc > now)
            .Select(h => h.AircraftId!.Value).ToHashSet();
        held.UnionWith(await SubcharterService.HeldAircraftAsync(db, now, ct));
        return held;
    }

    /// <summary>The operators free to take part in a merger: none of their trips is still running
    /// (every one is done or has lapsed).</summary>
    private static async Task<HashSet<Guid>> FreeAsync(SaveDbContext db, List<Operator> ops, DateTime now, CancellationToken ct)
    {
        var ids = ops.Select(o => o.Id).ToList();
        var busy = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => t.OperatorId != null && ids.Contains(t.OperatorId.Value) && !Done.Contains(t.Status)
                && (t.ExpiresUtc == null || t.ExpiresUtc > now))
            .Select(t => t.OperatorId!.Value).Distinct().ToListAsync(ct);
        return ids.Except(busy).ToHashSet();
    }

    /// <summary>The buyer takes over the bought house: its aircraft and cash pass to the buyer, its
    /// bases close, and it folds as merged into the buyer, with a news line.</summary>
    private static Task MergeAsync(SaveDbContext save, Operator buyer, Operator bought, List<OperatorStation> stations,
        DateTime now, List<NewsPost> lines, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var planes = bought.Fleet.ToList();
        foreach (var a in planes) { a.OperatorId = buyer.Id; buyer.Fleet.Add(a); }
        bought.Fleet.Clear();
        buyer.Cash += bought.Cash;
        bought.Cash = 0;
        foreach (var st in stations.Where(x => x.OperatorId == bought.Id).ToList())
        { st.ClosedUtc = now; stations.Remove(st); }
        bought.FoldedUtc = now;
        bought.MergedIntoId = buyer.Id;
        bought.MergedUtc = now;
        lines.Add(Line(buyer, buyer.HomeIcao, "operator.merged",
            $"{buyer.Name} buys out {bought.Name}: {NewsText.Number(planes.Count)} aircraft join its fleet",
            $"operator.merged:{buyer.Id:N}:{bought.Id:N}", 50));
        return Task.CompletedTask;
    }
}
