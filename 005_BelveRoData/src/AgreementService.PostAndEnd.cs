/*
 * Posts corporate travel agreements hour by hour in each region, puts them out to tender with
 * rival operators' bids, ends or expires them, and issues or returns their business-trip blocks.
 * PostAsync rolls every hour not yet rolled, region by region, and posts wherever a roll hits.
 * ToTenderAsync opens the bidding, and AddNpcBidsAsync fills it from the region's active
 * operators. All ending goes through EndUntoldAsync, which writes client history and closes any
 * attached jet-card block. EndAsync also queues the resulting line in _told for the owning
 * company, while OnFirmFoldedAsync returns its lines to the caller instead.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.JetCards;
using BelveRo.Core.Operators;
using BelveRo.Core.Randomness;

namespace BelveRo.Data;

/// <summary>Posts agreements, carries the awarded ones, renews and ends them.</summary>
public sealed partial class AgreementService : IAgreementService
{
    private bool Posts => options.Enabled && accounts.Enabled;

    private async Task PostAsync(SaveDbContext db, long seed, DateTime now, List<string> news, CancellationToken ct)
    {
        // The hours to roll run from from to hour, taken from the roll marks kept under the key
        // "agreement". When from is later than hour, no hour is left and nothing posts.
        var (from, hour) = await RollMarks.TakeAsync(db, "agreement", now, ct);
        if (from > hour) return;
        // how busy each region is with home bases
        var companies = await CompaniesByRegionAsync(db, ct);
        foreach (var region in board.Regions())
        {
            // The chance is worked out once per region, before the hour loop. A region with no
            // home-based companies passes 0 through GetValueOrDefault.
            var chance = Agreements.HourlyChance(options.PerYearBySize, region.Size, companies.GetValueOrDefault(region.Id), charters.Market);
            // Both ends are inclusive, so from 09:00 to 11:00 gives three separate rolls for each
            // region. Each roll is given the seed, the region id and that hour.
            for (var h = from; h <= hour; h = h.AddHours(1))
            {
                if (!Agreements.RegionHit("agreement", region.Id, h, chance, seed)) continue;
                await PostInRegionAsync(db, region, h, seed, now, news, ct);
            }
        }
    }

    private async Task<Dictionary<string, int>> CompaniesByRegionAsync(SaveDbContext db, CancellationToken ct)
    {
        var counts = new Dictionary<string, int>();
        // Turning off only the "Company" query filter lets every company be counted. Deleted
        // companies, sandbox companies and those without a home base are left out.
        var bases = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => c.DeletedUtc == null && !c.IsSandbox && c.HomeBaseIcao != null).Select(c => c.HomeBaseIcao!).ToListAsync(ct);
        foreach (var b in bases)
        {
            var r = await board.RegionOfAsync(b, ct);
            // A base whose region lookup returns null is not counted.
            if (r != null) counts[r.Id] = counts.GetValueOrDefault(r.Id) + 1;
        }
        return counts;
    }

    /// <summary>Puts an agreement out to tender: bids close after the tender hours, and the region's operators bid.</summary>
    private async Task ToTenderAsync(SaveDbContext db, TravelAgreement a, long seed, DateTime now, CancellationToken ct)
    {
        a.Status = AgreementStatus.Tendered;
        // Bids close TenderHours after now, and the agreement's Percent starts again at 0.
        a.BidsCloseUtc = now.AddHours(options.TenderHours);
        a.Percent = 0;
        await AddNpcBidsAsync(db, a, seed, now, ct);
    }

    private async Task AddNpcBidsAsync(SaveDbContext db, TravelAgreement a, long seed, DateTime now, CancellationToken ct)
    {
        // Types are keyed by JetCardName, and the first one loaded wins when names repeat. A fleet
        // entry whose TypeName has no match becomes null and is dropped by OfType below.
        var types = (await db.AircraftTypes.AsNoTracking().ToListAsync(ct)).GroupBy(t => t.JetCardName).ToDictionary(g => g.Key, g => g.First());
        var ops = await db.Operators.AsNoTracking().Include(o => o.Fleet).Where(o => o.RegionId == a.RegionId && o.FoldedUtc == null).ToListAsync(ct);
        var rng = WorldRoll.Rng(seed, a.AgreementKey, "npc");
        // Each operator bids with the first type, by Class order, that Fits the agreement's class.
        // Operators with no fitting type drop out. Sorting by Id gives the seeded shuffle a fixed
        // starting order.
        var bidders = ops.Select(o => (o, t: o.Fleet.Select(x => types.GetValueOrDefault(x.TypeName)).OfType<AircraftType>().Where(t => Agreements.Fits(t.Class, a.Class)).OrderBy(t => t.Class).FirstOrDefault()))
            .Where(x => x.t is not null).OrderBy(x => x.o.Id).ToList();
        // With NpcBidders as [2, 4] and three bidders, rng.Next(2, 5) might give 4, which Math.Min
        // caps at 3. Any other shape lets every bidder bid.
        var take = Tenders.NpcBidders is [var lo, var hi] ? Math.Min(bidders.Count, rng.Next(lo, hi + 1)) : bidders.Count;
        // OrderBy computes one random key per bidder, so this shuffles the bidders before taking
        // the first take of them.
        foreach (var (op, t) in bidders.OrderBy(_ => rng.Next()).Take(take))
        {
            var style = Rivals.StyleOf(op.Id, operators.Rivals);
            _ = await db.AgreementBids.AddAsync(new AgreementBid
            {
                AgreementId = a.Id, BidderName = op.Name, OperatorId = op.Id, AircraftType = t!.JetCardName, AircraftClass = t.Class,
                Percent = (double)Rivals.BidPrice(100m, style, Tenders, operators.Rivals, rng), Reputation = Rivals.Reputation(op.Id, style, Tenders, operators.Rivals),
                OnTimePercent = Agreements.NpcRecord(style, operators.Rivals), PlacedUtc = now,
            }, ct);
        }
    }

    /// <summary>An agreement whose renewal wasn't taken: it expires and the offer is withdrawn.</summary>
    internal static void RenewalNotTaken(TravelAgreement a, DateTime now)
    {
        // Clearing the offer fields means no company is left holding the withdrawn offer.
        a.Status = AgreementStatus.Lapsed;
        a.EndedUtc = now;
        a.EndNote = "the renewal wasn't taken";
        a.OfferedToCompanyId = null;
        a.OfferExpiresUtc = null;
    }

    /// <summary>Writes the operators noted for the firms onto their clients, then forgets them.</summary>
    private async Task UsualOperatorsAsync(SaveDbContext db, CancellationToken ct)
    {
        // Entries with a null operator are skipped, but the Clear below still drops them.
        foreach (var (firmId, operatorId) in _npcUsual.Where(u => u.Item2 != null))
        {
            foreach (var c in await db.Clients.Where(c => c.FirmId == firmId).ToListAsync(ct)) c.UsualOperatorId = operatorId;
        }
        // Clearing afterwards means each noted operator is written onto the clients only once.
        _npcUsual.Clear();
    }

    /// <summary>Ends an agreement; the jet-card line it gives, if any, is told to the agreement's company and returned.</summary>
    private async Task<string?> EndAsync(SaveDbContext db, TravelAgreement a, DateTime now, string why, CancellationToken ct)
    {
        var line = await EndUntoldAsync(db, a, now, why, ct);
        if (line is null) return null;
        // A line is queued only when the agreement has a company. It is returned either way.
        if (a.CompanyId is { } owner) _told.Add((owner, line, now));
        return line;
    }

    private static async Task<string?> EndUntoldAsync(SaveDbContext db, TravelAgreement a, DateTime now, string why, CancellationToken ct)
    {
        a.Status = AgreementStatus.Ended;
        a.EndedUtc = now;
        a.EndNote = why;
        // History goes to every client of the firm, not just the ones who flew.
        var clients = await db.Clients.AsNoTracking().Where(c => c.FirmId == a.FirmId).Select(c => c.Id).ToListAsync(ct);
        History(db, clients, ClientHistoryKind.AgreementEnded, $"{a.FirmName}'s travel agreement with {a.HolderName} ended: {why}.", now, a);
        // Without a JetCardId there is no block to end, so no line comes back.
        return a.JetCardId is null ? null : await JetCardService.EndBlockAsync(db, a.Id, JetCardEnd.AgreementEnded, now, ct);
    }

    /// <summary>A folded firm's agreements: running ones end, offered and tendered ones expire. Returns the
    /// lines for the companies that held them.</summary>
    internal static async Task<IReadOnlyList<(Guid, string)>> OnFirmFoldedAsync(SaveDbContext db, Guid firmId, string why, DateTime now, CancellationToken ct)
    {
        var lines = new List<(Guid, string)>();
        var agreements = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(x => x.FirmId == firmId && (x.Status == AgreementStatus.Active || x.Status == AgreementStatus.Offered || x.Status == AgreementStatus.Tendered)).ToListAsync(ct);
        foreach (var a in agreements)
        {
            // Offered and tendered agreements expire like RenewalNotTaken, but with why as the
            // note. Only Won agreements are ended.
            if (a.Status != AgreementStatus.Active)
            {
                a.Status = AgreementStatus.Lapsed;
                a.EndedUtc = now;
                a.EndNote = why;
                a.OfferedToCompanyId = null;
                a.OfferExpiresUtc = null;
                continue;
            }
            var cardLine = await EndUntoldAsync(db, a, now, why, ct);
            // The card line, when there is one, is appended after a space. An agreement without a
            // CompanyId yields no line.
            if (a.CompanyId is { } owner) lines.Add((owner, Agreements.EndedLine(a.FirmName, why) + (cardLine == null ? "" : " " + cardLine)));
        }
        return lines;
    }

    /// <summary>Business-trip blocks: issued for the companies' running agreements that have started, and
    /// handed back when they've been used.</summary>
    private async Task BlocksAsync(SaveDbContext db, DateTime now, List<string> news, CancellationToken ct)
    {
        // Blocks are only issued while CardsOn holds. Handing back used blocks runs regardless.
        if (CardsOn)
        {
            var due = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
                .Where(x => x.Status == AgreementStatus.Active && x.CompanyId != null && x.BlockHours > 0 && x.JetCardId == null && x.StartsUtc <= now).ToListAsync(ct);
            foreach (var a in due) await IssueBlockAsync(db, a, now, true, ct);
        }
        // Each returned block becomes news for its company, saying its business trips come as
        // first calls again.
        foreach (var (companyId, line) in await JetCardService.EndUsedBlocksAsync(db, now, ct))
            Tell(news, companyId, line + " Its business trips come as first calls again.", now);
    }
}
