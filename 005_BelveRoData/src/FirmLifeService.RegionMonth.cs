/*
 * Runs one region's firm month inside a single database context, and returns null when the region
 * is missing or no month is due. On the first run it recounts the countable firms' people, sets
 * the calendar and saves, without running any month. On later runs it takes each due month in
 * turn, groups the countable firms by market tag and applies each market's events. It then removes
 * orphans, advances the calendar, posts news and saves once. Messages go out after that save, and
 * a summary is logged and returned.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The firms' living month, run by the simulation tick alongside the buildings' month.
///
/// A market region that does not carry the firms is left alone, its calendar not
/// advanced, until its firms appear. On the first run the firms' people are recounted
/// and the calendar is started, with no month run.
/// </summary>
public sealed partial class FirmLifeService
{
    public async Task<FirmMonthRun?> RunAsync(string regionId, DateTime now, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        await using var db = await _saves.CreateDbContextAsync(ct);

        var region = await db.MarketRegions.SingleOrDefaultAsync(r => r.RegionId == regionId, ct);
        if (region is null) return null;                      // the firms have not been declared in this market

        var months = BelveRo.Core.Operators.OperatorLife.MonthsDue(regionId, region.FirmsMonthUtc, now,
            new BelveRo.Core.Operators.OperatorLifeOptions { MaxCatchUpMonths = _options.Step.MaxCatchUpMonths });
        // If the calendar's month start already reaches the last due month, a repeated tick
        // returns null and changes nothing.
        if (months.Count == 0 || (region.FirmsMonthUtc is { } first && ClientLifeEvents.MonthStart(first) >= months[^1]))
            return null;               // no firm month is due

        var firms = await db.Firms.Where(f => f.RegionId == regionId).ToListAsync(ct);
        var countable = firms.Where(f => f.Trades).ToList();

        if (region.FirmsMonthUtc is null)
        {
            // The first run only recounts the firms' people and starts the calendar.
            await FirmPeople.RecountAsync(db, countable, ct);
            // The calendar starts at the last due month, so those months are skipped and only
            // later months will run.
            region.FirmsMonthUtc = months[^1];
            await db.SaveChangesAsync(ct);
            return null;
        }

        var seed = await _seeds.SeedAsync(ct);
        var opened = await FirmsWithOpeningCompaniesAsync(db, countable.Select(f => f.Id).ToList(), ct);
        var run = new RegionRun(db, regionId, firms, countable, seed, now);

        foreach (var start in months)
        {
            // This set is rebuilt from the firms' current values at the start of each due month,
            // so it reflects any change made earlier in the run.
            var buyersOf = countable.Where(f => f.DealBuyerFirmId is not null)
                                    .Select(f => f.DealBuyerFirmId!.Value)
                                    .ToHashSet();   // who is buying
            // Ordinal ordering of the market keys gives the same processing order, and so the same
            // event order, on every run.
            foreach (var market in countable.GroupBy(f => FirmLife.SectorOf(f.Industry, _options))
                                            .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var resident = market.Select(f => Resident(f, buyersOf, opened)).ToList();
                var firm = new FirmMarket(regionId, market.Key, resident, start);
                var events = FirmLife.Month(firm, _options, seed);
                // Every firm named by this market's events is added to Folding before any of them
                // is applied.
                foreach (var e in events.Where(e => e.Firm != Guid.Empty))
                    run.Folding.Add(e.Firm);

                foreach (var e in events)
                    await OnFirmMonthAsync(run, firms.First(f => f.Id == e.Firm), e, start, market.Key, ct);
            }
        }

        var removed = await DemolishRenderedUnreferencedAsync(firms, now, db, ct);
        region.FirmsMonthUtc = months[^1];
        // This count must come before the closing save, while the tracked firms still carry the
        // Modified state.
        var changed = db.ChangeTracker.Entries<Firm>().Count(e => e.State == EntityState.Modified);
        await PostNewsAsync(db, run.News, now, ct);
        await db.SaveChangesAsync(ct);

        // What each firm spoke today is delivered exactly once, after the closing save.
        foreach (var (firmId, message) in run.News.Toasts)
            _news?.Add(firmId, message, now);

        // Months is the number of due months and Firms is the number of countable firms, not all
        // the firms loaded.
        var result = new FirmMonthRun(regionId, months.Count, countable.Count, changed, removed, clock.Elapsed);
        _logger.LogInformation(
            "The firms' month for {Region}: {Months} month(s), {Firms} firms, {Changed} changed, {Removed} removed, in {Ms} ms",
            regionId, result.Months, result.Firms, result.Changed, result.Removed, (int)clock.Elapsed.TotalMilliseconds);
        return result;
    }

    /// <summary>A firm as the month's rules see it: in talks while it is being bought or is buying,
    /// and with an open account where enough of its people fly with one company.</summary>
    private static FirmState Resident(Firm f, IReadOnlySet<Guid> buyers, IReadOnlySet<Guid> opened) =>
        new(f.Id, f.People, f.MaxTravellers, f.FoundedUtc, f.ParentFirmId, f.Health, f.HealthSinceUtc, f.Debt, f.DebtUtc,
            f.TakeoverUtc, f.DealBuyerFirmId is not null || buyers.Contains(f.Id), opened.Contains(f.Id));
}
