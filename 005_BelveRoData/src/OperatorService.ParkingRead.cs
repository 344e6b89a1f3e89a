/*
 * Builds a map from aircraft registration to the ground-handling service where that aircraft is
 * parked at one airport today. It loads the airport's service shares, the base services of active
 * operators and today's accepted trips. It also loads the operator and company aircraft on the
 * ground there. Each source then claims registrations in a fixed order, and because every insert
 * uses TryAdd, the first claim wins: the first trip pass, then the second trip pass, then operator
 * aircraft on the ground, then company aircraft.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Ramp;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class OperatorService : IOperatorService
{
    private async Task<RampParking> ReadParkingAsync(string icao, CancellationToken ct)
    {
        Dictionary<string, string> parked = new(StringComparer.OrdinalIgnoreCase);
        // An empty code returns an empty map before any database work.
        if (icao.Length == 0)
            return new RampParking(icao, parked);
        IReadOnlyList<(string FboId, double Share)> fbos = facilities != null
                                                               ? (await facilities.AirportAsync(icao, ct)).Fbos.Select(f => (f.FboId, f.Share)).ToArray()
                                                               : Array.Empty<(string FboId, double Share)>();
        DateTime now = Now;
        // The cutoff is midnight at the end of today, so with now at 14:00 any trip whose
        // departure window opens before the next midnight qualifies.
        DateTime tomorrow = now.Date.AddDays(1);

        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        // Base services are loaded only when basing is enabled, and only for operators that have
        // not folded and have a base service set.
        Dictionary<Guid, string> based = (facilityOptions?.Basing.Enabled ?? false)
                                                 ? await db.Operators.AsNoTracking()
                                                          .Where(o => o.HomeIcao == icao && o.FoldedUtc == null && o.BaseFboId != null)
                                                          .Select(o => new { o.Id, o.BaseFboId })
                                                          .ToDictionaryAsync(o => o.Id, o => o.BaseFboId!, ct)
                                                 : new Dictionary<Guid, string>();

        // The company filter is lifted so trips of every company count, and the ParksIcao check
        // runs in memory on the loaded rows.
        List<Trip> trips = (await db.Trips.AsNoTracking().IgnoreQueryFilters(["Company"])
                                  .Where(t => t.Status == TripStatus.Accepted && t.DepartureWindowStartUtc < tomorrow &&
                                         (t.OriginIcao == icao || t.DestinationIcao == icao) && t.ItineraryJson != null)
                                  .ToListAsync(ct)).Where(t => Itinerary.Of(t).Any(l => l.FromIcao == icao || l.ToIcao == icao)).ToList();

        // Trips without an assigned aircraft add no id here.
        List<Guid> ids = trips.Select(t => t.OperatorAircraftId).OfType<Guid>().Distinct().ToList();

        List<OperatorAircraft> na = await db.OperatorAircraft.AsNoTracking().Where(a => ids.Contains(a.Id) || a.LocationIcao == icao).ToListAsync(ct);
        // Grouping by id keeps one record per aircraft, so the dictionary build does not fail if a
        // record repeats.
        Dictionary<Guid, OperatorAircraft> byId = na.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());

        // there are tie breakers that need to be run in two passes.
        foreach (bool accepted in new[] { true, false })
            foreach (Trip t in trips)
            {
                // An id with no loaded record leaves this null, so the trip's stored registration
                // is used instead.
                OperatorAircraft? aircraft = t.OperatorAircraftId is Guid id ? byId.GetValueOrDefault(id) : null;
                IReadOnlyList<ItineraryLeg> itin = Itinerary.Of(t);
                for (int i = 0; i < itin.Count; i++)
                {
                    (DateTime dep, DateTime arr) = LiveFlights.Times(t, itin[i], i);
                    (RampWhat, DateTime)? today = OperatorPages.LegToday(icao, itin[i].FromIcao, itin[i].ToIcao, dep, arr, now);
                    // The first pass claims only sold arrivals and departures, using leg i, and
                    // the second claims other ramp events, using the previous leg clamped at 0, so
                    // leg 0 uses 0 and leg 3 uses 2.
                    if (today is { } leg && (leg.Item1 is RampWhat.Due or RampWhat.Leaving) == accepted)
                        parked.TryAdd(aircraft?.Registration ?? t.OperatorAircraftRegistration,
                            FboArrivalRules.NpcFbo(fbos, t.Id, accepted ? i : Math.Max(0, i - 1), Base(aircraft)));
                }
            }

        // general cleanup after the second pass
        foreach (OperatorAircraft a in na.Where(a => string.Equals(a.LocationIcao, icao, StringComparison.OrdinalIgnoreCase)))
            parked.TryAdd(a.Registration, Base(a) ?? FboArrivalRules.NpcFbo(fbos, a.Id, 0, null));

        var owned = await db.OwnedFbos.AsNoTracking().IgnoreQueryFilters(["Company"]).Where(o => o.AirportIcao == icao && o.SoldUtc == null)
                         .Select(o => new { o.CompanyId, o.FboId }).ToListAsync(ct);
        // Sandbox companies' aircraft are left out of the map.
        List<Guid> sandboxes = await db.Companies.AsNoTracking().IgnoreQueryFilters(["Company"]).Where(c => c.IsSandbox).Select(c => c.Id).ToListAsync(ct);
        // Aircraft with a delivery still due are skipped.
        foreach (var a in await db.Aircraft.AsNoTracking().IgnoreQueryFilters(["Company"]).Where(a => a.LocationIcao == icao && a.DeliveryDueUtc == null && !sandboxes.Contains(a.CompanyId))
                                 .Select(a => new { a.Id, a.CompanyId, a.Registration, a.ParkedFboId, a.ParkedAtIcao }).ToListAsync(ct))
        {
            string reg = a.Registration;
            // A recorded parking service counts only if it was recorded at this airport.
            string? own = string.Equals(a.ParkedAtIcao, icao, StringComparison.OrdinalIgnoreCase) ? a.ParkedFboId : null;
            // Otherwise the company's first owned, unsold service here is used, and then a default
            // chosen from the shares by aircraft id.
            own ??= owned.FirstOrDefault(o => o.CompanyId == a.CompanyId)?.FboId ?? FboArrivalRules.NpcFbo(fbos, a.Id, 0, null);
            parked.TryAdd(reg, own);
        }

        return new RampParking(icao, parked);

        // A base service applies only when the aircraft's home is this airport and its operator
        // appears in the based map.
        string? Base(OperatorAircraft? a) => a is not null && based.TryGetValue(a.OperatorId, out var b) ? b : null;
    }
}
