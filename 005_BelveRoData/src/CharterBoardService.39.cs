/*
 * Serves the charter board and the list of live flights from the save database. Every read runs
 * with change tracking off and with query filters lifted. The board paths load companies and
 * non-retired planes, add each plane's airport and triage standing, and pass both lists to
 * CharterBoardReader.Build with the current UTC time. The airborne path finds live sub-charters,
 * picks the leg each is flying now, and places the flight between that leg's airports. An operator
 * that is missing or hides its rankings is always shown under a generic name.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Server-side <see cref="ICharterBoardService"/> (ADR 0011): loads companies + their planes in one go
/// and runs the shared <see cref="CharterBoardReader.Build"/>. Smaller subsets of the board (one
/// company's detail page, one company's planes) go through the same reader as the browser does.
/// </summary>
public sealed partial class CharterBoardService(SaveDbContext save) : ICharterBoardService
{
    /// <summary>
    /// Lifting every query filter lets companies and planes of all owners reach the reader.
    /// </summary>
    public async Task<IReadOnlyList<CharterBoardGroup>> GetGroupsAsync(CancellationToken ct = default) =>
        CharterBoardReader.Build(
            await save.Companies.IgnoreQueryFilters().AsNoTracking().ToListAsync(ct),
            await LoadPlanesForAsync(companyId: null, ct),
            DateTime.UtcNow);

    public async Task<Company?> GetCompanyAsync(Guid companyId, CancellationToken ct = default) =>
        await save.Companies.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, ct);

    /// <summary>
    /// Only one company record, with the requested id, goes to the reader, so it yields a single
    /// group whose planes are flattened back into a list.
    /// </summary>
    public async Task<IReadOnlyList<CharterPlane>> GetPlanesAsync(Guid companyId, CancellationToken ct = default) =>
        CharterBoardReader.Build(
            [new Company { Id = companyId, Name = string.Empty, BalanceUsd = 0, ContractingAllowed = true }],
            await LoadPlanesForAsync(companyId, ct),
            DateTime.UtcNow)
        .SelectMany(g => g.Planes).ToList();

    public Task<IReadOnlyList<AirborneFlight>> GetAirborneAsync(CancellationToken ct = default) =>
        LoadAirborneAsync(save, simGeo, DateTime.UtcNow, ct);

    private static async Task<IReadOnlyList<AirborneFlight>> LoadAirborneAsync(
        SaveDbContext save, WorldGeo geo, DateTime now, CancellationToken ct)
    {
        // Only the filter named Company is lifted; any other filters still apply. A sub-charter
        // counts as live when it is scheduled, on a trip or awaiting bid approval, and its last
        // landing is still ahead.
        var live = await save.Subcharters.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(s => s.Status == SubcharterStatus.Scheduled || s.Status == SubcharterStatus.OnTrip
                     || s.Status == SubcharterStatus.AwaitingBidApproval)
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
                TripId: s.TripId, TripName: s.OperatorName,
                FromIcao: leg.FromIcao, ToIcao: leg.ToIcao, Latitude: lat, Longitude: lon,
                Heading: GeoMath.CourseDeg(lat, lon, to.Latitude, to.Longitude),
                Pax: paxByTrip.GetValueOrDefault(s.TripId),
                ArrivesUtc: now < leg.DueUtc ? leg.DueUtc : leg.LandedUtc,
                ScanAllowed: false, CommentaryAnchorId: null,
                Mission: $"On a sub-charter for {operatorName}"));
        }
        return flights;
    }

    private async Task<IReadOnlyList<PlaneRow>> LoadPlanesForAsync(Guid? companyId, CancellationToken ct)
    {
        // Retired planes are excluded here. Filtering by company happens later in memory, so every
        // fleet row is loaded even when only one company is asked for.
        var fleetRows = await save.Fleet.IgnoreQueryFilters().AsNoTracking()
            .Where(f => f.Status != FleetStatus.Retired)
            .Select(f => new { f.Id, f.CompanyId, f.Status, f.Registration, AirportId = (string?)f.AirportId })
            .ToListAsync(ct);

        var standings = await save.CharterStandings.IgnoreQueryFilters().AsNoTracking()
            .Select(s => new { s.FleetId, s.Triage })
            .ToListAsync(ct);
        // ToDictionary throws if two standings share a FleetId. A plane with no standing gets the
        // default triage value.
        var triageByFleetId = standings.ToDictionary(s => s.FleetId, s => s.Triage);

        var airportIds = fleetRows.Select(r => r.AirportId!).Distinct().ToList();
        var airportsById = await save.Airports.IgnoreQueryFilters().AsNoTracking()
            .Where(a => airportIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, ct);

        var filtered = companyId is null ? fleetRows : [.. fleetRows.Where(r => r.CompanyId == companyId)];
        var planes = new List<PlaneRow>(filtered.Count);
        foreach (var row in filtered)
        {
            // An airport id that is not found leaves the ICAO code and airport name null on the
            // row.
            airportsById.TryGetValue(row.AirportId!, out var airport);
            planes.Add(new PlaneRow(
                row.Id, row.CompanyId, row.Registration, row.Status,
                row.AirportId, airport?.Icao, airport?.Name,
                triageByFleetId.GetValueOrDefault(row.Id), null, null, null));
        }
        return planes;
    }
}
