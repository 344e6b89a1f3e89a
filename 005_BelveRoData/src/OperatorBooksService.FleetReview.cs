/*
 * Runs the operators' once-a-day fleet review against the save database. Active operators are
 * grouped by region and walked in Id order. A region not yet settled has its fleets cut to a floor
 * and is then stamped settled, with no other trades that day. In a settled region, a daily
 * per-region allowance and a world-wide allowance are spent, one trade per operator, on buying,
 * renting cheaper or selling. Aircraft listings load at most once, only when a purchase is
 * attempted, and the counts are logged and returned.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class OperatorBooksService
{
    /// <summary>
    /// The operators' daily trades. A region whose operators were never settled is settled first:
    /// its fleets are cut to the region's floor. In a settled region each operator, within the
    /// region's and the world's change budget, buys one more aircraft when it wants to grow, or
    /// when it wants to shrink first rents its dearest free aircraft cheaper and later sells it.
    /// </summary>
    public async Task<OperatorTrades> TickAsync(SaveDbContext db, DateTime now,
        IReadOnlyDictionary<string, AircraftType> types, CancellationToken ct)
    {
        var tradeDay = now.Date;
        var operators = await db.Operators.Include(o => o.Fleet)
            .Where(o => o.BooksFromUtc != null && o.FoldedUtc == null).ToListAsync(ct);
        var regions = await db.MarketRegions.ToDictionaryAsync(r => r.RegionId, ct);
        var busy = await BusyAsync(db, now, ct);
        var frozen = await AcquisitionService.FrozenAsync(db, ct);
        // Lazy, so the listings query runs only when some operator reaches a purchase, and every
        // later buyer shares the same task.
        var listings = new Lazy<Task<(List<AircraftListing>, Dictionary<string, (double, double)>)>>(
            () => MarketAsync(db, operators, now, ct));
        var sizes = RegionSizes();
        var budget = OperatorBooks.WorldChangesPerDay(operators.Sum(o => o.Fleet.Count), options);
        // For example, 4 operators per region with FleetSize [1, 5] gives 20; without a
        // two-element FleetSize the upper bound defaults to 3.
        var growCap = charters.Freelance.OperatorsPerRegion * (charters.Freelance.FleetSize is [_, var hi] ? hi : 3);
        int settled = 0, cut = 0, bought = 0, cheaper = 0, sold = 0;
        foreach (var group in operators.GroupBy(o => o.RegionId))
        {
            if (!regions.TryGetValue(group.Key, out var region)) continue;
            // Sorting by Id fixes the order, so lower Ids draw on the shared allowances first.
            var roster = group.OrderBy(o => o.Id).ToList();
            var size = sizes.GetValueOrDefault(group.Key, RegionSize.Small);
            // The floor never drops below the number of operators; a size missing from
            // FreelanceOpen contributes 0 before GigFloorExtra is added.
            var floor = Math.Max(roster.Count,
                charters.Market.FreelanceOpen.GetValueOrDefault(size.ToString()) + options.GigFloorExtra);
            var fleetCap = (int)(growCap * options.MaxRegionFleetPercentOfSeeded / 100d);
            if (region.OperatorsSettledUtc is null)
            {
                // A region with any frozen operator stays unsettled and is retried on a later
                // tick.
                if (!roster.All(o => !frozen.Contains(o.Id))) continue;
                // Only aircraft that are not busy may be cut.
                cut += Settle(db, roster, floor, a => !busy.Contains(a.Id), types, now);
                region.OperatorsSettledUtc = now;
                settled++;
                continue;
            }
            var regionChanges = options.MaxChangesPerRegionPerDay;
            foreach (var op in roster)
            {
                // The world budget carries across regions, so once it runs out every later region
                // is skipped.
                if (regionChanges <= 0 || budget <= 0) break;
                if (op.LastTradeUtc?.Date == tradeDay) continue;
                if (frozen.Contains(op.Id)) continue;
                var demand = DemandIndex?.Invoke(op.RegionId, now) ?? 1d;
                // The region-wide fleet, not this operator's, is checked against the cap and the
                // floor.
                var fleet = roster.Sum(o => o.Fleet.Count);
                // Short-circuiting means a failed or skipped purchase falls through to the shrink
                // check.
                var grew = OperatorBooks.WantsToGrow(op.Health, op.Fleet.Count, demand, options) && fleet < fleetCap
                    && await BuyAsync(db, op, types, await listings.Value, now);
                if (grew)
                {
                    bought++;
                    regionChanges--;
                    budget--;
                }
                else if (OperatorBooks.WantsToShrink(op.StrugglingDays, op.Fleet.Count, demand, options) && fleet > floor)
                {
                    var plane = op.Fleet.Where(a => !busy.Contains(a.Id))
                        .OrderByDescending(a => a.MonthlyCharge).ThenBy(a => a.Id).FirstOrDefault();
                    // With no idle aircraft, nothing is spent and the day is not stamped.
                    if (plane is null) continue;
                    // Selling takes two steps. The first trade only marks the plane as renting
                    // cheaper, and a later tick sells it.
                    if (plane.RentCheaperFromUtc is null)
                    {
                        plane.RentCheaperFromUtc = now;
                        _lines.Add(Line(op, "operator.cheaper",
                            $"{op.Name} rents its {Named(types, plane.TypeName)} cheaper at {At(op, plane)}",
                            $"operator.cheaper:{plane.Id:N}:{now:yyyyMMdd}", 25, "Info", At(op, plane)));
                        cheaper++;
                    }
                    else
                    {
                        // For example, with SellAfterRentCheaperDays 7, a plane marked at noon on
                        // day 1 sells from noon on day 8; an unknown type skips without using any
                        // allowance.
                        if ((now - plane.RentCheaperFromUtc.Value).TotalDays < options.SellAfterRentCheaperDays
                            || !types.TryGetValue(plane.TypeName, out var type)) continue;
                        Sell(db, op, plane, type, now);
                        sold++;
                    }
                    // Renting cheaper and selling each use one trade from both allowances and
                    // stamp the day.
                    op.LastTradeUtc = now;
                    regionChanges--;
                    budget--;
                }
            }
        }
        if (settled + bought + cheaper + sold > 0)
            logger.LogInformation(
                "The operators' trades: {Settled} regions settled ({Cut} aircraft cut), {Bought} bought, {Cheaper} renting cheaper, {Sold} sold",
                settled, cut, bought, cheaper, sold);
        // The last five counts are always zero here.
        return new OperatorTrades(settled, cut, bought, cheaper, sold, 0, 0, 0, 0, 0);
    }

    private enum Weigh
    {
        None = 0,
        First = 1,
        Gone = 2,
        Opened = 3,
        Review = 4,
        Scores = 5,
    }
}
