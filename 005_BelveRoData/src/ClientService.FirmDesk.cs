/*
 * The firm folder and the clients map. FirmAsync reads one firm for the save's company and builds
 * its folder from the helpers beside it: the firm's line on the index, its people and those
 * introduced to you, the marks ahead, the dates its people keep, their history, news, trips,
 * agreement, roadshows, group and network. WhereaboutsAsync lists where each known client is now,
 * with why they are there, their home city and what they hold there in the coming days.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService
{
    // Rows each list of the folder keeps.
    private const int FolderRows = 10;

    /// <summary>One firm's folder, or null when accounts are off or the firm is unknown.</summary>
    public async Task<FirmView?> FirmAsync(Guid firmId, CancellationToken ct = default)
    {
        if (_accounts is not { Enabled: true } a) return null;
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var firm = await db.Firms.AsNoTracking().FirstOrDefaultAsync(f => f.Id == firmId, ct);
        if (firm is null) return null;
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var now = _time.GetUtcNow().UtcDateTime;
        var known = await KnownIdsAsync(db, company.Id, ct);

        // Its people now, and, with firm lives on, those who worked there before.
        var former = LifeOn ? await GetClientFirmsAsync(db, null, firm.Id, ct) : [];
        var formerIds = former.Select(f => f.ClientId).ToList();
        var people = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == firm.Id || formerIds.Contains(c.Id)).ToListAsync(ct);
        var ids = people.Select(c => c.Id).ToList();
        var relations = await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && ids.Contains(r.ClientId))
            .ToDictionaryAsync(r => r.ClientId, ct);
        var staff = people.Where(c => c.FirmId == firm.Id).ToList();
        var risk = await db.FirmAccounts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.CompanyId == company.Id && x.FirmId == firm.Id, ct);
        var bits = (await LoadLifeBitsAsync([firm], db, ct)).GetValueOrDefault(firm.Id);
        var print = staff.OrderBy(c => c.CreatedUtc).Select(c => Firms.Print(c.Id)).FirstOrDefault() ?? "";
        var summary = Summary(firm, staff.Count(c => known.Contains(c.Id)),
            staff.Where(c => relations.ContainsKey(c.Id)).Select(c => relations[c.Id]).ToList(),
            company.Id, risk, a, print, bits);
        // Who holds what is told openly once the firm's account is open.
        var isPublic = summary.Open;

        // The one who books for the account: the person here who has flown with you most.
        var booker = staff.Where(c => relations.ContainsKey(c.Id))
            .OrderByDescending(c => relations[c.Id].TripsFlown).Select(c => (Guid?)c.Id).FirstOrDefault();
        var nowAt = await NowAtAsync(db, people, firm.Id, ct);
        var folk = people.Where(c => known.Contains(c.Id))
            .Select(c => PersonOf(c, firm, relations, nowAt, booker, summary))
            .ToList();
        var referred = staff.Where(c => IsReferred(c, known, company)).ToList();
        var referredIds = referred.Select(c => c.Id).ToList();
        var introducedRows = referredIds.Count == 0 ? [] : await db.ClientHistories.AsNoTracking()
            .Where(h => referredIds.Contains(h.ClientId) && h.Kind == ClientHistoryKind.Referred)
            .OrderByDescending(h => h.AtUtc).ToListAsync(ct);
        var introduced = referred.Select(c => IntroducedOf(c, introducedRows, people)).ToList();

        var knownHere = ids.Where(known.Contains).ToHashSet();
        var knownList = knownHere.ToList();
        var dates = (await db.ClientAgendaEntries.AsNoTracking()
                .Where(e => knownList.Contains(e.ClientId) && e.StartUtc > now
                    && (e.Status == AgendaStatus.Planned || e.Status == AgendaStatus.Posted))
                .OrderBy(e => e.StartUtc).Take(FolderRows).ToListAsync(ct))
            .Select(e => new FirmDateRow(e.StartUtc, Firms.ShownTitle(e), e.PlaceIcao,
                people.FirstOrDefault(c => c.Id == e.ClientId)?.Name ?? ""))
            .ToList();
        var history = (await db.ClientHistories.AsNoTracking()
                .Where(h => knownList.Contains(h.ClientId) && (h.CompanyId == null || h.CompanyId == company.Id))
                .OrderByDescending(h => h.AtUtc).Take(FolderRows * 4).ToListAsync(ct))
            .GroupBy(h => (h.Kind, h.Line)).Select(FirstOfGroup).Select(IntelOf)
            .OrderByDescending(x => x.At).Take(FolderRows).Select(x => x.Row).ToList();
        var trips = (await db.Trips.AsNoTracking()
                .Where(t => t.CompanyId == company.Id && t.ClientId != null && ids.Contains(t.ClientId.Value))
                .OrderByDescending(t => t.DepartureWindowStartUtc).Take(FolderRows).ToListAsync(ct))
            .Select(TripRowOf).ToList();
        var (group, folded) = await ComputeFirmGroupingAsync(knownHere, firm, db, ct);
        var (network, global) = await ReadSurfacesAsync(knownHere, company.Id, a, firm, db, ct);

        return new FirmView(summary, firm.OfficeList, firm.AssistantName, firm.TakeoverParent,
            folk, introduced,
            Firms.MarkRows(summary.Standing, summary.TravellersFlown, summary.Preferred, a),
            dates, history,
            PreferredOperator: await HolderLabelAsync(firm, company.Id, isPublic, db, ct),
            News: await FirmNewsAsync(db, firm, company.Id, knownHere, isPublic, ct),
            Trips: trips,
            Agreement: await AgreementNoteAsync(db, firm, company.Id, isPublic, ct),
            Roadshows: await RoadshowLinesAsync(db, firm, company.Id, isPublic, ct),
            Group: group.Count > 0 ? group : null,
            GroupUnknown: folded,
            FoundedUtc: firm.FoundedUtc,
            Short: firm.FoundedUtc > now.AddYears(-1),
            Network: network.Count > 0 ? network : null,
            GlobalAccount: global);
    }

    /// <summary>Where each client the company knows is now, for the clients map.</summary>
    public async Task<IReadOnlyList<ClientWhereabouts>> WhereaboutsAsync(CancellationToken ct = default)
    {
        if (_clientsMap is not { Enabled: true } map || _airports is null) return [];
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var now = _time.GetUtcNow().UtcDateTime;
        var known = (await KnownIdsAsync(db, company.Id, ct)).ToList();
        var clients = await db.Clients.AsNoTracking().Where(c => known.Contains(c.Id)).ToListAsync(ct);
        var relations = await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && known.Contains(r.ClientId))
            .ToDictionaryAsync(r => r.ClientId, ct);
        // Each client's latest completed trip with you, to tell whether you flew them here.
        var lastTrips = (await db.Trips.AsNoTracking()
                .Where(t => t.CompanyId == company.Id && t.ClientId != null && known.Contains(t.ClientId.Value)
                    && t.Status == TripStatus.Completed)
                .ToListAsync(ct))
            .GroupBy(t => t.ClientId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.SettledUtc ?? t.DepartureWindowStartUtc).First());
        var until = now.AddDays(map.EventWithinDays);
        var holds = (await db.ClientAgendaEntries.AsNoTracking()
                .Where(e => known.Contains(e.ClientId) && e.StartUtc > now && e.StartUtc <= until
                    && (e.Status == AgendaStatus.Planned || e.Status == AgendaStatus.Posted))
                .OrderBy(e => e.StartUtc).ToListAsync(ct))
            .ToLookup(e => e.ClientId);
        var airports = await _airports.FindManyAsync(
            clients.SelectMany(c => new[] { c.CurrentIcao, c.HomeIcao }).Where(i => i.Length > 0).Distinct(), ct);

        var rows = new List<ClientWhereabouts>();
        foreach (var c in clients)
        {
            // A client at an airport the world does not hold has no place on the map.
            if (!airports.TryGetValue(c.CurrentIcao, out var here)) continue;
            var trip = lastTrips.GetValueOrDefault(c.Id);
            var flownHere = trip is not null && IsTripHere(c, trip.ClientId!.Value, trip.DestinationIcao ?? "");
            var why = flownHere ? "Flown here by you"
                : c.CurrentIcao == c.HomeIcao ? "At home"
                : "Away";
            var since = flownHere && trip!.SettledUtc is { } at ? at.ToString("MMM d", Inv) : null;
            var home = c.HomeIcao.Length > 0 && c.HomeIcao != c.CurrentIcao
                ? CityOf(c.HomeIcao, airports.TryGetValue(c.HomeIcao, out var h) ? (h.Municipality, h.Name) : null)
                : null;
            rows.Add(new ClientWhereabouts(c.Id, c.Name, c.CurrentIcao, here.Latitude, here.Longitude,
                CityOf(c.CurrentIcao, (here.Municipality, here.Name)), why, since!, home!,
                holds[c.Id].Where(e => e.PlaceIcao == c.CurrentIcao).Select(Firms.ShownTitle).ToList(),
                relations.TryGetValue(c.Id, out var r) ? r.Loyalty : 0));
        }
        return rows;
    }
}
