/*
 * Picks one item at random, with odds in proportion to its positive weight.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>The MC's own tenders, end to end: posting, running the auction,
/// and accepting into a flyable trip for the player's own aircraft.</summary>
public sealed partial class TenderService : ITenderService
{
    private static T Weighted<T>(IEnumerable<(T Item, double Weight)> items, Random random)
    {
        var pool = items.Where(x => x.Weight > 0).ToList();
        // With weights 1 and 3, the roll falls in [0,4); a roll of 2 passes the first item and
        // lands on the second.
        var roll = random.NextDouble() * pool.Sum(x => x.Weight);
        foreach (var (item, weight) in pool)
        {
            roll -= weight;
            if (roll < 0)
                return item;
        }
        // Reached only when rounding leaves the roll at zero or above; an empty pool throws here.
        return pool[^1].Item;
    }
}
