/*
 * When a firm's office moves to a new airport, this drafts one shared client project for the
 * travellers aboard and fits its dates around dates they already keep. It drops the project if the
 * lead client already has a proposed or active one. Otherwise it adds the project and its dates,
 * writes a history entry for every traveller and queues notices to holders. Last, it tells one
 * company and may offer the project to it directly.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Text.Json;
using BelveRo.Core.Domain;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class CharterBoardService
{
    private async Task FirmOfficeAsync(SaveDbContext save, Firm firm, FirmChange change,
        IReadOnlyCollection<Guid> travellerIds, IReadOnlyList<Guid> holders,
        IReadOnlyDictionary<string, string> regionOf, WorldGeo geo, DateTime now, CancellationToken ct)
    {
        var _opt = _clientLives;
        if (_opt is null || !_opt.ProjectsOn) return;
        var _iata = change.Icao;
        if (_iata is null || travellerIds.Count == 0) return;

        // Sorting makes the result independent of how travellerIds was enumerated. With one
        // traveller or no accounts, only the lowest id is aboard.
        var order = travellerIds.OrderBy(id => id).ToList();
        var accounts = _accounts;
        var aboard = order.Count >= 2 && accounts is not null
            ? BelveRo.Core.Clients.Firms.Aboard(
                firm.Id,
                $"firm:{firm.Id:N}:office:{_iata}",
                order,
                accounts)
            : order.Take(1).ToList();
        var travellers = new List<FirmTraveller>();
        foreach (var id in aboard)
        {
            // Unsaved clients tracked in this context are checked first. Otherwise a read-only
            // query loads three columns. Ids found in neither place are skipped.
            var c = save.Clients.Local.FirstOrDefault(c => c.Id == id);
            if (c is not null) travellers.Add(new FirmTraveller(c.Id, c.HomeIcao, c.RegionId));
            else
            {
                var r = await save.Clients.AsNoTracking().Where(c => c.Id == id)
                    .Select(c => new { c.Id, c.HomeIcao, c.RegionId }).FirstOrDefaultAsync(ct);
                if (r is not null) travellers.Add(new FirmTraveller(r.Id, r.HomeIcao, r.RegionId));
            }
        }
        // The city name falls back from the geo lookup to change.Place, then to the airport code
        // itself.
        var draftResult = ClientProjects.FirmOffice(
            firm, travellers, _iata, CityOf(geo, _iata) ?? change.Place ?? _iata, now,
            icao => regionOf.TryGetValue(icao, out var region) ? region : null,
            _options.Clients.EventTrips, _options.WeekMaxDays, _opt,
            icao => geo.Airports.TryGetValue(icao, out var a) ? a.Longitude : null);
        
        if (draftResult is null) return;

        var ddraft = draftResult;
        // A null result from SpacedForTravellers means the draft could not be fitted around these
        // kept dates, so nothing is written.
        var kept = await KeptDatesAsync(save, [.. travellers.Select(t => t.Id)], now, ct);
        var spaced = ClientProjects.SpacedForTravellers(ddraft, kept, _opt);
        if (spaced is null) return;

        var draft = spaced;
        // The no-tracking query sees only saved rows, and Local covers projects added earlier in
        // this context but not yet saved. Both are needed to avoid a second open project.
        if (await save.ClientProjects.AsNoTracking().AnyAsync(x => x.ClientId == draft.Project.ClientId
            && (x.Status == ProjectStatus.Planned || x.Status == ProjectStatus.Running), ct)
            || save.ClientProjects.Local.Any(x => x.ClientId == draft.Project.ClientId
            && (x.Status == ProjectStatus.Planned || x.Status == ProjectStatus.Running)))
        {
            _logger.LogInformation("Firm {Firm}: no office opening at {Icao}, its lead traveller has a project in hand", firm.Name, _iata);
            return;
        }

        var project = draft.Project;
        project.CreatedUtc = now;
        project.UpdatedUtc = now;
        save.ClientProjects.Add(project);
        var agenda = await WriteDatesAsync(save, draft.Dates, now, ct);

        // Histories go to every id in travellerIds, including those not aboard.
        foreach (var id in travellerIds)
        {
            save.ClientHistories.Add(new ClientHistory
            {
                ClientId = id,
                Kind = ClientHistoryKind.FirmOffice,
                AtUtc = change.AtUtc,
                Line = change.Line,
                Data = JsonSerializer.Serialize(new { project = project.Id, firm = firm.Id, icao = _iata }),
            });
        }
        foreach (var id in holders) TellAfterSave(id, change.Line, now);

        var client2 = save.Clients.Local.FirstOrDefault(c => c.Id == project.ClientId)
            ?? await save.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == project.ClientId, ct);
        if (client2 is null) return;

        // Prefer the team's preferred agent; rank on relationship only.
        Guid? preferred = firm.PreferredCompanyId;
        (Guid Id, double Loyalty)? target = preferred is { } prefId
        && await save.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .AnyAsync(co => co.Id == prefId && co.DeletedUtc == null, ct)
            ? (prefId, 100d)
            : await MostLoyalAsync(save, client2.Id, _opt.Projects.TellFromLoyalty, ct);
        // A preferred company counts only if it exists and DeletedUtc is null. Query filters are
        // bypassed so the check sees it directly, and it ranks at loyalty 100. Otherwise
        // MostLoyalAsync picks a company. When neither yields a target, no one is told.
        if (target is { } picked)
        {
            project.ToldCompanyId = picked.Id;
            await TellAsync(save, picked.Id,
                ClientProjects.TellLine(firm.Name, project),
                $"{project.Id:N}", now, ct);
            var direct = _contracts;
            // With DirectOfferMinLoyalty at 80, a preferred company (100) gets the direct offer. A
            // loyal company at 75 is only told.
            if (direct is { Enabled: true } && picked.Loyalty >= direct.DirectOfferMinLoyalty)
                await OfferProjectAsync(save, client2, project, agenda, picked.Id, firm.Name, "its",
                    ProjectProfiles(), geo, now, ct);
        }
        // The aboard count is the number of resolved travellers, not travellerIds.Count.
        _logger.LogInformation("Firm {Firm}: {Line} ({Dates} dates, {Aboard} aboard)", firm.Name, change.Line, project.Dates, travellers.Count);
    }
}
