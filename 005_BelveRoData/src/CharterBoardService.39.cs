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
            // A null airport id, or one that is not found, leaves the ICAO code and airport name
            // null on the row.
            var airport = row.AirportId is null ? null : airportsById.GetValueOrDefault(row.AirportId);
            planes.Add(new PlaneRow(
                row.Id, row.CompanyId, row.Registration, row.Status,
                row.AirportId, airport?.Icao, airport?.Name,
                triageByFleetId.GetValueOrDefault(row.Id), null, null, null));
        }
        return planes;
    }
}
