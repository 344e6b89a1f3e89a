/*
 * Books client projects and moves them through their lifecycle, staging every change on the
 * SaveDbContext the caller passes in. StartProjectAsync adds the project and its dates through
 * WriteDatesAsync, which reuses matching open agenda entries. It then may set the client planning
 * toward their earliest own date, and it finds their top company by summed loyalty through
 * MostLoyalAsync, posts news through TellAsync and may offer that company the work.
 * ProjectsDueAsync moves due Planned projects to Underway, then settles projects past their end as
 * lapsed or completed, skipping clients being deleted in this save. BlockHours and
 * ProjectReturnForAsync provide leg durations and return times.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.News;
namespace BelveRo.Data;

/// <summary>
/// The schedule given a personality.  Departures come from a demand model — HOW
/// likely and WHERE a client flies depends on what they are trying to do
/// (<see cref="ClientUse"/>) and on the world around them (<see cref="RouteDemand"/>).  Each
/// starts from someone waiting on the open market, or a client who would rather
/// they go through us — a call wants a contract so the work can be taken to its
/// gigs; a returns client is our own charter.  Without <see cref="ContractOptions"/>
/// (design-time tooling) the pool is the whole board.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// With no profiles loaded this yields an empty map, so lookups simply miss and BlockHours
    /// returns null for every leg.
    /// </summary>
    private IReadOnlyDictionary<AircraftClass, ClassProfile> ProjectProfiles()
        => _projectProfiles ?? new Dictionary<AircraftClass, ClassProfile>();

    /// <summary>Each client's agenda entries from a day back on that were not missed, saved or still pending.</summary>
    private static async Task<Dictionary<Guid, List<ClientAgendaEntry>>> KeptDatesAsync(
        SaveDbContext save, IReadOnlyCollection<Guid> clientIds, DateTime now, CancellationToken ct)
    {
        // The comparison is strict, so an entry starting exactly 24 hours ago is excluded while
        // one from 23 hours ago is kept.
        var from = now.AddDays(-1);
        // Stored rows are joined with entries added to the context but not yet saved; DistinctBy
        // on Id drops any entry present in both. Clients with no matching entries get no key in
        // the result.
        return (await save.ClientAgendaEntries.AsNoTracking()
                .Where(e => clientIds.Contains(e.ClientId) && e.Status != AgendaStatus.Dropped && e.StartUtc > from)
                .ToListAsync(ct))
            .Concat(save.ClientAgendaEntries.Local.Where(e =>
                clientIds.Contains(e.ClientId) && e.Status != AgendaStatus.Dropped && e.StartUtc > from))
            .DistinctBy(e => e.Id)
            .GroupBy(e => e.ClientId)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// Unknown ICAO codes give null rather than a fallback name.
    /// </summary>
    private static string? CityOf(WorldGeo geo, string icao)
        => geo.Airports.TryGetValue(icao, out var a)
            ? FlightStories.CityName(a.Municipality, a.Name, icao) : null;

    /// <summary>The block hours the whole game uses for a leg in a class.</summary>
    private Func<string, string, double?> BlockHours(AircraftClass cls,
        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, WorldGeo geo)
        => (origin, place) =>
        {
            // No estimate is made for a class with no profile or a cruise speed of zero or less.
            if (!profiles.TryGetValue(cls, out var p) || p.CruiseKtas <= 0) return null;
            // Both ends must be in geo.Usable; an airport known only in Airports still gives null.
            if (!geo.Usable.TryGetValue(origin, out var a) || !geo.Usable.TryGetValue(place, out var b)) return null;
            // The distance in nautical miles, the class cruise speed and _economy!.BlockTime are passed
            // to CharterPricing.EstimateBlockHours; the closure reads profiles and geo each time
            // it is called.
            return CharterPricing.EstimateBlockHours(
                Core.Tracking.GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude), p.CruiseKtas, _economy!.BlockTime);
        };

    /// <summary>
    /// Book a client's project: record it and its dates, set the client planning
    /// toward their first date, tell the company they are most loyal to and, if
    /// that loyalty is high enough, offer that company the work.
    /// </summary>
    private async Task StartProjectAsync(SaveDbContext save, Client c, ProjectDraft draft,
        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, WorldGeo geo, DateTime now, CancellationToken ct)
    {
        // The null-forgiving operator means callers must only reach this when _clientLives is set.
        var lives = _clientLives!;
        var p = draft.Project;
        p.CreatedUtc = p.UpdatedUtc = now;
        save.ClientProjects.Add(p);
        // The returned list can hold existing agenda entries in place of the drafts, now tied to
        // this project.
        var dates = await WriteDatesAsync(save, draft.Dates, now, ct);
        save.ClientHistories.Add(new ClientHistory
        {
            ClientId = c.Id, Kind = ClientHistoryKind.ProjectStarted, AtUtc = now,
            Line = ClientProjects.StartedLine(c.Name, p), Data = ProjectData(p),
        });

        // With intents on, a client with no other intent (or only work) starts
        // planning toward the first of their own dates once it is inside the planning window.
        var lead = lives.IntentOn ? dates.Where(d => d.ClientId == c.Id).MinBy(d => d.StartUtc) : null;
        // Only the client's own dates are considered. For example, with PlanningDays 14, a first
        // date 10 days out starts planning now and one 20 days out does not.
        if (lead is not null && (lead.StartUtc - now).TotalDays <= lives.Intent.PlanningDays
            && c.Intent is ClientIntent.Home)
            ClientIntents.Planning(c, lead.Id, lead.PlaceIcao, now, lead.StartUtc);

        // Their most loyal company hears of it, if the loyalty clears the bar.
        var sole = await MostLoyalAsync(save, c.Id, lives.Projects.TellFromLoyalty, ct);
        // No result when the client has no charter history or the top loyalty sum is under
        // TellFromLoyalty.
        if (sole is (var companyId, var loyalty))
        {
            // Set before the news post, so the log line below reports the told company.
            p.ToldCompanyId = companyId;
            // The news key is the project id in N format, a run of hex digits with no hyphens.
            await TellAsync(save, companyId, ClientProjects.TellLine(c.Name, p), $"{p.Id:N}", now, ct);

            // A company trusted enough may be offered the project's work directly.
            if (_contracts?.Enabled == true && loyalty >= _contracts.DirectOfferMinLoyalty)
                await OfferProjectAsync(save, c, p, dates, companyId, c.Name, "their", profiles, geo, now, ct);
        }

        // The Told suffix is empty when no company was told.
        _logger.LogInformation("Client {Client} started a project: {Title}, {Dates} dates from {Start:yyyy-MM-dd} ({Kind}){Told}",
            c.Name, p.Title, p.Dates, p.StartUtc, p.Kind,
            p.ToldCompanyId is { } told ? $", told company {told}" : "");
    }

    /// <summary>Write project legs, folding into any agenda entry the client already has for the same trip, so no leg is ever proposed twice.</summary>
    private static async Task<List<ClientAgendaEntry>> WriteDatesAsync(
        SaveDbContext save, IReadOnlyList<ClientAgendaEntry> drafted, DateTime now, CancellationToken ct)
    {
        var clientIds = drafted.Select(d => d.ClientId).Distinct().ToList();
        // Only drafts tied to an event supply keys; with none, the database is not queried and
        // every draft is added new.
        var keys = drafted.Where(d => d.EventId is not null).Select(d => d.Key).Distinct().ToList();
        // Tracked, not AsNoTracking, because matched entries are changed in place below and those
        // edits must be saved.
        var existing = keys.Count == 0
            ? new List<ClientAgendaEntry>()
            : await save.ClientAgendaEntries
                .Where(e => clientIds.Contains(e.ClientId) && keys.Contains(e.Key)).ToListAsync(ct);

        var returned = new List<ClientAgendaEntry>();
        foreach (var d in drafted)
        {
            // Only Proposed or Scheduled entries are reused; a Done or Missed entry with the same
            // key leaves the draft to be added as a new entry.
            var ex = existing.FirstOrDefault(e => e.ClientId == d.ClientId && e.Key == d.Key
                && e.Status is AgendaStatus.Planned);
            if (ex is not null)
            {
                // Any earlier ProjectId on the entry is overwritten.
                ex.ProjectId = d.ProjectId;   // it is one of ours now
                // Importance only rises: existing 7 with draft 5 stays 7, existing 2 with draft 5
                // becomes 5.
                ex.Importance = Math.Max(ex.Importance, d.Importance);
                ex.UpdatedUtc = now;
                returned.Add(ex);
            }
            else
            {
                // New entries get both timestamps from the same now.
                d.CreatedUtc = d.UpdatedUtc = now;
                save.ClientAgendaEntries.Add(d);
                returned.Add(d);
            }
        }
        return returned;
    }

    /// <summary>The client's most loyal company of record, if one clears the line.</summary>
    private static async Task<(Guid CompanyId, double Loyalty)?> MostLoyalAsync(
        SaveDbContext save, Guid clientId, double atLeast, CancellationToken ct)
    {
        // Loyalty is summed per company across all of the client's charter history, grouped and
        // sorted in the database.
        var agg = await save.ClientRelations.AsNoTracking()
            .Where(h => h.ClientId == clientId)
            .GroupBy(h => h.CompanyId)
            .Select(g => new { CompanyId = g.Key, Score = g.Sum(h => h.Loyalty) })
            .OrderByDescending(g => g.Score)
            .ToListAsync(ct);
        // When two companies have equal sums, the query does not fix which one comes first.
        var top = agg.FirstOrDefault();
        // For example, with atLeast 10, sums of 12 and 8 give (top company, 12); a top sum of 9
        // gives null.
        return top is not null && top.Score >= atLeast ? (top.CompanyId, top.Score) : null;
    }

    // The news category of a client's project.
    private const string ClientProjectKind = "client.project";

    // Projects started, or settled, in one pass at most; the rest wait for the next.
    private const int ProjectsAPass = 200;

    /// <summary>A client's news for a company, under the project category.</summary>
    private async Task TellAsync(SaveDbContext save, Guid companyId, string line, string key, DateTime now, CancellationToken ct)
    {
        // With _newswire null nothing is posted and no error is raised.
        if (_newswire is not null)
            await _newswire.PostAsync(save,
                NewsPost.Company(companyId, ClientProjectKind, line, $"{ClientProjectKind}:{key}") with
                {
                    AtUtc = now,
                    Weight = 30,
                }, ct);
    }

    /// <summary>When the project's next leg of the client's own after this one leaves, the client is back from this one.</summary>
    private async Task<DateTime?> ProjectReturnAsync(SaveDbContext save, string homeIcao, ClientAgendaEntry d,
        Guid projectId, CancellationToken ct)
    {
        // This finds the client's earliest later non-missed leg in the same project, or null for
        // their last leg; it reads only saved rows.
        var next = await save.ClientAgendaEntries.AsNoTracking()
            .Where(e => e.ProjectId == projectId && e.ClientId == d.ClientId && e.StartUtc > d.StartUtc
                && e.Status != AgendaStatus.Dropped)
            .OrderBy(e => e.StartUtc)
            .FirstOrDefaultAsync(ct);
        // A null next leg is passed through for ClientProjects.ReturnUtc to handle.
        return ClientProjects.ReturnUtc(d, next, homeIcao, _clientLives!.Projects);
    }

    /// <summary>When a client is back from a project leg, or null for a leg outside any project.</summary>
    internal async Task<DateTime?> ProjectReturnForAsync(SaveDbContext save, ClientAgendaEntry d, CancellationToken ct)
    {
        // Null when _clientLives is unset or the leg belongs to no project.
        if (_clientLives is null || d.ProjectId is not { } projectId) return null;

        // A tracked client is checked first, so an unsaved home airport is used before the stored
        // one.
        var home = save.Clients.Local.FirstOrDefault(c => c.Id == d.ClientId)?.HomeIcao
            ?? await save.Clients.AsNoTracking()
                .Where(c => c.Id == d.ClientId).Select(c => c.HomeIcao).FirstOrDefaultAsync(ct);
        // An unknown client gives null rather than an error.
        return home is null ? null : await ProjectReturnAsync(save, home, d, projectId, ct);
    }

    /// <summary>Projects whose first date has come start; those in hand and past their end lapse or complete.</summary>
    private async Task ProjectsDueAsync(SaveDbContext save, DateTime now, CancellationToken ct)
    {
        var lives = _clientLives;
        if (lives is null) return;   // no client lives (design-time tooling)

        // Started: their first date has come.  Batched, at most ProjectsAPass projects a pass.
        foreach (var p in await save.ClientProjects
                     .Where(x => x.Status == ProjectStatus.Planned && x.StartUtc <= now)
                     .OrderBy(x => x.StartUtc).ThenBy(x => x.Id).Take(ProjectsAPass).ToListAsync(ct))
        {
            // At most ProjectsAPass projects change per pass, oldest start first with Id breaking
            // ties; the rest wait for later passes. The next query reads stored status, but it
            // accepts both Planned and Underway, so these edits do not change what it finds.
            p.Status = ProjectStatus.Running;
            p.UpdatedUtc = now;
        }

        // Past their end and still in hand: the client's own legs decide whether
        // the project lapsed or was completed.
        foreach (var p in (await save.ClientProjects
                     .Where(p => (p.Status == ProjectStatus.Planned || p.Status == ProjectStatus.Running)
                         && p.EndUtc <= now)
                     .OrderBy(p => p.EndUtc).Take(ProjectsAPass).ToListAsync(ct))
                     .Where(ClientProjects.InHand))
        {
            // The ProjectsAPass limit is applied before the InHand filter, so a pass may settle
            // fewer projects than the limit.
            if (Going(save, p.ClientId)) continue;   // the client is being removed

            // All clients' legs are loaded and tracked, because LapseAsync receives and may change
            // them.
            var legs = await save.ClientAgendaEntries.Where(e => e.ProjectId == p.Id).ToListAsync(ct);
            var ours = legs.Where(e => e.ClientId == p.ClientId).ToList();
            // The second count never falls below the planned date count; for example, Dates 4 with
            // three own legs, one Done, passes 1 and 4. When HalfElsewhere returns true the
            // project lapses, otherwise it completes.
            if (ClientProjects.HalfElsewhere(ours.Count(e => e.Status == AgendaStatus.Contracted),
                    Math.Max(p.Dates, ours.Count), lives.Projects))
                await EndLapsedProjectAsync(save, p, now, legs, ct);
            else
                await CompleteAsync(save, p, now, ct);
        }
    }

    /// <summary>Is the client being deleted in this save?  Then their projects are left alone.</summary>
    private static bool Going(SaveDbContext save, Guid clientId)
        => save.ChangeTracker.Entries<Client>()
            .Any(e => e.Entity.Id == clientId && e.State == EntityState.Deleted);

    /// <summary>They have come home: the project is completed and noted in the client's history.</summary>
    private async Task CompleteAsync(SaveDbContext save, ClientProject p, DateTime now, CancellationToken ct)
    {
        // Completion records no leg details, only the status and a history line.
        p.Status = ProjectStatus.Completed;
        p.UpdatedUtc = now;

        // FirstAsync throws if the client row is missing; ProjectsDueAsync skips clients being
        // deleted in this save before calling here.
        save.ClientHistories.Add(new ClientHistory
        {
            ClientId = p.ClientId, Kind = ClientHistoryKind.ProjectCompleted, AtUtc = now,
            Line = ClientProjects.CompletedLine(
                await save.Clients.Where(c => c.Id == p.ClientId).Select(c => c.Name).FirstAsync(ct), p),
        });
    }
}
