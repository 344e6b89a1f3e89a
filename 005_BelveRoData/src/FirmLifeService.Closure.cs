/*
 * Settles a client firm's closure inside a nightly region run, working on the run's save context
 * and the in-memory firm lists the run carries. ClosedAsync stamps the fold time, detaches the
 * firms tied to this one, ends deals and talks, and voids insured accounts. It then reads the
 * active clients, their knowers and their live ties before any client is moved. Business, hooks,
 * agreements, roadshows, contracts and projects are then wound up in sequence, each posting news
 * through run.News. Finally each client joins a market firm or founds one, and each tied company
 * receives a single combined fold line, followed by one public line.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class FirmLifeService
{
    /// The fold settlement: where a client's people go, who knew them, what got their kin booked, what lapsed, who the news travels to.
    private async Task ClosedAsync(Firm firm, RegionRun run, string sector, CancellationToken ct)
    {
        // SaveChanges is never called here, so every edit and History entry stays pending on
        // run.Save.
        var db = run.Save;
        var now = run.Now;
        // Stamped first, so the market filter further down, which keeps only firms with no
        // FoldedUtc, leaves this firm out as a destination.
        firm.FoldedUtc = now;
        // This base text is reused by the deal, release, agreement, roadshow and contract notices.
        var words = firm.Name + " has closed";
        await LeaveNetworkAsync(db, firm, ct);

        // The firms around that were headed this way.
        foreach (var sub in run.Firms.Where(f => f.ParentFirmId == firm.Id))
            sub.ParentFirmId = null;

        // The out-stations that took this firm for E-C upstream fold with
        // it (A.38).
        foreach (var sub in run.Firms.Where(f => f.DealBuyerFirmId == firm.Id))
        {
            // Here this firm is the buyer and the out-station the seller, the same argument order
            // as the reverse case below.
            await EndDealDatesAsync(db, firm.Id, sub.Id, words, now, ct);
            EndTalks(sub);
        }
        // In the reverse direction, a deal where this firm bought from another also ends.
        if (firm.DealBuyerFirmId is { } buyer)
            await EndDealDatesAsync(db, buyer, firm.Id, words, now, ct);

        // Permanent talks in the converter (F.4) are tied to the firm.
        EndTalks(firm);
        // The three preferred-company fields are cleared together, so no partial preference
        // survives.
        firm.PreferredCompanyId = null;
        firm.PreferredSinceUtc = null;
        firm.PreferredHeldUntilUtc = null;

        // The client's shuttle is the firm's: its flights leave here.
        firm.ShuttleOfficeIcao = null;

        // Insurance booked with the firm is void.
        foreach (var account in await db.FirmAccounts
            .IgnoreQueryFilters(["Company"])
            .Where(a => a.FirmId == firm.Id && a.Risk == AccountRisk.AtRisk)
            .ToListAsync(ct))
        {
            // Bypassing the Company filter reaches insured accounts held by every company, and
            // each one is resolved as liquidated at the fold time.
            Firms.Resolve(account, AccountRisk.Lost, now);
        }
        // Only unretired clients move. Ordering by Id keeps the seeded destination loop
        // repeatable, because firms founded earlier in the loop become choices for later clients.
        var clients = await db.Clients
            .Where(c => c.FirmId == firm.Id && c.RetiredUtc == null)
            .OrderBy(c => c.Id)
            .ToListAsync(ct);
        var ids = clients.Select(c => c.Id).ToList();
        // The work and the ties are read before any move resets
        // what they are matched to.
        var knowers = await KnowersAsync(db, firm.Id, ct);
        // An empty id list skips the query. Only non-dormant ties with a collected card or at
        // least one flown trip count, so a tie with zero trips and no card neither names a
        // charterer nor brings news.
        var ties = ids.Count == 0
            ? []
            : await db.ClientRelations
            .IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => ids.Contains(r.ClientId) && !r.IsDormant
                && (r.CardCollectedUtc != null || r.TripsFlown > 0))
            .Select(r => new { r.ClientId, r.CompanyId, r.Loyalty })
            .ToListAsync(ct);

        // The result maps each company to its released booking count. It is later read with
        // GetValueOrDefault, so a company with no bookings reads 0.
        var released = await WithdrawClientsAsync(db, ids, null,
            (company, news) => run.News.Add(company, news, FoldedKind), words, now, ct);

        // The hooks are optional, and their news carries FoldedKind, unlike the plain callback
        // used for released business.
        if (_jetCards != null)
        {
            foreach (var (company, news) in await _jetCards.OnFirmFoldedAsync(
                db, firm.Id, ct))
                run.News.Add(company, news, FoldedKind);
        }

        // Later nightly steps leave the dead firm.
        foreach (var (company, news) in await AgreementService
            .OnFirmFoldedAsync(db, firm.Id, words, now, ct))
            run.News.Add(company, news, FoldedKind);

        // A travel PR company is a social standard (A.48): calling
        // one off breaks its standing, so its word walks with it
        // before the recall, whether it goes by choice or by a fold.
        await CallOffRoadshowsAsync(db, firm.Id, words, now,
            (company, news) => run.News.Add(company, news, FoldedKind), ct);

        // The old office goes empty-handed: its shuttle is off and
        // its charter leases come home, whatever happens next in
        // the system. A stranded jet is the A.19 exit, with nothing
        // spent from anyone's money.
        foreach (var active in await db.Contracts
            .IgnoreQueryFilters(["Company"])
            .Where(c => (c.FirmId == firm.Id
                    || (c.FirmId == null && c.Kind == ContractKind.Shuttle
                        && c.ClientId != null
                        && ids.Contains(c.ClientId.Value)))
                && (c.Status == ContractStatus.Active
                    || c.Status == ContractStatus.Offered
                    || c.Status == ContractStatus.Completed))
            .Select(c => c.Id)
            .ToListAsync(ct))
        {
            // This covers the firm's own contracts plus shuttle contracts with no firm that belong
            // to its clients, in active, offered or completed status. Each active one is ended
            // separately with a no-charge notice and each offer withdrawn; a completed one stays.
            await ContractEnds.ForClientAsync(db, active, words
                    + ": its shuttle's flights left are off, at no charge.",
                now, (company, news) => run.News.Add(company, news, FoldedKind), ct);
        }

        // A fold is a drydock (C.29): the half-built jet goes back
        // to dealers, unowned, once the firm is gone.
        await LapseProjectsAsync(db, firm.Id, ids, now, ct);

        // Then the people go on, or out (C.28).
        var market = run.Trading.Where(f => f.FoldedUtc == null).ToList();
        var total = market.Sum(f => f.People) + clients.Count;
        var founded = new List<(Guid Client, string Unprompted, string ToThis, Guid? Company)>();

        // The A.49 followings: each of the folded firm's people
        // moves back to their own following. A following fork is the
        // same society fork as the co-founder's (A.39): the client
        // leaves with a few residents, and a few of their residents
        // charter them down, lines that keep.
        foreach (var client in clients)
        {
            // The choice uses the current market ids and run.Seed, and a null result means no firm
            // takes the client.
            var joinId = FirmLife.FoldDestination(client.Id, firm.Id,
                market.Select(f => f.Id).ToList(), _options, run.Seed);
            Firm? target = joinId is { } jid
                ? market.First(f => f.Id == jid) : null;
            History(db, client.Id, ClientHistoryKind.FirmFolded, now,
                firm.Name + ", where " + client.Name + " worked,"
                    + " has closed", new { firm = firm.Id });
            if (target == null)
            {
                // Adding the founded firm to the market lets later clients in this loop be sent to
                // it.
                target = Found(run, client, firm, sector);
                market.Add(target);
                // The charterer is the tie with the highest Loyalty, with ties broken by the
                // smaller CompanyId. For example, loyalty 5 at two companies picks the smaller id.
                // A client with no tie gets null.
                var charterer = ties
                    .Where(k => k.ClientId == client.Id)
                    .OrderByDescending(k => k.Loyalty)
                    .ThenBy(k => k.CompanyId)
                    .Select(k => (Guid?)k.CompanyId)
                    .FirstOrDefault();
                History(db, client.Id, ClientHistoryKind.FirmFounded, now,
                    client.Name + " founded " + target.Name,
                    new FounderData(target.Id, firm.Id, charterer, false));
                // Two wordings are stored: ToThis goes to the charterer company, and Unprompted
                // goes to everyone else. Joiners below get the same line twice and no company.
                founded.Add((client.Id,
                    FirmLife.FoundedWords(client.Name, target.Name, false),
                    FirmLife.FoundedWords(client.Name, target.Name, true),
                    charterer));
            }
            else
            {
                FirmPeople.Add(target, 1);
                History(db, client.Id, ClientHistoryKind.FirmJoined,
                    now, client.Name + " joined " + target.Name,
                    new { firm = target.Id, from = firm.Id });
                founded.Add((client.Id,
                    FirmLife.NowAtWords(client.Name, target.Name),
                    FirmLife.NowAtWords(client.Name, target.Name), null));
            }
            // Moving rewrites Company and FirmId, which is why knowers and ties had to be read
            // before this loop.
            client.Company = target.Name;
            client.FirmId = target.Id;
        }
        // The headcount is zeroed only after every client has been placed.
        firm.People = 0;

        // A.49: what the people's firm did is now the world's. Each
        // company this firm had a firm in hears of it once: the
        // dead firm's name moves from "worked at" to "follows", and
        // the founder who is his own following speaks of his own
        // turning like anyone else's.
        foreach (var company in ties.Select(k => k.CompanyId).Distinct())
        {
            // Each company hears once, only about clients it had ties with, along with its
            // released count, and a founder's own charterer receives the ToThis wording.
            var theirs = ties.Where(k => k.CompanyId == company)
                .Select(k => k.ClientId).ToHashSet();
            run.News.Add(company, FirmLife.FoldedLine(firm.Name,
                released.GetValueOrDefault(company),
                founded.Where(w => theirs.Contains(w.Client))
                    .Select(w => w.Company == company
                        ? w.ToThis : w.Unprompted).ToList()),
                FoldedKind);
        }
        // The public line names this firm and carries the knowers read before the moves.
        run.News.Public.Add(new FirmPublicLine(FoldedKind,
            FirmLife.ClosesPublic(firm.Name), firm,
            [firm], firm.Id, knowers));
        // The moved count is the number of active clients, and the released figure sums the
        // bookings across companies.
        _logger.LogInformation("Firm {Firm} of {Region} closed: {People}"
                + " people moved on, {Released} bookings released",
            firm.Name, run.RegionId, clients.Count, released.Values.Sum());
    }

}
