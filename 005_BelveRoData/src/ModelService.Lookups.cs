/*
 * Checks whether a sender may submit another aircraft model, turns submission rows into display
 * lines with a count of distinct companies per model, and ranks aircraft types flown under one
 * simulator title. Each method loads only the columns it needs and groups and counts in memory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.ModelScans;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    public async Task<string?> CheckSendLimitsAsync(SaveDbContext db, Guid companyId, Guid? accountId, string key, CancellationToken ct)
    {
        // One query loads the sender's rows, and the three checks below run in order on that list,
        // so only the first failing rule's message is returned.
        var live = await Senders(db, companyId, accountId).Select(s => new { s.ModelKey, s.Status, s.CreatedUtc }).ToListAsync(ct);
        if (live.Any(s => s.ModelKey == key)) return "You've sent this model already: it waits for review.";
        if (live.Count(s => s.Status == ModelSubmissionStatus.Open) >= _options.MaxOpenPerCompany) return $"You have {_options.MaxOpenPerCompany} models waiting for review; send another once one is answered.";
        // Rows created within seven days of Now count toward the weekly limit, and a null result
        // means every check passed.
        if (live.Count(s => s.CreatedUtc >= Now.AddDays(-7)) >= _options.MaxPerWeek) return $"You've sent {_options.MaxPerWeek} models this week; send another next week.";
        return null;
    }

    public async Task<IReadOnlyList<ModelSubmissionLine>> MapAsync(SaveDbContext db, IReadOnlyList<ModelSubmission> rows, CancellationToken ct)
    {
        if (rows.Count == 0) return Array.Empty<ModelSubmissionLine>();
        // a row's root is the submission it duplicates, or itself when it duplicates none
        var ids = rows.Select(r => r.DuplicateOfId ?? r.Id).Distinct().ToList();
        // Loads each root and every row that duplicates it, so a root sent by company X and
        // duplicated by X and Y counts 2 companies.
        var pairs = await db.ModelSubmissions.AsNoTracking()
            .Where(s => ids.Contains(s.Id) || (s.DuplicateOfId != null && ids.Contains(s.DuplicateOfId.Value)))
            .Select(s => new { Root = s.DuplicateOfId ?? s.Id, s.CompanyId }).ToListAsync(ct);
        // per root: how many distinct companies sent that model
        var seen = pairs.GroupBy(x => x.Root).ToDictionary(g => g.Key, g => g.Select(x => x.CompanyId).Distinct().Count());
        return [.. rows.Select(new SubmissionLinesScope { ids = ids, seen = seen, service = this }.Line)];
    }

    public async Task<List<(string Type, int Flights, int Companies)>> LoggedTypesOfTitleAsync(SaveDbContext db, string title, CancellationToken ct)
    {
        var since = Now.AddDays(-_options.SeenInFlightsDays);
        var normal = BelveRo.Core.ModelScans.ModelIdentity.NormalTitle(title);
        // Ignoring the Company filter counts flights from every company, and the stored title is
        // lowercased and trimmed before it is compared.
        var rows = await db.FlightLogs.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(f => f.BlockOutUtc >= since && f.SimAircraftTitle != null && f.SimAircraftTitle.ToLower().Trim() == normal && f.AircraftTypeName != null)
            .Select(f => new { f.AircraftTypeName, f.CompanyId }).ToListAsync(ct);
        // Types with equal flight counts are ordered by ordinal type name, so the ranking is
        // stable.
        return rows.GroupBy(f => f.AircraftTypeName!).Select(g => (Type: g.Key, Flights: g.Count(), Companies: g.Select(f => f.CompanyId).Distinct().Count()))
            .OrderByDescending(x => x.Flights).ThenBy(x => x.Type, StringComparer.Ordinal).ToList();
    }
}
