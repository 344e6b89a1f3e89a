/*
 * Runs the monthly firm-life moves for clients and their firms. For each client, a seeded roll per
 * due month decides whether they found a firm, join a same-sector rival with room, or stay, and
 * the first move ends that client's remaining months. Firm events can detach a unit from its group
 * (optionally signing it to a buyer), spin off a division of chosen residents, or release one
 * resident to found a firm. Each move updates head counts, drops old firm dates, writes client
 * history and logs. News gathers per region in a RegionRun, merges into one FirmNewsBag, and is
 * posted once at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class FirmLifeService
{
    /// <summary>
    /// Returns the toast lines produced by posting news. Clients are handled region by region so
    /// each region's firms load once and are shared by every client in it.
    /// </summary>
    internal async Task<List<(Guid, string)>> PeopleMonthsAsync(
        SaveDbContext save, IReadOnlyList<(Client Client, IReadOnlyList<DateTime> Months)> due, DateTime now, CancellationToken ct)
    {
        var lines = new List<(Guid, string)>();
        var news = new FirmNewsBag();
        if (!On || due.Count == 0) { return lines; }
        // Only clients with at least one due month, a firm and an InWork state can move, so an
        // all-idle batch returns before any seed or firm query.
        var working = due.Where(d => d.Months.Count > 0 && d.Item1.FirmId is { } && ClientLifeEvents.InWork(d.Item1)).ToList();
        if (working.Count == 0) { return lines; }
        // One seed is fetched for the whole run, so every roll below uses the same seed.
        var seed = await _seeds.SeedAsync(ct);
        foreach (var region in working.GroupBy(d => d.Item1.RegionId))
        {
            var firms = await save.Firms.Where(f => f.RegionId == region.Key).ToListAsync(ct);
            var run = new RegionRun(save, region.Key, firms, firms.Where(f => f.Trades).ToList(), seed, now);
            foreach (var (c, months) in region)
            {
                var firm = firms.FirstOrDefault(f => f.Id == c.FirmId);
                if (firm is not { Trades: true }) { continue; }
                var sector = FirmLife.SectorOf(firm.Industry, _options);
                // Trades is checked again because a firm in the Trading list can stop trading
                // during the run, and such a firm must not take joiners.
                var market = run.Trading.Where(f => f.Trades && FirmLife.SectorOf(f.Industry, _options) == sector).ToList();
                // The market total is taken once per client, while joinable is rebuilt each month,
                // so head counts changed by an earlier move are seen.
                var total = market.Sum(f => f.People);
                foreach (var month in months)
                {
                    // A rival is offered only while People is below MaxTravellers: one with
                    // MaxTravellers 4 and People 4 is left out.
                    var joinable = market.Where(f => f.Id != firm.Id && f.People < f.MaxTravellers && FirmLife.MayJoin(GroupPeople(market, f), total, _options))
                        .Select(f => f.Id).ToList();
                    var (move, to) = FirmLife.PersonMonth(c.Id, month, firm.People, joinable, _options, seed);
                    // Founding ends this client's months; any later month is never rolled.
                    if (move == PersonMove.Founds) { await FoundOwnAsync(run, c, firm, sector, ct); break; }
                    if (move != PersonMove.Moves) { continue; }
                    var joined = market.FirstOrDefault(f => f.Id == to);
                    // A target outside the market is treated as no move, and the next month is
                    // tried.
                    if (joined is null) { continue; }
                    await MoveAsync(save, c, firm, joined, now, ct);
                    news.Tell(await KnowersOfAsync(save, [c.Id], ct), FirmLife.JoinedLine(c.Name, firm.Name, joined.Name), JoinedKind);
                    break;
                }
            }
            // Region news is copied into the run-wide bag so everything is posted in one call.
            foreach (var (knower, line, kind) in run.News.Lines) { news.Add(knower, line, kind); }
            news.Public.AddRange(run.News.Public);
        }
        await PostNewsAsync(save, news, now, ct);
        lines.AddRange(news.Toasts);
        return lines;
    }

    private async Task MoveAsync(SaveDbContext save, Client c, Firm from, Firm to, DateTime now, CancellationToken ct)
    {
        // Counts move by one on each side, keeping the two firms' People in step with the client's
        // FirmId.
        c.Company = to.Name; c.FirmId = to.Id; FirmPeople.Add(from, -1); FirmPeople.Add(to, 1);
        await DropClientAgendaCascadeAsync(c, now, from, save, ct);
        History(save, c.Id, ClientHistoryKind.FirmJoined, now, $"{c.Name} moved from {from.Name} to {to.Name}", new { firm = to.Id, from = from.Id });
        _logger.LogInformation("{Client} moved from {From} to {To}", c.Name, from.Name, to.Name);
    }

    private async Task SplitAsync(
        RegionRun run, Firm head, FirmEvent e, string sector, CancellationToken ct)
    {
        // Does nothing unless the event names a trading unit that is still in head's group.
        if (e.Unit is not { } unitId || run.Firms.FirstOrDefault(f => f.Id == unitId) is not { Trades: true } unit || unit.ParentFirmId != head.Id) { return; }
        unit.ParentFirmId = null;
        foreach (var id in await PeopleAsync(run.Save, unit.Id, ct))
        {
            History(run.Save, id, ClientHistoryKind.FirmSplit, run.Now, $"{unit.Name} left {head.Name}'s group", new { firm = unit.Id, from = head.Id });
        }
        var trading = run.Trading.Where(f => f.Trades && FirmLife.SectorOf(f.Industry, _options) == sector).ToList();
        // With a buyer trading in the same sector, the unit is signed to it and the independence
        // news is skipped.
        if (e.Other is { } buyerId && _accounts is { } o && trading.FirstOrDefault(f => f.Id == buyerId) is { } buyer)
        {
            await SignAsync(run.Save, unit, buyer, run.Now, o, trading, run.News, ct); return;
        }
        var line = FirmLife.IndependentLine(unit.Name, head.Name);
        run.News.Tell(await KnowersAsync(run.Save, unit.Id, ct), line, SplitKind);
        run.News.Public.Add(new(SplitKind, FirmLife.SpunOffPublic(unit.Name), unit, new[] { unit }, unit.Id));
        _logger.LogInformation("Firm {Unit} left {Head}'s group", unit.Name, head.Name);
    }

    private async Task DivisionAsync(RegionRun run, Firm firm, FirmEvent e, DateTime month, string sector, CancellationToken ct)
    {
        var residents = await run.Save.Clients
            .Where(c => c.FirmId == firm.Id && c.RetiredUtc == null).ToListAsync(ct);
        var leaving = FirmLife.Leavers(firm.Id, "division", month, residents.Select(c => c.Id).ToList(), e.People, run.Seed);
        // With 5 residents, a pick of 2 proceeds, while a pick of 0 or 5 changes nothing.
        if (leaving.Count == 0 || leaving.Count >= residents.Count) { return; }          // a spin-off takes some, never all
        // Sorting by pick order makes leavers[0] the first one chosen, and that person is passed
        // to Found.
        var leavers = residents.Where(c => leaving.Contains(c.Id)).OrderBy(c => leaving.ToList().IndexOf(c.Id)).ToList();
        var made = Found(run, leavers[0], firm, sector);
        // The new firm sits at the parent's first non-empty office, or at the parent's HQ when
        // there is none.
        made.HqIcao = firm.OfficeList.FirstOrDefault() is { Length: > 0 } offed ? offed : firm.HqIcao;
        made.Industry = firm.Industry;
        made.People = leavers.Count;
        // MaxTravellers is raised if needed so the new firm's capacity always covers its founding
        // head count.
        if (made.MaxTravellers < leavers.Count) { made.MaxTravellers = leavers.Count; }
        foreach (var c in leavers)
        {
            c.Company = made.Name; c.FirmId = made.Id;
            History(run.Save, c.Id, ClientHistoryKind.FirmSplit, run.Now, $"{c.Name}'s part of {firm.Name} became {made.Name}", new { firm = made.Id, from = firm.Id });
            await DropClientAgendaCascadeAsync(c, run.Now, firm, run.Save, ct);
        }
        FirmPeople.Add(firm, -leavers.Count);
        await SetPreferredCompanyAsync(run, made, leavers.Select(c => c.Id).ToList(), ct);
        var line = FirmLife.SpunOffLine(firm.Name, made.Name);
        run.News.Tell(await KnowersAsync(run.Save, firm.Id, ct), line, SplitKind);
        // Companies linked to the firm and those linked to the leavers both get the same line.
        run.News.Tell(await KnowersOfAsync(run.Save, leaving, ct), line, SplitKind);
        run.News.Public.Add(new(SplitKind, FirmLife.SpunOffPublic(made.Name), made, new[] { made }, firm.Id));
        _logger.LogInformation("Firm {Firm} spun off {New}: {People} people", firm.Name, made.Name, leavers.Count);
    }

    private async Task RefillAsync(RegionRun run, Firm donor, FirmEvent e, DateTime month, string sector, CancellationToken ct)
    {
        // An event naming a unit only detaches it, and only when it trades and belongs to the
        // donor; no one founds a firm in that case.
        if (e.Unit is { } unitId)
        {
            if (run.Firms.FirstOrDefault(f => f.Id == unitId) is { Trades: true } unit && unit.ParentFirmId == donor.Id)
            {
                unit.ParentFirmId = null;
                foreach (var id in await PeopleAsync(run.Save, unit.Id, ct))
                {
                    History(run.Save, id, ClientHistoryKind.FirmSplit, run.Now, $"{unit.Name} left {donor.Name}'s group", new { firm = unit.Id, from = donor.Id });
                }
            }
            return;
        }
        var residents = await run.Save.Clients
            .Where(c => c.FirmId == donor.Id && c.RetiredUtc == null).ToListAsync(ct);
        if (residents.Count < 2) { return; }                                              // nobody can be spared and the firm kept whole
        // One resident is picked with a "refill" salt, so this draw differs from a division pick
        // for the same firm and month.
        var id1 = FirmLife.Leavers(donor.Id, "refill", month, residents.Select(c => c.Id).ToList(), 1, run.Seed)[0];
        var founder = residents.First(c => c.Id == id1);
        await FoundOwnAsync(run, founder, donor, sector, ct);
    }

    private static async Task<List<Guid>> KnowersOfAsync(SaveDbContext save, IReadOnlyCollection<Guid> people, CancellationToken ct)
    {
        var ids = people.ToList();
        // open stays a query and is folded into the relation query below, so the list comes from
        // one database call.
        var open = save.Companies.IgnoreQueryFilters(["Company"]).Where(t => t.DeletedUtc == null).Select(t => t.Id);
        // Only active relations where a card was collected or a trip flown count, and each company
        // appears at most once.
        return await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => ids.Contains(r.ClientId) && !r.IsDormant && (r.CardCollectedUtc != null || r.TripsFlown > 0)
                && open.Contains(r.CompanyId))
            .Select(r => r.CompanyId).Distinct().ToListAsync(ct);
    }

    /// <summary>
    /// Groups the folded, bought and blocked news kinds together with SplitKind.
    /// </summary>
    private static readonly string[] PublicKinds = { "firm.folded", "firm.bought", "firm.blocked", SplitKind };
}
