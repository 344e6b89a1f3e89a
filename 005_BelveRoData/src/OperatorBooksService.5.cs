/*
 * Settles the NPC operators in one pass. It first builds shared lookups (fleets, frozen operators,
 * busy aircraft, and aircraft held by player trips or subcharters), and these define the local
 * Free test. Each closing operator then either joins its free aircraft to a live buyer and lists
 * them, or lists its own free fleet. After that, operators fold under the weekly cap and new ones
 * are founded.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class OperatorBooksService(MarketIntervention mir)
{
    /// <summary>The NPC operators' books, one pass: the closers (their free aircraft listed at the
    /// estate price, or joined late to a buyer that still stands), then the week's folds and founds.</summary>
    public async Task<(int Folded, int Found)> BooksAsync(
        SaveDbContext db, DateTime now,
        IReadOnlyDictionary<string, AircraftType> types, CancellationToken ct)
    {
        var companies = await db.Operators.Include(c => c.Fleet).ToListAsync(ct);
        var frozen = await AcquisitionService.FrozenAsync(db, ct);
        var busy = await OperatorBooksService.BusyAsync(db, now, ct);
        // Aircraft held by a scheduled or departed trip, or by an open subcharter term.
        var withPlayers = (await FleetQueries.HoldingOperatorAircraft(db)
                .Where(t => t.Status == TripStatus.Scheduled || t.Status == TripStatus.Departed)
                .Select(t => t.OperatorAircraftId!.Value)
                .ToListAsync(ct))
            .ToHashSet();
        withPlayers.UnionWith(await SubcharterService.HeldAircraftAsync(db, now, ct));
        // An aircraft counts as free only when it is neither busy nor held by a player trip or
        // subcharter term.
        bool Free(OperatorAircraft a) => !busy.Contains(a.Id) && !withPlayers.Contains(a.Id);
        foreach (var closing in companies.Where(c => mir.IsClosing(c, now)))
        {
            // IgnoreQueryFilters lets soft-deleted buyers be found, so the DeletedUtc check
            // decides whether the buyer still stands. When it does, the closer skips its own
            // listing loop, even if nothing was joined.
            if (closing.AcquiredByCompanyId is { } buyer &&
                await db.Companies.IgnoreQueryFilters()
                    .AnyAsync(c => c.Id == buyer && c.DeletedUtc == null, ct))
            {
                var joined = new List<OperatorAircraft>();
                await AcquisitionService.JoinLateAsync(db, intervention, closing, Free, now, ct, joined);
                if (joined.Count > 0)
                {
                    // A joined aircraft is priced from its estate price, matched by registration,
                    // or falls back to the fold asking percent.
                    var estate = await AcquisitionService.EstatePricesAsync(db, closing.Id, ct);
                    foreach (var plane in joined)
                        if (types.TryGetValue(plane.TypeName, out var jType))
                            List(db, closing, plane, jType, now,
                                estate.TryGetValue(plane.Registration, out var first)
                                    ? AtPrice(plane, jType, first, now)
                                    : mir.FoldAskingPercent,
                                $"{closing.Name}, closing down", false);
                }
                continue;
            }
            // Frozen closers are skipped only after the buyer branch.
            if (frozen.Contains(closing.Id)) continue;
            // Estate prices are fetched only when some aircraft is free.
            var prices = closing.Fleet.Any(Free)
                ? await AcquisitionService.EstatePricesAsync(db, closing.Id, ct)
                : new Dictionary<string, decimal>();
            foreach (var plane in closing.Fleet.Where(Free).ToList())
                if (types.TryGetValue(plane.TypeName, out var type))
                    List(db, closing, plane, type, now,
                        prices.TryGetValue(plane.Registration, out var first) ? AtPrice(plane, type, first, now) : mir.FoldAskingPercent,
                        $"{closing.Name}, closing down", false);
        }
        var week = now.AddDays(-7);
        // With MaxFoldsPerWeek at 3 and one operator deleted in the last seven days, two folds remain.
        var folds = mir.MaxFoldsPerWeek - companies.Count(c => c.DeletedUtc > week);
        var founds = 0;
        // Highest reputation is tried first, and Id breaks ties so the order is stable.
        foreach (var op in companies.Where(c => c.DeletedUtc == null).OrderByDescending(c => c.ReputationMicros).ThenBy(c => c.Id).ToList())
        {
            if (folds <= 0) break;
            // An operator is passed over if its history chain had a deletion in the last seven
            // days, if it has an aircraft held by players but not busy, or if it is frozen.
            if (companies.Any(c => c.DeletedUtc != null && c.HistoryChainId == op.HistoryChainId && c.DeletedUtc > week)
                || op.Fleet.Any(a => withPlayers.Contains(a.Id) && !busy.Contains(a.Id))
                || frozen.Contains(op.Id)) continue;
            await FoldAsync(db, op, Free, types, now, ct);
            folds--;
            founds++;
        }
        var cap = mir.MaxFoundsPerWeek - companies.Count(c => c.DeletedUtc == null);
        // FoundAsync runs only when the weekly found limit minus the live operator count is
        // positive.
        var raised = cap > 0 ? await FoundAsync(db, companies, types, now, cap, ct) : 0;
        return (founds, raised);
    }
}
