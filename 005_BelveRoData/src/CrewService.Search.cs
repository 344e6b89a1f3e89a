/*
 * Searches the pilots for hire and returns one page of ranked candidates. One query filters by
 * status, availability window and optional region; model fit, distance from the departure point,
 * market pay and the relocation offer are worked out in memory by the CandidateFilter,
 * CandidateRanking and DistanceLimit helpers of CrewService.Helpers.cs. The departure point is settled
 * before distances are measured, because each distance is taken from it.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    /// <summary>
    /// Builds the result in order: departure point, database filter, fit, distance, sort, then
    /// page. Pay is worked out for every filtered row only when sorting by pay.
    /// </summary>
    public async Task<CrewSearchResult> SearchCandidatesAsync(CrewSearch search, CancellationToken ct = default)
    {
        var now = Now;
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(ct);
        var active = (await FleetQueries.ActiveAircraftAsync(db, ct))?.LocationIcao;
        // The departure is the place asked for, else the active aircraft's, the player's, or the
        // home base.
        var from = search.NearIcao?.Trim().ToUpperInvariant() is { Length: > 0 } n
            ? n
            : active ?? company?.PilotLocationIcao ?? company?.HomeBaseIcao;
        var info = search.TypeName is { Length: > 0 } ? _pilots.InfoFor(search.TypeName) : null;
        // A type the catalogue doesn't know ranks nobody.
        if (search.TypeName is { Length: > 0 } && info is null)
            return new CrewSearchResult([], 0, 0, PageSize, from, NearNm);

        var query = db.Crew.AsNoTracking()
            .Where(c => c.Status == CrewStatus.Candidate && c.AvailableUntilUtc > now);
        if (search.Where == CrewSearchWhere.Region && search.RegionId is { Length: > 0 } region)
            query = query.Where(c => c.RegionId == region);
        var crew = await query.ToListAsync(ct);
        var types = await TypesAsync(db, ct);

        var filter = new CandidateFilter { search = search, service = this };
        var ranking = new CandidateRanking
        {
            from = from, info = info!, now = now, filter = filter, role = search.Role.GetValueOrDefault(),
            types = types, fromRegion = from is null ? null : RegionOf(from),
        };
        // Without a type every candidate counts as rated.
        var fit = info is null
            ? crew.Select(c => (c, (ModelFit.Rated, ""))).ToList()
            : crew.Select(ranking.Rate).Where(filter.Fits).ToList();
        ranking.at = await GetPositionsAsync(fit.Select(x => x.Item1.LocationIcao).Append(from ?? ""), ct);
        var rows = fit.Select(ranking.WithDistance).ToList();
        // A missing, zero or negative WithinNm falls back to NearNm.
        if (search.Where == CrewSearchWhere.Near)
            rows = rows.Where(new DistanceLimit { within = search.WithinNm is > 0 ? search.WithinNm.Value : NearNm }.Within).ToList();
        if (search.Sort == CrewSearchSort.Cheapest)
            ranking.pays = rows.ToDictionary(r => r.Item1.Id, ranking.MarketPay);

        // A missing distance sorts last.
        var ranked = search.Sort switch
        {
            CrewSearchSort.Cheapest => rows.OrderBy(ranking.PayKey).ThenBy(r => r.Item3 ?? double.MaxValue),
            CrewSearchSort.MostHours => rows.OrderByDescending(r => r.Item1.TotalHours).ThenBy(r => r.Item3 ?? double.MaxValue),
            CrewSearchSort.BestHandling => rows.OrderByDescending(r => Handling(r.Item1)).ThenBy(ranking.PayKey2),
            _ => rows.OrderBy(r => r.Item3 ?? double.MaxValue).ThenBy(ranking.PayKey3),
        };
        var page = Math.Max(0, search.Page);
        // The relocation target: the active aircraft's place, else the home base.
        if (_crewOptions.Relocation.Enabled)
        {
            ranking.moveTo = active ?? company?.HomeBaseIcao;
            if (ranking.moveTo is { } to) ranking.moveRegion = RegionOf(to) ?? await RegionNearAsync(to, ct);
        }
        // Ordering by Id last keeps the order stable across pages.
        var slice = ranked.ThenBy(r => r.Item1.Id).Skip(page * PageSize).Take(PageSize)
            .Select(ranking.ToMatch).ToList();
        return new CrewSearchResult(slice, rows.Count, page, PageSize, from, NearNm);
    }
}
