/*
 * Reads recent flight logs from every company, groups them in memory by normalized title and
 * summarizes each group, flagging titles found among non-NotType title aliases.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    public async Task<IReadOnlyList<SeenModelRow>> SeenInFlightsAsync(
        CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var since = Now.AddDays(-_options.SeenInFlightsDays);
        // Lifting the "Company" filter lets flights of all companies count; null or empty titles
        // are dropped in the query.
        var rows = await db.FlightLogs.IgnoreQueryFilters(["Company"])
            .AsNoTracking().Where(f => f.BlockOutUtc >= since &&
            f.SimAircraftTitle != null && f.SimAircraftTitle != "").Select(
            f => new { Title = f.SimAircraftTitle, f.CompanyId, f.AircraftTypeName,
                f.BlockOutUtc }).ToListAsync(ct);
        // Matched ordinally against normalized titles, so an alias counts only if stored in that
        // form.
        var titles = _catalog.Aliases.Where(a => a != null && a.By ==
            ModelMatchBy.Title && !a.NotType).Select(a => a.Value)
            .ToHashSet(StringComparer.Ordinal);
        // False sorts before true, so unmatched models lead; the shown title is the group's first
        // raw title, and tied aircraft types keep the first seen.
        return [.. rows.GroupBy(f => ModelIdentity.NormalTitle(f.Title)).Select(g =>
            new SeenModelRow(
                g.First().Title,
                g.Count(),
                g.Select(f => f.CompanyId).Distinct().Count(),
                g.Select(f => f.AircraftTypeName).Where(s => !string.IsNullOrWhiteSpace(s))
                    .GroupBy(s => s, StringComparer.OrdinalIgnoreCase).OrderByDescending(h => h.Count())
                    .Select(h => h.Key).FirstOrDefault(),
                g.Max(f => f.BlockOutUtc) ?? default,
                titles.Contains(ModelIdentity.NormalTitle(g.First().Title)))).OrderBy(r => r.Matched)
                .ThenByDescending(r => r.Companies).ThenByDescending(r => r.Flights)
                .Take(200)];
    }
}
