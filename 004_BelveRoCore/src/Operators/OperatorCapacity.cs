/*
 * Picks, for each operator that has not folded, at most one idle aircraft that can reach a charter
 * in time, and prices what that pick costs the customer. Find works in two passes. It first drops
 * aircraft that an overlapping hold names, or that are rented out, and lets each untailed hold
 * claim one plane. It then chooses the smallest fitting class and, within it, the earliest
 * arrival. EmptyFlightCost and ShortNoticePercent feed Quote, which stacks the market fare,
 * percentage markups, positioning, stays and a floor into the operator's price.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Operators;

/// <summary>
/// Where the iron is when somebody calls — and what it'll cost them to fly it there.
/// </summary>
public static class OperatorCapacity
{
    /// <summary>
    /// For each operator that hasn't folded, the best plane that can fly the stated charter
    /// in time — the smallest class that fits, then the earliest there.
    /// </summary>
    /// <remarks>
    /// A plane named by a live hold, or rented out to a company, is not offered. A hold
    /// that doesn't name a tail is a pledge against the operator's fleet: it takes the
    /// first plane down the list (smallest class first, stable by registration) that meets
    /// its class — so two charters riding on the same gap reserve two different planes
    /// instead of promising the same one twice.
    /// </remarks>
    public static IReadOnlyList<IdleAircraft> Find(
        CapacityNeed need,
        IEnumerable<FleetAircraftAt> fleet,
        IEnumerable<CapacityHold> holds,
        DateTime now,
        FreelanceOptions travel,
        double rangeDistanceFactor)
    {
        // A hold counts only if its window overlaps the span from now to the need's end; a hold
        // ending exactly now or starting exactly at UntilUtc is ignored.
        var live = holds
            .Where(h => h.FromUtc < need.UntilUtc && h.UntilUtc > now)
            .ToList();
        var named = live.Where(h => h.AircraftId is not null)
                        .Select(h => h.AircraftId!.Value)
                        .ToHashSet();
        var pledged = live.Where(h => h.AircraftId is null)
                          .GroupBy(h => h.OperatorId)
                          .ToDictionary(g => g.Key, g => g.ToList());

        var picks = new List<IdleAircraft>();
        foreach (var group in fleet.Where(f => f.Operator.FoldedUtc is null)
                                   .GroupBy(f => f.Operator.Id))
        {
            // Smallest class first, stable by tail.
            var wings = group.Where(f => !named.Contains(f.Aircraft.Id) && f.Aircraft.RentedByCompanyId is null)
                             .OrderBy(f => f.Type.Class)
                             .ThenBy(f => f.Aircraft.Registration, StringComparer.Ordinal)
                             .ToList();

            foreach (var hold in pledged.GetValueOrDefault(group.Key) ?? [])
            {
                // An untailed hold with no MinClass takes the first plane in the list, which is
                // the smallest. If no plane meets its class, it reserves nothing and the list is
                // left as it was.
                var reserved = wings.FirstOrDefault(f => hold.MinClass is not { } c || f.Type.Class >= c);
                if (reserved is not null) wings.Remove(reserved);
            }

            IdleAircraft? best = null;
            foreach (var f in wings)
            {
                // A missing seat count or range is read as zero, so such a type never qualifies
                // unless the need asks for no seats or no range.
                if (f.Type.Class < need.MinClass || (f.Type.MaxPax ?? 0) < need.Seats) continue;
                if ((f.Type.RangeNm ?? 0) < need.LongestLegNm * rangeDistanceFactor) continue;
                var fits = need.Fits;
                if (fits is not null && !fits(f.Type)) continue;

                // Same-airport planes count as zero miles even if their coordinates differ;
                // otherwise the great-circle distance from the plane's position is used.
                var nmAway = f.Aircraft.LocationIcao == need.Icao
                    ? 0
                    : GeoMath.DistanceNm(f.Latitude, f.Longitude, need.Latitude, need.Longitude);
                if (nmAway > need.SearchNm) continue;

                // Under one mile is treated as already there, so no repositioning time is added.
                var hours = nmAway < 1 ? 0 : Travel.RepositionHours(nmAway, travel);
                var atUtc = now.AddHours(hours);
                if (atUtc > need.ByUtc) continue;

                var pick = new IdleAircraft(f.Operator, f.Aircraft, f.Type, Math.Round(nmAway), hours, atUtc);
                // Class beats arrival: a smaller class that lands later still wins over a bigger
                // one that lands sooner.
                if (best is null ||
                    pick.Type.Class < best.Type.Class ||
                   (pick.Type.Class == best.Type.Class && pick.AtUtc < best.AtUtc))
                    best = pick;
            }

            if (best is not null) picks.Add(best);
        }

        // Operators are ranked by earliest arrival, then smaller class, then operator name by
        // ordinal order, so equal inputs always give the same order.
        return picks.OrderBy(p => p.AtUtc)
                    .ThenBy(p => p.Type.Class)
                    .ThenBy(p => p.Operator.Name, StringComparer.Ordinal)
                    .ToList();
    }

    /// <summary>
    /// The cost of flying the plane to the customer empty — block time times the type's
    /// variable cost per block hour. Zero when nothing has to move or the speed is unknown.
    /// </summary>
    public static decimal EmptyFlightCost(double nm, AircraftType type, EconomyOptions economy)
    {
        if (nm < 1) return 0m;

        var kt = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0;
        if (kt <= 0) return 0m;

        // With 300 nm at 400 kt, a distance factor of 1.1 and an allowance of 0.3 h, this gives
        // 0.75 × 1.1 + 0.3 = 1.125 block hours. A factor below 1 is raised to 1.
        var block = nm / kt * Math.Max(1.0, economy.BlockTime.DistanceFactor)
                  + economy.BlockTime.TaxiClimbAllowanceHours;

        var rate = OperatorBooks.VariableCostPerBlockHour(
            economy.CostsFor(type.JetCardName), economy.Fuel.PricePerUsGallon);

        return Math.Round((decimal)block * rate, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The short-notice surcharge in percent: that of the furthest-out band the hours out
    /// reach, zero when none does.
    /// </summary>
    public static double ShortNoticePercent(double hoursOut, IReadOnlyList<NoticeBand> bands) =>
        bands.OrderByDescending(b => b.FromHoursOut)
             .FirstOrDefault(b => hoursOut >= b.FromHoursOut)?.Percent ?? 0;

    /// <summary>
    /// What the operator names for the job. The market fare is the wage for the work and
    /// moves with nothing the operator does; the company's own markup on it is where its
    /// strategy, its standing in the sector, and its state of mind sit. Positioning and
    /// stays are added on top, and the result never falls below the floor.
    /// </summary>
    public static decimal Quote(decimal market, OperatorStyle style, OperatorHealth? health,
        double hoursOut, decimal positioning, decimal stays,
        decimal floor, RivalOptions rivals, TieOptions ties,
        IReadOnlyList<NoticeBand> shortNotice, double standingPercent = 0)
    {
        // The percentages are added, not compounded. A style missing from PricePercent contributes
        // 0.
        var percent = rivals.PricePercent.GetValueOrDefault(style.ToString())
                    + Ties.HealthPricePercent(health, ties)
                    + standingPercent;

        // For example, a market fare of 10000 at +10% gives 11000, and a 20% short-notice band
        // raises it to 13200. Adding 2000 positioning and 500 stays gives 15700, which stays above
        // a 12000 floor. Only the market fare is marked up, never positioning or stays.
        return Math.Round(
            Math.Max(market * (decimal)(1 + percent / 100)
                            * (decimal)(1 + ShortNoticePercent(hoursOut, shortNotice) / 100)
                   + positioning
                   + stays,
                     floor),
            0, MidpointRounding.AwayFromZero);
    }
}

/// <summary>One step in the short-notice rule: at least this far out, charge this much more.</summary>
public sealed class NoticeBand
{
    /// <summary>
    /// The band applies once hoursOut is at or above this value. Among several reached bands, the
    /// one with the largest FromHoursOut wins; for example, 20 h against bands at 0 and 12 picks
    /// the 12 h band.
    /// </summary>
    public double FromHoursOut { get; set; }
    public double Percent { get; set; }
}
