/*
 * Handles client projects that fall through, firms opening offices, and choosing a reacting
 * operator for a load, all through one tracked SaveDbContext that the caller saves afterwards. The
 * lapse paths pick a client's open projects (Planning or Green) and hand each one to LapseAsync.
 * Offered jobs that no one has taken leave the board in two ways: tracked ones are detached, and
 * stored flight tenders are deleted in the database at once. Messages to companies go through
 * TellAfterSave, so they are only sent once the save has happened. For a load, the covering
 * reaction is the first match in a list ordered by start, and its operator takes the load only if
 * it can fly it; a take factor then applies, never below 1.0.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>The office is open: the firm's office list grows by the project's place, each of its clients
    /// hears it once, its card holders are told, and the office is posted to the firm's accounts.</summary>
    private async Task OfficeOpenedAsync(SaveDbContext save, ClientProject p, Guid firmId, DateTime now, CancellationToken ct)
    {
        // When no firm has this id, the method returns before adding any history, message or
        // office post.
        if (await save.Firms.FirstOrDefaultAsync(f => f.Id == firmId, ct) is not { } firm)
            return;
        // The check ignores case, so an ICAO that is already listed is not added again. Offices is
        // a comma-joined string: "" becomes "EGLL", and "EGLL" becomes "EGLL,LFPG".
        if (!firm.OfficeList.Contains(p.PlaceIcao, StringComparer.OrdinalIgnoreCase))
            firm.Offices = firm.Offices.Length == 0 ? p.PlaceIcao : $"{firm.Offices},{p.PlaceIcao}";
        var line = Firms.OfficeLine(firm.Name, p.PlaceName, p.PlaceIcao);
        // These client ids are used twice: for history entries and for finding card holders.
        var shops = await save.Clients.AsNoTracking().Where(c => c.FirmId == firm.Id).Select(c => c.Id).ToListAsync(ct);
        // Clients for which Going returns true get no history entry. They still count when card
        // holders are looked up below.
        foreach (var id in shops.Where(id => !Going(save, id)))
            save.ClientHistories.Add(new ClientHistory
            {
                ClientId = id, Kind = ClientHistoryKind.FirmOffice, AtUtc = now, Line = line,
                Data = JsonSerializer.Serialize(new { firm = firm.Id, icao = p.PlaceIcao, project = p.Id }),
            });
        // CardHoldersAsync returns distinct company ids, so each holder is told once, and only
        // after the save.
        foreach (var holder in await CardHoldersAsync(save, shops, ct)) TellAfterSave(holder, line, now);
        // This is overwritten with the newest office even when the ICAO was already in the list.
        firm.ShuttleOfficeIcao = p.PlaceIcao;
        await FirmAccountStore.PostOfficeAsync(save, _newswire, firm, p.PlaceName, p.PlaceIcao, _accounts, now, ct);
        _logger.LogInformation("Firm {Firm}: {Line}", firm.Name, line);
    }

    /// <summary>The companies carrying a card for any of these clients.</summary>
    private static async Task<List<Guid>> CardHoldersAsync(SaveDbContext save, IReadOnlyCollection<Guid> clientIds, CancellationToken ct)
        => clientIds.Count == 0
            ? []
            : await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(r => clientIds.Contains(r.ClientId) && r.CardCollectedUtc != null && !r.IsDormant)
                .Select(r => r.CompanyId).Distinct().ToListAsync(ct);

    /// <summary>A client's life has changed: their open projects lapse; on retirement only those that
    /// lapse on it.</summary>
    private async Task LapseForLifeAsync(SaveDbContext save, Client c, ClientHistoryKind change, DateTime now, CancellationToken ct)
    {
        var o = _clientLives.Projects;
        // These projects are loaded with tracking so that changes made by LapseAsync are saved
        // with the context.
        var mine = await save.ClientProjects.Where(x => x.ClientId == c.Id && (x.Status == ProjectStatus.Planned || x.Status == ProjectStatus.Running)).ToListAsync(ct);
        // Any change other than Retired lapses every open project. Retired lapses only those that
        // LapsesOnRetirement accepts. No agenda entries are passed in.
        foreach (var p in mine)
            if (change != ClientHistoryKind.Retirement || ClientProjects.LapsesOnRetirement(p, o))
                await EndLapsedProjectAsync(save, p, now, null, ct);
    }

    /// <summary>Lapses those of these open projects whose client has had half of their dates elsewhere.</summary>
    private async Task LapseElsewhereAsync(SaveDbContext save, IReadOnlyList<Guid> projectIds, DateTime now, CancellationToken ct)
    {
        var o = _clientLives.Projects;
        var open = await save.ClientProjects.Where(x => projectIds.Contains(x.Id) && (x.Status == ProjectStatus.Planned || x.Status == ProjectStatus.Running)).ToListAsync(ct);
        foreach (var p in open)
        {
            // Every entry of the project is loaded, including other clients' entries, and the
            // whole list goes to LapseAsync. Only the client's own entries are counted.
            var entries = await save.ClientAgendaEntries.Where(e => e.ProjectId == p.Id).ToListAsync(ct);
            var mine = entries.Where(e => e.ClientId == p.ClientId).ToList();
            // The count used is the larger of the planned Dates and the client's entries. With
            // Dates 4 and two entries, one of them Occurred, the call is HalfElsewhere(1, 4, o).
            if (ClientProjects.HalfElsewhere(mine.Count(e => e.Status == AgendaStatus.FlownElsewhere), Math.Max(p.Dates, mine.Count), o))
                await EndLapsedProjectAsync(save, p, now, entries, ct);
        }
    }

    /// <summary>Takes a lapsed project's offered, untaken jobs off the board: those only tracked so far are
    /// dropped from the tracker, stored flight tenders are deleted.</summary>
    private async Task<HashSet<Guid>> WithdrawJobsAsync(SaveDbContext save, IReadOnlyList<Guid> tripIds, DateTime now, CancellationToken ct)
    {
        var withdrawn = new HashSet<Guid>();
        // With no trip ids, an empty set comes back and no query runs.
        if (tripIds.Count == 0) return withdrawn;
        // ToList takes a copy first, because detaching removes entities from the Local view while
        // it is being walked. Detached trips are neither inserted nor updated by the later save. A
        // stored trip of another tender kind stays tracked, as it stays in the database below.
        foreach (var d in save.Trips.Local.Where(t => tripIds.Contains(t.Id) && t.Status == TripStatus.Open && t.CompanyId == null
                                                      && (t.TenderKind == TenderKind.None || save.Entry(t).State == EntityState.Added)).ToList())
        {
            save.Entry(d).State = EntityState.Detached;
            withdrawn.Add(d.Id);
        }
        // Only stored trips that are Offered, untaken and flight tenders are picked. Stored trips
        // of other tender kinds stay in the database.
        var saved = await save.Trips.AsNoTracking().Where(t => tripIds.Contains(t.Id) && t.Status == TripStatus.Open && t.CompanyId == null
                                                               && t.TenderKind == TenderKind.None)
            .Select(t => t.Id).ToListAsync(ct);
        // ExecuteDeleteAsync runs straight away against the database, outside the change tracker,
        // and does not wait for SaveChanges.
        if (saved.Count > 0)
            await save.Trips.Where(t => saved.Contains(t.Id)).ExecuteDeleteAsync(ct);
        // The set returned holds both the detached ids and the deleted ids.
        withdrawn.UnionWith(saved);
        // A client who had agreed to one of the withdrawn jobs is released from it.
        if (_clientLives?.IntentOn ?? false)
            foreach (var c in save.Clients.Local.Where(c => c.IntentTripId is { } tid && withdrawn.Contains(tid)))
            {
                // Only tracked clients are checked, and only when _clientLives has IntentOn. A client whose
                // intent is anything other than Agreed keeps it.
                if (c.Intent == ClientIntent.Booked) ClientIntents.Released(c, now);
            }
        if (withdrawn.Count > 0)
            _logger.LogInformation("{Count} jobs of a lapsed project withdrawn from the board", withdrawn.Count);
        return withdrawn;
    }

    /// <summary>The client calls off the bookings made for a lapsed project's dropped dates.</summary>
    private async Task CallOffDroppedBookingsAsync(SaveDbContext save, IReadOnlyList<Guid> entryIds, DateTime now, CancellationToken ct)
    {
        // Nothing is called off when there are no entries, or when _clientCancels is null or not Enabled.
        if (entryIds.Count == 0 || _clientCancels is not { Enabled: true }) return;
        // The Company query filter is ignored, so bookings of every company tied to these entries
        // are queued. The return value is the number queued.
        var queued = await TripService.QueueClientCancelsAsync(save, save.Trips.IgnoreQueryFilters(["Company"])
            .Where(t => t.AgendaEntryId != null && entryIds.Contains(t.AgendaEntryId.Value)), "dropped-date", now, ct);
        if (queued > 0) _logger.LogInformation("{Count} bookings of a lapsed project's dates called off by the client", queued);
    }

    /// <summary>A lapsed project's contract ends early; the companies concerned are told after the save.</summary>
    private Task EndProjectContractAsync(SaveDbContext save, Guid contractId, string why, DateTime now, CancellationToken ct)
        => ContractEnds.ForClientAsync(save, contractId, why, now, (company, line) => TellAfterSave(company, line, now), ct);

    /// <summary>
    /// Gives the project id, kind and place ICAO as a JSON string.
    /// </summary>
    private static string ProjectData(ClientProject p) => JsonSerializer.Serialize(new { project = p.Id, kind = p.Kind, place = p.PlaceIcao });

    /// <summary>A stable hash of a string (FNV-1a), the same on every run.</summary>
    private static int StableSeed(string s)
    {
        // unchecked lets the multiply wrap past int range, and the offset basis above int.MaxValue
        // becomes negative when cast. Each UTF-16 char is folded in by XOR and then multiplied by
        // the FNV prime.
        unchecked
        {
            var h = (int)2166136261;
            foreach (var ch in s) h = (h ^ ch) * 16777619;
            return h;
        }
    }

    /// <summary>The region's active undercut and base reactions still running, earliest start first.</summary>
    private static Task<List<OperatorReaction>> ReactingAsync(SaveDbContext save, string regionId, DateTime now, CancellationToken ct)
        => save.OperatorReactions.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => r.RegionId == regionId && r.Status == OperatorReactionStatus.Active && r.UntilUtc > now
                        && (r.Kind == OperatorReactionKind.Undercut || r.Kind == OperatorReactionKind.Based))
            .OrderBy(r => r.StartsUtc).ToListAsync(ct);

    /// <summary>The reaction covering a load, if any (the first in the list that covers it).</summary>
    private static OperatorReaction? Covering(Trip job, List<OperatorReaction> reacting)
        => reacting.Count == 0 ? null : reacting.FirstOrDefault(r => OperatorReactionRules.Covers(r.Kind, r.Routes, r.Icao, job.OriginIcao, job.DestinationIcao));

    /// <summary>The operator whose reaction covers the load, if it is among the operators and can fly it.</summary>
    internal static Operator? ReactingTaker(Trip job, List<OperatorReaction> reacting, IReadOnlyList<Operator> ops, Func<Operator, Trip, bool> canFly)
    {
        // Because of the list's order, the reaction that started earliest among those covering the
        // load is the one used.
        var r = Covering(job, reacting);
        var op = r is null ? null : ops.FirstOrDefault(o => o.Id == r.OperatorId);
        // Only the operator of the first covering reaction is tried. If it is not in ops or cannot
        // fly the job, the result is null even when a later reaction's operator could fly it. In
        // that case ReactingTakeFactor gives 1.0.
        return op is not null && canFly(op, job) ? op : null;
    }

    /// <summary>How much more a reacting operator asks for a load it takes: the covering reaction's factor,
    /// never below one.</summary>
    internal static double ReactingTakeFactor(Trip job, List<OperatorReaction> reacting, IReadOnlyList<Operator> ops, Func<Operator, Trip, bool> canFly)
        => ReactingTaker(job, reacting, ops, canFly) is null || Covering(job, reacting) is not { } r ? 1.0 : Math.Max(1.0, r.TakeFactor);

    /// <summary>What a client's agenda is drawn from: events, school breaks by country, regions of airports
    /// and institutions.</summary>
    private sealed record AgendaWorld(
        IReadOnlyList<RealEvent> Events,
        IReadOnlyDictionary<string, List<SchoolBreak>> BreaksByCountry,
        IReadOnlyDictionary<string, string> RegionOfAirport,
        InstitutionIndex Institutions);

    /// <summary>Lapsing agenda dates grouped by region, with their clients.</summary>
    private sealed record LapsingDates(
        ILookup<string, ClientAgendaEntry> ByRegion,
        IReadOnlyDictionary<Guid, Client> Clients);
}
