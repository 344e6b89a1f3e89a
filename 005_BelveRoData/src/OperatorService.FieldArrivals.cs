/*
 * Gathers the arrivals expected at one field from now up to a cutoff, drawn from two sources. Open
 * trips are loaded with their operators' base handlers, each itinerary is walked, and every leg
 * ending at the field whose landing time falls in the window is kept. Then scheduled or airborne
 * legs of booked or in-progress trips into the field are read, sandbox companies are skipped, and
 * each landing time is estimated. Both kinds go into one list carrying a handler id and, for
 * company legs only, the company id.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Market;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Inbound arrivals of the NPC charter fleet at the player's corporate base, for
/// the service market's NPC arrivals stream.
/// </summary>
public sealed partial class OperatorService : IOperatorService
{
    private async Task<IReadOnlyList<FieldArrival>> FieldArrivalsAsync(
        DateTime through, string to, DateTime now, IReadOnlyList<(string Fbo, double Share)> shares,
        CancellationToken ct)
    {
        // Midnight two days before today, e.g. now 15:00 on day 10 gives day 8 00:00; trips whose
        // departure window opened earlier are never considered.
        var since = now.Date.AddDays(-2);
        var arrivals = new List<FieldArrival>();

        // Every query below shares this context, which is disposed when the method returns.
        await using var ctx = await saveFactory.CreateDbContextAsync(ct);

        // Projected rather than materialised, and in two queries rather than one —
        // Company has a computed JSON column, so any trip query that eagerly loads
        // a company trips EF's exclusion guard.
        var trips = await ctx.Trips.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(t => t.Status == TripStatus.Open
                     && t.DepartureWindowStartUtc >= since && t.DepartureWindowStartUtc < through
                     && (t.DestinationIcao == to || t.ItineraryJson != null))
            .Select(t => new
            {
                t.Id, t.OriginIcao, t.DestinationIcao, t.DepartureWindowStartUtc,
                t.DepartureWindowEndUtc, t.DistanceNm, t.EstimatedBlockHours, t.Price,
                t.StandbyAmount, t.ItineraryJson, t.DeadlineUtc, t.OperatorId
            })
            .ToListAsync(ct);

        // Rebuilds a Trip from only the projected columns, so the itinerary and timing helpers can
        // run on it, and pairs it with its nullable operator id.
        var tripOfLeg = trips.Select(t => (
            Trip: new Trip
            {
                Id = t.Id, OriginIcao = t.OriginIcao, DestinationIcao = t.DestinationIcao,
                DepartureWindowStartUtc = t.DepartureWindowStartUtc,
                DepartureWindowEndUtc = t.DepartureWindowEndUtc,
                DistanceNm = t.DistanceNm, EstimatedBlockHours = t.EstimatedBlockHours,
                Price = t.Price, StandbyAmount = t.StandbyAmount,
                ItineraryJson = t.ItineraryJson, DeadlineUtc = t.DeadlineUtc
            },
            Operator: (Guid?)t.OperatorId)).ToList();

        // OfType drops null operator ids; when none remain, the operator query is skipped and the
        // lookup stays empty.
        var operatorIds = tripOfLeg.Select(t => t.Operator).OfType<Guid>().Distinct().ToList();
        // Only operators with a base handler and no fold date enter the lookup.
        var ids = operatorIds.Count == 0 ? new()
            : await ctx.Operators.AsNoTracking()
                .Where(o => operatorIds.Contains(o.Id) && o.BaseFboId != null && o.FoldedUtc == null)
                .Select(o => new { o.Id, o.HomeIcao, o.BaseFboId })
                .ToDictionaryAsync(o => o.Id, ct);

        // NPC trips landing at the field, leg by leg.
        foreach (var (trip, op) in tripOfLeg)
        {
            var itinerary = Itinerary.Of(trip);
            // With no operator, or one left out of the lookup, baseFbo stays null for NpcFbo.
            var baseFbo = op is { } operatorId && ids.TryGetValue(operatorId, out var o)
                ? FboBasing.ArrivalFboId(o.BaseFboId, o.HomeIcao, to)
                : null;

            // The leg index goes to both Times and NpcFbo, so a trip stopping at the field twice
            // yields two arrivals.
            for (var i = 0; i < itinerary.Count; i++)
            {
                // Any trip with an itinerary was fetched because an intermediate stop may be the
                // field; legs are matched here, ignoring case.
                if (!string.Equals(itinerary[i].ToIcao, to, StringComparison.OrdinalIgnoreCase))
                    continue;

                var (_, landUtc) = LiveFlights.Times(trip, itinerary[i], i);
                // Half-open window: a landing exactly at through is excluded, one exactly at now
                // is kept.
                if (landUtc >= now && landUtc < through)
                    arrivals.Add(new FieldArrival(FboArrivalRules.NpcFbo(shares, trip.Id, i, baseFbo), landUtc, null));
            }
        }

        // Sandbox companies' legs are excluded so a test company can't
        // manufacture arrivals inside its own sandbox.
        var sandboxes = await ctx.Companies.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(c => c.IsSandbox).Select(c => c.Id).ToListAsync(ct);

        // Charter legs into the player's corporate base.
        var legs = await ctx.TripLegs.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(l => l.ToIcao == to && l.ArrivalFboId != null
                        && (l.Status == LegStatus.Pending || l.Status == LegStatus.Dispatched)
                        && !sandboxes.Contains(l.CompanyId))
            .Join(ctx.Trips.IgnoreQueryFilters(["Company"])
                    .Where(t => (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)
                             && t.DepartureWindowStartUtc < through),
                l => l.TripId, t => t.Id,
                (l, t) => new
                {
                    l.CompanyId, l.ArrivalFboId, l.BlockOutUtc, l.OfpPlannedBlockMinutes, l.Stop,
                    t.Id, t.OriginIcao, t.DestinationIcao, t.DepartureWindowStartUtc,
                    t.DepartureWindowEndUtc, t.DistanceNm, t.EstimatedBlockHours, t.Price,
                    t.StandbyAmount, t.ItineraryJson
                })
            .ToListAsync(ct);

        foreach (var l in legs)
        {
            var t = new Trip
            {
                Id = l.Id, OriginIcao = l.OriginIcao, DestinationIcao = l.DestinationIcao,
                DepartureWindowStartUtc = l.DepartureWindowStartUtc,
                DepartureWindowEndUtc = l.DepartureWindowEndUtc, DistanceNm = l.DistanceNm,
                EstimatedBlockHours = l.EstimatedBlockHours, Price = l.Price,
                StandbyAmount = l.StandbyAmount, ItineraryJson = l.ItineraryJson
            };
            // With a block-out time, eta is block-out plus planned minutes (missing plan counts as
            // 0), e.g. 10:00 + 95 gives 11:35. Otherwise Stop, defaulting to 1, picks the 1-based
            // itinerary leg, and eta is its window start plus its block hours; an index outside
            // the itinerary yields default(DateTime).
            var eta = l.BlockOutUtc is { } o
                ? o.AddMinutes(l.OfpPlannedBlockMinutes ?? 0)
                : Itinerary.Of(t).ElementAtOrDefault((l.Stop ?? 1) - 1)?.WindowStartUtc
                    .AddHours(Itinerary.Of(t).ElementAt((l.Stop ?? 1) - 1).BlockHours) ?? default;
            // A default eta lies before now, so such legs never pass this check.
            if (eta >= now && eta < through)
                arrivals.Add(new FieldArrival(l.ArrivalFboId, eta, l.CompanyId));
        }

        // Operator-trip arrivals come first, then company legs, neither sorted nor deduplicated.
        return arrivals;
    }
}
