/*
 * Attaches unattached, working clients of the firm's region to the firm in Id order, up to take of
 * them. A database query selects candidates, and an in-memory InWork check narrows them further.
 * When firm-life settings are enabled, a per-seat cap check (FirmLife.MayJoin) over same-sector firms in the region
 * decides each seat, and the first refusal ends the intake. Changes are only tracked on save and
 * never saved here.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Boards waiting clients onto firms.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// Moves unattached, working clients of the firm's region onto the firm, in Id order and at
    /// most <paramref name="take"/> of them. Stops at the first seat the sector roll turns down.
    /// </summary>
    public async Task<int> BoardWaitingCompaniesAsync(Firm office, int take, SaveDbContext save, DateTime now,
        CancellationToken ct)
    {
        if (take <= 0) return 0;

        // The fetch is capped at take*8+40 rows, so 88 when take is 6. The in-memory filter below
        // can still leave fewer than take.
        var waiting = (await save.Clients
                .Where(c => c.RegionId == office.RegionId && c.FirmId == null && c.RetiredUtc == null
                            && c.Group == ClientGroup.Corporate && c.Company != null && c.Company != ""
                            && c.ArchetypeId != "" && c.ArchetypeId != "retired-couple")
                .OrderBy(c => c.Id)
                .Take(take * 8 + 40)
                .ToListAsync(ct))
            .Where(c => c.FirmId == null && ClientLifeEvents.InWork(c))
            .ToList();
        if (waiting.Count == 0) return 0;

        // Without enabled firm-life settings every seat up to the limit is offered.
        Func<int, bool> sector = _ => true;
        var life = _firmLife;
        if (life is { Enabled: true })
        {
            var sector0 = FirmLife.SectorOf(office.Industry, life);
            var rest = await save.Firms
                .Where(f => f.RegionId == office.RegionId && f.FoldedUtc == null).ToListAsync(ct);
            // Appending office and then de-duplicating by Id counts the office exactly once,
            // whether or not the query already returned it.
            var sectorRivals = rest
                .Append(office).DistinctBy(f => f.Id)
                .Where(f => FirmLife.SectorOf(f.Industry, life) == sector0).ToList();
            var total = sectorRivals.Sum(f => f.People);
            var group = FirmLifeService.GroupPeople(sectorRivals, office);
            sector = i => FirmLife.MayJoin(group + i, total + i, life);
        }

        var joined = 0;
        foreach (var c in waiting)
        {
            // The roll receives the count already joined. After one refusal, no later client is
            // offered a seat.
            if (joined >= take || !sector(joined)) break;
            c.FirmId = office.Id;
            c.Company = office.Name;
            save.ClientHistories.Add(new ClientHistory
            {
                ClientId = c.Id,
                Kind = ClientHistoryKind.FirmJoined,
                AtUtc = now,
                Line = $"{c.Name} joined {office.Name}",
                Data = JsonSerializer.Serialize(new { firm = office.Id }),
            });
            joined++;
        }

        // The headcount rises by the number actually joined, which is 0 when the first roll
        // refuses.
        office.People += joined;        // The book grows as the seats above fill
        return joined;
    }
}
