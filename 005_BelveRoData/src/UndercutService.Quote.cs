/*
 * Builds an undercut quote for one trip. It loads the trip and the single company row, records any
 * trip-level blocker, then lists every non-deleted aircraft that has a type, each with its own
 * blockers and a class-up flag. When an aircraft is chosen and nothing blocks the trip, it
 * estimates odds at the given or trip price, turns them into a band and adds floor and overpricing
 * warnings. It flags the trip's operator when that operator is a rival.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class UndercutService : IUndercutService
{
    public async Task<UndercutQuote?> QuoteAsync(Guid tripId, Guid? aircraftId, decimal? price, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // SingleAsync throws unless exactly one company row exists.
        var op = await db.Companies.AsNoTracking().SingleAsync(ct);
        var now = Now;
        var trip = await db.Trips.AsNoTracking().Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // An unknown trip gives null, not a quote.
        if (trip is null)
            return null;
        var warnings = new List<string>();
        var blocker = Undercut.Blocker(trip, now, _options);
        if (blocker is not null)
            warnings.Add(blocker);
        var candidate = Candidate(trip, now);
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type).Where(a => a.DeletedUtc == null)
            .OrderBy(a => a.Registration).ToListAsync(ct);
        var tripClass = await OperatorClassAsync(db, trip, ct);
        var others = new List<UndercutAircraft>();
        foreach (var a in aircraft.Where(a => a.Type is not null))
        {
            // At this point warnings can only hold the trip blocker, so a blocked trip skips the
            // per-aircraft lookups and each aircraft gets an empty list.
            var wx = warnings.Count == 0
                ? await _trips.UndercutBlockersAsync(db, trip, a, op, ct) : [];
            var classUp = a.Type!.Class > tripClass;
            others.Add(new UndercutAircraft(a.Id,
                a.Registration + " · " + a.Type.DisplayName + (classUp ? " (a class up)" : ""),
                classUp, wx));
        }
        string? band = null;
        // No band is given when the trip is blocked, the chosen aircraft is missing or has no
        // type, or the trip has no client.
        if (warnings.Count == 0 && aircraftId is { } id
                && aircraft.FirstOrDefault(a => a.Id == id) is { Type: not null } tipped
                && trip.Client is { } client)
        {
            // With no price given, the trip's own price is used, so the overprice check below
            // cannot fire.
            var aircraftPrice = price ?? trip.Price;
            var priceDollars = Dollars(aircraftPrice);
            var odds = await OddsAsync(db, trip, client, op, tipped.Type,
                tripClass, priceDollars, now, false, ct);
            band = Undercut.Band(odds, _options);
            // The floor and overprice checks are independent, so both warnings can appear
            // together.
            if (priceDollars < candidate.FloorPrice)
                warnings.Add($"Not under {Usd(candidate.FloorPrice)}, "
                    + $"{_options.MinPricePercentOfMarket:0}% of the market.");
            if (priceDollars > trip.Price)
                warnings.Add("An offer can't be over the operator's price.");
        }
        string? poach = null;
        // The poach check is skipped when relations are absent or disabled, or when the trip has
        // no operator.
        if (_standings is { Enabled: true } && trip.OperatorId is { } opKey
            && await _standings.OfAsync(db, op.Id, opKey, now, ct) is { Standing: RelationStanding.Rival })
            poach = BelveRo.Core.Operators.OperatorRelations.PoachWarning(candidate.OperatorName);
        return new UndercutQuote(candidate, others, band, warnings, poach);
    }
}
