using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Derives a recent-activity read model from records the sim already writes. Nothing here adds a
/// column or a table: ledger entries carry their own occurred time, and flights, resolved tenders,
/// closed empty-leg outcomes, and collected loyalty cards carry a timestamp each service stamps when it settled the
/// row. An event's "occurred" time is that existing timestamp, so replaying an old save reads its
/// own history rather than the wall clock at the time of the read.
/// </summary>
public sealed class ActivityService : IActivityService
{
    private Microsoft.EntityFrameworkCore.IDbContextFactory<SaveDbContext> _saveFactory;
    private TimeProvider _clock;
    private const int MaxNew = 60;

    public ActivityService(Microsoft.EntityFrameworkCore.IDbContextFactory<SaveDbContext> saveFactory,
        TimeProvider clock)
    {
        _saveFactory = saveFactory;
        _clock = clock;
    }

    /// <summary>The newest N events, ordered by when they actually happened.</summary>
    public async Task<IReadOnlyList<ActivityItem>> RecentAsync(int max = 40, CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = _clock.GetUtcNow().UtcDateTime;
        var since = now - Window;
        var events = new List<ActivityItem>();

        foreach (var e in await db.LedgerEntries.AsNoTracking()
                     .Where(e => e.OccurredUtc >= since && e.Category != LedgerCategory.CrewPay && e.Category != LedgerCategory.Penalty)
                     .OrderByDescending(e => e.OccurredUtc).Take(max).ToListAsync(ct))
            events.Add(new ActivityItem(e.OccurredUtc, e.Amount >= 0 ? "money-in" : "money-out", e.Description,
                e.Amount, "Ledger", e.CreatedUtc));
        foreach (var f in await db.FlightLogs.AsNoTracking()
                     .Where(f => f.CreatedUtc >= since)
                     .OrderByDescending(f => f.CreatedUtc).Take(max).ToListAsync(ct))
            events.Add(new ActivityItem(f.CreatedUtc, "flight",
                $"Flight {f.DepartureIcao} → {f.ArrivalIcao ?? "?"}: {Outcome(f)}", null, "Flight", f.CreatedUtc));

        var bids = await db.TenderBids.AsNoTracking().Where(b => b.IsPlayer).ToListAsync(ct);
        if (bids.Count > 0)
        {
            var ids = bids.Select(b => b.TripId).ToList();
            foreach (var t in await db.Trips.AsNoTracking()
                         .Where(t => ids.Contains(t.Id) && t.BidClosesUtc != null
                                     && t.BidClosesUtc <= now && t.BidClosesUtc >= since).ToListAsync(ct))
            {
                var bid = bids.First(b => b.TripId == t.Id);
                events.Add(new ActivityItem(t.BidClosesUtc!.Value, bid.Won ? "tender-won" : "tender-lost",
                    bid.Won
                        ? $"Won the tender: {Itinerary.Route(t, " → ")} for {t.ClientName}"
                        : $"Lost the tender for {t.ClientName} ({Itinerary.Route(t, " → ")})",
                    bid.Won ? t.Price : null, "Tenders", t.BidClosesUtc!.Value));
            }
        }

        foreach (var o in await db.EmptyLegOffers.AsNoTracking()
                     .Where(o => o.ClosedUtc != null && o.ClosedUtc >= since && o.Status != EmptyLegStatus.Offered)
                     .OrderByDescending(o => o.ClosedUtc).Take(max).ToListAsync(ct))
            events.Add(new ActivityItem(o.ClosedUtc!.Value,
                o.Status == EmptyLegStatus.Sold ? "empty-leg-sold" : "empty-leg-expired",
                o.Status == EmptyLegStatus.Sold
                    ? $"Empty leg {o.FromIcao} → {o.ToIcao} sold for {Usd.Text(o.Price)}"
                    : $"Empty leg {o.FromIcao} → {o.ToIcao} found no buyer",
                o.Status == EmptyLegStatus.Sold ? o.Price : null, "Trip", o.ClosedUtc!.Value));

        // A collected loyalty card is a milestone, not money; it goes into the same log as
        // everything else above.
        foreach (var card in await db.ClientRelations.AsNoTracking()
                     .Where(r => r.CardCollectedUtc != null && r.CardCollectedUtc >= since)
                     .Join(db.Clients.AsNoTracking(), r => r.ClientId, c => c.Id, (r, c) => new { r.CardCollectedUtc, r.CardWords, c.Name })
                     .OrderByDescending(x => x.CardCollectedUtc).Take(max).ToListAsync(ct))
            events.Add(new ActivityItem(card.CardCollectedUtc!.Value, "loyal-client",
                LoyalWords.Line(card.Name,
                    card.CardWords ?? "We'll reach you next time we need a flight. Phenomenal quality service."),
                null, "Clients", card.CardCollectedUtc!.Value));

        return events.OrderByDescending(i => i.WhenUtc).Take(max).ToList();
    }

    /// <summary>Events that happened after <paramref name="sinceUtc"/> (clamped to the same 60-day window
    /// <see cref="RecentAsync"/> uses). The caller holds a last-seen timestamp, so this is what lets it show
    /// "N new since you last looked" without the read model inventing a seen-set.</summary>
    public async Task<int> CountSinceAsync(DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = _clock.GetUtcNow().UtcDateTime;
        var window = now - Window;
        var from = window > sinceUtc ? window : sinceUtc;
        // Same five sources, counted rather than shown; each family gets its own range count.
        var n = await db.LedgerEntries.CountAsync(e => e.CreatedUtc > sinceUtc && e.OccurredUtc >= window
                                                      && e.Category != LedgerCategory.CrewPay && e.Category != LedgerCategory.Penalty, ct)
              + await db.FlightLogs.CountAsync(f => f.CreatedUtc > from, ct)
              + await db.Trips.CountAsync(t => t.BidClosesUtc != null && t.BidClosesUtc > from
                                              && t.BidClosesUtc <= now
                                              && db.TenderBids.Any(b => b.TripId == t.Id && b.IsPlayer), ct)
              + await db.EmptyLegOffers.CountAsync(o => o.ClosedUtc != null && o.ClosedUtc > from
                                                        && o.Status != EmptyLegStatus.Offered, ct)
              + await db.ClientRelations.CountAsync(r => r.CardCollectedUtc != null && r.CardCollectedUtc > from, ct);
        return Math.Min(n, MaxNew);
    }

    private static readonly TimeSpan Window = TimeSpan.FromDays(60);

    private static string Outcome(FlightLog f) =>
        $"{(f.IsSynthetic ? "synthetic, " : "")}{(f.Outcome == FlightOutcome.Valid
            ? "valid" + (f.TouchdownVerticalSpeedFpm is { } v ? $", touchdown {v:N0} fpm" : "")
            : f.Outcome.ToString().ToLowerInvariant() + (f.VoidReason != null ? ": " + f.VoidReason : ""))}";
}
