/*
 * Runs one basing pass over every operator that has not folded, has started its books and has a
 * home airport, and decides for each one whether to place a first base, move off a sold site,
 * react to a new opening at its home airport, or review its current base. The set of unsold
 * facility ids and the latest new opening per airport are loaded once. Basing data for each
 * airport is fetched lazily and cached for the pass. Changes are made only to the tracked operator
 * entities, and nothing here saves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class OperatorBooksService
{
    /// <summary>One weighing pass. Returns (firsts, moves).</summary>
    public async Task<(int First, int Moved)> RunAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        var books = Basing;
        var fit = facilityOptions;
        var firms = await db.Operators.Include(x => x.Fleet)
            .Where(x => x.FoldedUtc == null && x.BooksFromUtc != null && x.HomeIcao != "")
            .ToListAsync(ct);

        // Lifts the query filter named Company and reads without tracking, so unsold facilities
        // from every row are seen.
        var rows = await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(x => x.SoldUtc == null)
            .Select(x => new { x.FboId, x.AirportIcao, x.OpenedNew, x.AcquiredUtc }).ToListAsync(ct);
        var own = rows.Select(x => x.FboId).ToHashSet(StringComparer.Ordinal);

        // The newest opening per airport, if a firm opened two in one place.
        var acquired = rows.Where(x => x.OpenedNew).GroupBy(x => x.AirportIcao, StringComparer.OrdinalIgnoreCase).ToDictionary(
            g => g.Key, g => g.Max(x => x.AcquiredUtc), StringComparer.OrdinalIgnoreCase);

        var hereCache = new Dictionary<string, (IReadOnlyList<BasingFbo> Fbos, decimal Tier, AirportTier
            TierClass)>(StringComparer.OrdinalIgnoreCase);
        var first = 0; var moved = 0;
        // Ordering by Id makes the daily cap on first basings fall the same way on every run:
        // lower ids are placed first.
        foreach (var op in firms.OrderBy(x => x.Id))
        {
            // Checks are tried in order, so a lost own- base wins over a new opening, which wins
            // over a due review. Example: a base with no review date and a newer opening at home
            // yields Opened. An operator with no base is placed once its review date is absent or
            // past.
            var weigh = op.BaseFboId is { } id
                ? id.StartsWith("own-", StringComparison.Ordinal) && !own.Contains(id) ? Weigh.Gone
                    : acquired.TryGetValue(op.HomeIcao, out var got) && got >= (op.BaseCheckedUtc ?? DateTime.MinValue) ? Weigh.Opened
                        : op.BaseReviewUtc is { } review && review <= now ? Weigh.Review
                            : own.Contains(id) ? Weigh.Scores : Weigh.None
                : op.BaseReviewUtc is not { } none || none <= now ? Weigh.First : Weigh.None;
            // Only first basings are capped per day; moves and reviews always proceed.
            if (weigh == Weigh.None || weigh == Weigh.First && first >= books.MaxFirstBasingsPerDay)
                continue;

            if (!hereCache.TryGetValue(op.HomeIcao, out var here))
                hereCache[op.HomeIcao] = here = await orders.ForBasingAsync(op.HomeIcao, ct);
            if (here.Fbos.Count == 0) // nothing to base at; check routinely, wait in case one opens
            {
                op.BaseCheckedUtc = now;
                // Math.Max keeps the next check at least one day away even if ReviewDays is zero
                // or negative.
                op.BaseReviewUtc = now.AddDays(Math.Max(1, books.ReviewDays));
                continue;
            }

            var need = FacilityService.NeedOf(op, economy,
                options.Rivals.Enabled ? Rivals.StyleOf(op.Id, options.Rivals) : OperatorStyle.Standard);
            var needBest = FboBasing.Best(here.Fbos, need, here.Tier, here.TierClass, fit, books);
            var current = here.Fbos.FirstOrDefault(x => x.FboId == op.BaseFboId);

            // Months since FromUtc are truncated, so 91 days gives 91 / 30.44 = 2.99, counted as
            // 2. Without a growth rate or start date, the grown condition is null.
            decimal Owned(BasingFbo f) => FboBasing.YearlyValue(need, f, here.Tier, here.TierClass, fit!, books);

            switch (weigh)
            {
                case Weigh.First:
                    BaseAt(op, needBest, now);
                    op.BaseReviewUtc = now.AddDays(FboBasing.FirstReviewDays(op.Id, books));
                    TellOwner(op, needBest, here, need, now);
                    first++;
                    break;
                case Weigh.Gone:
                    Move(op, null, needBest, here, need, now);
                    moved++;
                    break;
                case Weigh.Scores:
                    if (current != null)
                    {
                        // A missing overall score gives a null slide, and ScoresFell decides how
                        // that counts.
                        var slide = current.Scores?.Overall;
                        if (FboBasing.ScoresFell(op.BaseScore, slide, books))
                        {
                            // Only other facilities are considered, so a fall in score never picks
                            // the current base again.
                            var better = FboBasing.Best(here.Fbos.Where(x => x.FboId != op.BaseFboId), need,
                                here.Tier, here.TierClass, fit, books);
                            if (better == null) op.BaseScore = slide; // kept, on the clock anew
                            else { Leave(op, current, better, here, need, now); moved++; }
                        }
                        else if (slide > op.BaseScore) op.BaseScore = slide;
                    }
                    break;
                case Weigh.Opened:
                case Weigh.Review:
                    // A base missing from the airport list forces a move. Otherwise the operator
                    // moves only when a different facility wins and Moves accepts the trade
                    // against the yearly cost at the current site.
                    if (current == null || needBest.FboId != current.FboId
                        && FboBasing.Moves(Owned(current), Owned(needBest),
                            FboBasing.YearlyCost(need, current, here.Tier, here.TierClass, fit, books), books))
                    {
                        Move(op, current, needBest, here, need, now);
                        moved++;
                    }
                    op.BaseCheckedUtc = now;
                    // Only Review pushes the review date on; Opened leaves it as it was.
                    if (weigh == Weigh.Review) op.BaseReviewUtc = now.AddDays(Math.Max(1, books.ReviewDays));
                    break;
            }
        }

        // Logs only when something changed.
        if (first + moved > 0)
            logger.LogInformation("The operators' bases: {First} based for the first time, {Moved} moved", first, moved);
        return (first, moved);
    }
}
