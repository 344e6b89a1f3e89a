/*
 * The board map's sub-charter rows: every live sub-charter of any company, plotted on the leg of
 * its plan that spans now, named for the company it flies for unless that company hides itself.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    private static async Task<IReadOnlyList<AirborneFlight>> SubcharterFlightsAsync(
        SaveDbContext save, WorldGeo geo, DateTime now, CancellationToken ct)
    {
        // Only the filter named Company is lifted; any other filters still apply. A sub-charter
        // counts as live when it is scheduled, on a trip or awaiting bid approval, and its last
        // landing is still ahead.
        var live = await save.Subcharters.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(s => s.Status == SubcharterStatus.Confirmed || s.Status == SubcharterStatus.Flying
                     || s.Status == SubcharterStatus.Positioning)
            .Where(s => s.LastLandsUtc > now)
            .ToListAsync(ct);
        // Returning early skips the company and trip queries entirely.
        if (live.Count == 0)
            return [];

        var companyIds = live.Select(s => s.CompanyId).Distinct().ToList();
        var companies = await save.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => companyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.RankingsHidden })
            .ToDictionaryAsync(c => c.Id, ct);

        var tripIds = live.Select(s => s.TripId).ToList();
        // A trip missing from this lookup gives Pax 0 through GetValueOrDefault further down.
        var paxByTrip = await save.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => tripIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Pax, ct);

        var flights = new List<AirborneFlight>();
        foreach (var s in live)
        {
            var plan = SubcharterService.PlanOf(s);
            // A sub-charter with no plan, or with no leg spanning now, is skipped, and so is one
            // whose airports are not in the geography.
            var leg = plan?.Legs.FirstOrDefault(l => now >= l.DueUtc && now <= l.LandedUtc); // the leg we're on right now
            if (leg is null) continue;
            if (!geo.Airports.TryGetValue(leg.FromIcao, out var from) || !geo.Airports.TryGetValue(leg.ToIcao, out var to)) continue;

            // The fraction of the leg flown is capped at 1, and the divisor is at least one
            // minute. For example, 30 minutes after leaving on a 120-minute leg gives 0.25.
            var progress = Math.Min(1.0, (now - leg.LeavesUtc).TotalMinutes / Math.Max(1, (leg.LandsUtc - leg.DepartsUtc).TotalMinutes));
            var course = GeoMath.CourseDeg(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
            // The origin is moved along the course by that fraction of the DistanceNm distance.
            // Heading is then taken from this new point to the destination.
            var (lat, lon) = GeoMath.Offset(from.Latitude, from.Longitude, course, GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude) * progress);
            // An operator id with no matching company leaves operatorCompany null, which also gets
            // the generic name.
            companies.TryGetValue(s.CompanyId, out var operatorCompany);
            // If the operator has rankings hidden, we show the generic cover story instead of their name.
            var operatorName = operatorCompany is null || operatorCompany.RankingsHidden ? "another company" : operatorCompany.Name;
            flights.Add(new AirborneFlight(
                TripId: s.TripId, Operator: s.OperatorName,
                FromIcao: leg.FromIcao, ToIcao: leg.ToIcao, Lat: lat, Lon: lon,
                HeadingDeg: GeoMath.CourseDeg(lat, lon, to.Latitude, to.Longitude),
                Pax: paxByTrip.GetValueOrDefault(s.TripId),
                LandsUtc: now < leg.DueUtc ? leg.DueUtc : leg.LandedUtc,
                Crew: false, CompanyCode: null,
                Story: $"On a sub-charter for {operatorName}"));
        }
        return flights;
    }
}
