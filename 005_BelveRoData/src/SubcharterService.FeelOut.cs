/*
 * Finds and prices sub-charter offers for a client trip. It first works out the miss and
 * cancellation fees. Then it checks the server switch, the trip's blockers and the weekly limit.
 * Airport coordinates come from a separate world database. Nearby fleets and their holds go to
 * OperatorCapacity, which picks the idle aircraft that fit. Each of those is quoted using relation
 * standing and a positioning distance, and the offers are ranked cheapest first and capped at
 * MaxOffers. Cabin and nervous-flyer warnings are added last, and offers return paired with their
 * idle aircraft.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;
using BelveRo.Core.Tracking;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class SubcharterService : ISubcharterService
{
    public async Task<(SubcharterTerms Terms, IReadOnlyList<(SubcharterOffer Offer, IdleAircraft Idle)> Found)> FeelOutAsync(
        SaveDbContext db, Trip trip, DateTime now, bool guarantee, CancellationToken ct)
    {
        var route = Itinerary.Route(trip, " → ");
        // Clamped at zero, so a trip past its departure gets the cancellation percent for zero
        // hours left.
        var hours = Math.Max(0, (TripRules.DepartsUtc(trip) - now).TotalHours);
        var price = trip.IsOwnerTrip ? trip.MarketPrice : trip.Price;
        // Rounds to whole units, halves away from zero; for example, a price of 10,000 at 15
        // percent gives 1,500.
        var missFee = Math.Round(price * TripRules.MissFeePercent(_economy) / 100m, 0, MidpointRounding.AwayFromZero);
        var cancelFee = Math.Round(price * TripRules.CancellationFeePercent(hours, _economy.Penalties) / 100m, 0, MidpointRounding.AwayFromZero);
        var missCost = $"{Usd.Text(missFee)}, 30 loyalty and 12 reputation";
        var cancelCost = cancelFee > 0 ? Usd.Text(cancelFee) : "nothing";

        // Both fee texts are already built here, but these early exits pass only a reason with no
        // offers.
        if (!_options.Enabled) return (Terms("Sub-charters are off on this server.", [], null), []);
        var blocker = Subcharters.Blocker(trip, now, _options);
        if (blocker is not null) return (Terms(blocker, [], null), []);

        var weekAgo = now.AddDays(-7);
        // Counts this company's sub-charters confirmed in the last seven days, leaving out Failed
        // ones.
        var thisWeek = await db.Subcharters.CountAsync(s => s.CompanyId == trip.CompanyId && s.ConfirmedUtc >= weekAgo
            && s.Status != SubcharterStatus.Failed, ct);
        // A guarantee skips only the weekly limit; the blocker above still applies.
        if (!guarantee && Subcharters.WeeklyBlocker(thisWeek, _options) is { } limit)
            return (Terms(limit, [], null), []);

        var legs = Itinerary.Of(trip);
        // Each leg's departure plus the last arrival, deduplicated; this expects the trip to have
        // at least one leg.
        var stops = legs.Select(l => l.FromIcao).Append(legs[legs.Count - 1].ToIcao)
            .Distinct().ToList();
        Dictionary<string, (double Lat, double Lon)> at;
        await using (var w = await _worldFactory.CreateDbContextAsync(ct))
            at = await w.Airports.AsNoTracking().Where(a => stops.Contains(a.Icao))
                .ToDictionaryAsync(a => a.Icao, a => (a.Latitude, a.Longitude), ct);
        // Without origin coordinates there is no centre for the fleet search.
        if (!at.TryGetValue(trip.OriginIcao, out var home)) return (Terms("The client's airport isn't in the world's list.", [], null), []);

        List<FleetAircraftAt> fleet;
        await using (var w = await _worldFactory.CreateDbContextAsync(ct))
            fleet = await OperatorHolds.FleetNearAsync(db, w, home.Lat, home.Lon, _options.SearchNm, ct);
        var holds = await OperatorHolds.ReadAsync(db, now, fleet, _options, ct);
        // The aircraft must be free from MinLeadHours before departure until two hours after the
        // trip ends. It needs at least one seat and must have range for the longest leg.
        var need = new CapacityNeed(trip.OriginIcao, home.Lat, home.Lon,
            TripRules.DepartsUtc(trip).AddHours(-_options.MinLeadHours), Itinerary.EndsUtc(trip).AddHours(2),
            Math.Max(1, trip.Pax), trip.MinClass, legs.Max(l => l.DistanceNm), _options.SearchNm);
        var idle = OperatorCapacity.Find(need, fleet, holds, now, _charters.Freelance, _charters.RangeDistanceFactor);
        if (idle.Count == 0)
            return (Terms(null, [], "No operator nearby has a free aircraft that fits and can be there in time."), []);

        // Adds operator home coordinates; TryAdd keeps any stop entry already loaded for the same
        // code.
        var homes = idle.Select(i => i.Operator.HomeIcao).Where(h => h.Length > 0).Distinct().ToList();
        await using (var w = await _worldFactory.CreateDbContextAsync(ct))
        {
            var others = await w.Airports.AsNoTracking().Where(a => homes.Contains(a.Icao))
                .Select(a => new { a.Icao, a.Latitude, a.Longitude }).ToListAsync(ct);
            foreach (var o in others) at.TryAdd(o.Icao, (o.Latitude, o.Longitude));
        }
        // Falls back to the origin's coordinates if the final arrival airport wasn't found.
        var final = at.GetValueOrDefault(legs[legs.Count - 1].ToIcao, home);

        // Without a relations service or a company, every operator counts as Ordinary.
        var rels = _standings is not null && trip.CompanyId is { } co
            ? await _standings.ForCompanyAsync(db, co, now, ct)
            : new Dictionary<Guid, RelationView>();
        var offers = new List<(SubcharterOffer Offer, IdleAircraft Idle)>();
        foreach (var i in idle)
        {
            // Distance from where the trip ends to the operator's home, or zero if that home has
            // no coordinates.
            var positioning = at.TryGetValue(i.Operator.HomeIcao, out var h) ? GeoMath.DistanceNm(final.Lat, final.Lon, h.Lat, h.Lon) : 0;
            var standing = rels.GetValueOrDefault(i.Operator.Id)?.Standing ?? RelationStanding.Neutral;
            var quote = Subcharters.Quote(trip, i, positioning, now,
                _economy, _operators, _options, standing);
            var style = Rivals.StyleOf(i.Operator.Id, _operators.Rivals);
            // The margin is the client price minus the quote. Warnings start empty and are filled
            // in after ranking. The standing label is null for Ordinary.
            offers.Add((new SubcharterOffer(i.Operator.Id, i.Operator.Name, Style(style), i.Aircraft.Id,
                i.Aircraft.Registration, i.Type.JetCardName, i.Aircraft.LocationIcao, i.PositioningNm,
                i.AtUtc, i.ClassUp(trip.MinClass), Subcharters.Punctuality(style, _operators.Rivals), quote, trip.Price - quote, [],
                standing == RelationStanding.Neutral ? null : standing.ToString(),
                OperatorRelations.QuoteWords(standing, _operators.Relations)), i));
        }

        // Cheapest first; ties go to whichever aircraft can be at the origin first.
        offers = offers.OrderBy(f => f.Offer.Quote).ThenBy(f => f.Offer.AtOriginUtc).Take(Math.Max(1, _options.MaxOffers)).ToList();

        // Results come back in the same order as offers, so found[i] matches offers[i].
        var found = await CabinResultsAsync(db, trip,
            offers.Select(f => (f.Idle.Operator.Id, f.Idle.Type, f.Idle.Aircraft.Registration)).ToList(), ct);
        for (var i = 0; i < offers.Count; i++)
        {
            var (offer, idle2) = offers[i];
            var op = Rivals.StyleOf(idle2.Operator.Id, _operators.Rivals);
            var warn = Subcharters.CabinWarnings(found[i].Requests, trip.IsWorkingFlight).ToList();
            if (op == OperatorStyle.Budget && Nervous(trip))
                warn.Add($"A nervous flyer: a budget operator costs {-_options.NervousBudgetLoyalty:0.#} loyalty.");
            // The with-expression swaps in the warnings and keeps the idle aircraft paired.
            offers[i] = (offer with { Warnings = warn }, idle2);
        }
        return (Terms(null, offers.Select(f => f.Offer).ToList(), null), offers);

        // The trip's terms with its fees, and a reason when no offer can be had.
        SubcharterTerms Terms(string? blocker, IReadOnlyList<SubcharterOffer> found, string? note) =>
            new(trip.Id, route, blocker!, price, missFee, missCost, cancelFee, cancelCost, found, note);
    }
}
