/*
 * Rolls weekly shuttle offers for firms. It first finds firms that already hold a live contract
 * and marks their clients busy. It then takes every firm with a moved office, plus a handful of
 * firms with loyal, active clients chosen in a week-varied order. For each firm it clears the
 * moved-office marker, picks a company the firm's standing gives to, and asks for a booker client.
 * It builds a draft from that client and adds it as an offer unless its key is already taken. The
 * shared busy and busyFirms sets grow as offers go out, so later firms in the same run skip those
 * clients.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService

{
    // ===== FIRM SHUTTLES ======================================================

    /// <summary>
    /// Offers shuttle contracts on behalf of firms. Firms whose office has moved are
    /// always considered, and a limited number of firms with loyal clients are rolled
    /// in each week. A firm gets at most one offer per run. A firm that already holds
    /// an offered, signed or running contract is skipped, and so are its clients.
    /// Each offer goes to a company the firm has standing with.
    /// </summary>
    private async Task RollFirmShuttleOffersAsync(SaveDbContext db, HashSet<Guid> busy, DrawWorld world,
        List<string> news, DateTime now, CancellationToken ct)
    {
        // With no options, or options not enabled, the run makes no offers and changes nothing.
        AccountsOptions? cfg = accounts;
        if (cfg is not { Enabled: true })
        {
            return;
        }

        // The week number is mixed into the ordering of loyal firms below, so a different subset
        // can be picked from week to week.
        int week = StableSeed(Week(now));

        // Offered, Signed and Active each count as live; contracts in other states do not block a
        // firm.
        HashSet<Guid> busyFirms = (await db.Contracts.AsNoTracking()
            .Where(c => c.FirmId != null && (c.Status == ContractStatus.Offered || c.Status == ContractStatus.Active))
            .Select(c => c.FirmId!.Value)
            .ToListAsync(ct))
            .ToHashSet();

        // Clients of a firm that already has a shuttle are not offered another one.
        if (busyFirms.Count > 0)
        {
            // This adds to the caller's busy set, so the rest of the run also leaves these clients
            // alone.
            busy.UnionWith(await db.Clients.AsNoTracking()
                .Where(c => c.FirmId != null && busyFirms.Contains(c.FirmId!.Value))
                .Select(c => c.Id)
                .ToListAsync(ct));
        }

        // Firms whose clients are still loyal enough, have flown, and are not dormant.
        double floor = cfg.ShuttleFrom - cfg.PointsPerOtherLoyal * Math.Max(0, cfg.MaxTravellersRange[1] - 1);
        // The loyalty floor is lowered by PointsPerOtherLoyal for each traveller above one at the
        // range's upper end. For example, ShuttleFrom 50, PointsPerOtherLoyal 5 and an upper end
        // of 4 give 50 - 5 × 3 = 35. An upper end of 0 or 1 leaves the floor at ShuttleFrom.
        List<Guid> rolled = (await (
                    from r in db.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    join c in db.Clients.AsNoTracking() on r.ClientId equals c.Id
                    where c.FirmId != null && r.Loyalty >= floor && !r.IsDormant && r.TripsFlown > 0
                    select c.FirmId!.Value)
                .Distinct()
                .ToListAsync(ct))
            .Where(id => !busyFirms.Contains(id))
            .OrderBy(id => (double)(id.GetHashCode() ^ week))
            .Take(Math.Max(0, cfg.ShuttleFirmsPerRun))
            .ToList();
        // These firms are loaded with tracking, so clearing their office marker below becomes a
        // pending change on the context.
        List<Firm> offices = await db.Firms.Where(f => f.ShuttleOfficeIcao != null).ToListAsync(ct);
        // With no moved offices and no loyal firms rolled, there is nothing to offer.
        if (offices.Count == 0 && rolled.Count == 0)
        {
            return;
        }

        // Loyal firms that also have a moved office are excluded here, so each firm appears only
        // once in the list.
        List<Firm> firms = offices
            .Concat(rolled.Count == 0
                ? new List<Firm>()
                : await db.Firms.Where(f => rolled.Contains(f.Id) && f.ShuttleOfficeIcao == null).ToListAsync(ct))
            .ToList();

        HashSet<Guid> companies = (await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => c.DeletedUtc == null).Select(c => c.Id).ToListAsync(ct)).ToHashSet();

        // The firms' accounts without risk, read once for all firms.
        List<Guid> firmIds = firms.Select(f => f.Id).ToList();
        // Only accounts with zero risk are read, and only for the firms in the list.
        List<FirmAccount> windows = await db.FirmAccounts.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(x => firmIds.Contains(x.FirmId) && x.Risk == 0)
            .ToListAsync(ct);

        foreach (Firm firm in firms)
        {
            // A moved office is taken up once, whether or not an offer goes out.
            string? resettled = firm.ShuttleOfficeIcao;
            firm.ShuttleOfficeIcao = null;
            // Office firms were not filtered against busyFirms, so a firm with a live contract
            // still has its marker cleared here, then gets no offer.
            if (busyFirms.Contains(firm.Id))
            {
                continue;
            }

            // A standing counts only if it is open, its company still exists, and the firm has
            // at least one zero-risk account.
            List<FirmAccountStore.Standing> give = (await FirmAccountStore.StandingsAsync(db, firm.Id, cfg, ct))
                .Where(s => s.Open && companies.Contains(s.CompanyId) && windows.Any(w => w.FirmId == firm.Id))
                .ToList();
            // A standing at ShuttleFrom or more is preferred. Otherwise the first giving standing is used.
            FirmAccountStore.Standing? standing = give.FirstOrDefault(s => s.Value >= cfg.ShuttleFrom)
                ?? give.FirstOrDefault();
            if (standing is null)
            {
                continue;
            }

            Guid? booker = await FirmAccountStore.BookerAsync(db, firm.Id, standing.CompanyId, ct);
            // A booker who is already busy, whether from a live contract or an earlier offer this
            // run, stops the offer.
            if (booker is null || busy.Contains(booker.Value))
            {
                continue;
            }
            var client = await db.Clients.FindAsync([booker.Value], ct);
            if (client is null)
            {
                continue;
            }

            ContractDraft? draft = await FirmShuttleDraftAsync(firm, client, resettled, world, now, ct);
            if (draft is null)
            {
                continue;
            }

            Contract c = draft.Contract;
            c.FirmId = firm.Id;
            c.ClientCompany = firm.Name;
            c.ContractKey = Firms.ShuttleKey(firm.Id, c.StartsUtc);
            // The key is built from the firm and the start time, so a second offer for the same
            // firm and start is skipped.
            if (await KeyTakenAsync(db, c.ContractKey, ct))
            {
                continue;
            }

            c.Status = ContractStatus.Offered;
            c.OfferedToCompanyId = standing.CompanyId;
            // The offer lapses after options.DirectOfferHours, counted from this run's time.
            c.OfferExpiresUtc = now.AddHours(options.DirectOfferHours);
            Add(db, draft);
            // Marking the firm busy here keeps it from getting a second offer in this run.
            busyFirms.Add(firm.Id);

            // All of the firm's clients are taken for this run, so none of them is
            // offered a second contract.
            foreach (Guid rid in await db.Clients.AsNoTracking()
                .Where(x => x.FirmId == firm.Id).Select(x => x.Id).ToListAsync(ct))
            {
                busy.Add(rid);
            }
            // The booker is marked busy too, even if their firm link is not set.
            busy.Add(client.Id);

            Tell(news, standing.CompanyId,
                Firms.ShuttleOfferLine(firm.Name, Route(c), ContractRules.Tag(c),
                    Usd.Text(c.PricePerOccurrence), Stamp(c.OfferExpiresUtc!.Value), resettled is not null), now);
            log.LogInformation(
                "Contract {Key}: {Firm}'s shuttle offered to company {Company} (account {Standing:0}{Office})",
                c.ContractKey, firm.Name, standing.CompanyId, standing.Value,
                resettled is null ? "" : $", its new office {resettled}");
        }
    }
}
