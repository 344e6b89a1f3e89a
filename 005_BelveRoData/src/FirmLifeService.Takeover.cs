/*
 * Completes a takeover of a target firm by a buyer inside one save context. The group's size and
 * network are measured first, the target and its children are moved under the buyer, and the
 * buyer's debt grows with the group's head count. Active clients in the network get a takeover
 * history entry, and the buyer's own staff start celebrating. The target's accounts are put at
 * risk and news goes to each affected company and to each operator who knew the firm, at most once
 * per id through the told set. A public line and a log entry close it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class FirmLifeService
{
    internal async Task SignAsync(
        SaveDbContext save,
        Firm target,
        Firm head,
        DateTime now,
        AccountsOptions a,
        IReadOnlyList<Firm> market,
        FirmNewsBag news,
        CancellationToken ct)
    {
        // Counted before any parent links change, so the group is measured as it stood before the
        // deal.
        var people = GroupPeople(market, target);

        // The group's members are taken before the acquired firm's own bodies move under the
        // buyer and the firm leaves its network.
        var network = market
            .Where(f => f.Id != target.Id && f.ParentFirmId == target.Id)
            .Select(f => f.Id)
            .Append(target.Id)
            .ToList();
        // The target's subsidiaries move straight under the buyer, so no firm is left parented to
        // the acquired one.
        foreach (var f in market.Where(f => f.ParentFirmId == target.Id))
        {
            f.ParentFirmId = head.Id;
        }

        target.ParentFirmId = head.Id;
        await LeaveNetworkAsync(save, target, ct);

        // The takeover adds to the buyer's debt, priced by the people in the group.
        head.Debt = FirmLife.DebtNow(head.Debt, head.DebtUtc, now, _options) + people * _options.Takeover.DebtPerTraveller;
        head.DebtUtc = now;

        target.TakeoverParent = head.Name;
        target.TakeoverUtc = now;
        EndTalks(target);

        // Only ids of unretired clients in the network are read, untracked, since each just needs
        // a history row.
        var travellers = await save.Clients.AsNoTracking()
            .Where(c => c.FirmId != null && network.Contains(c.FirmId.Value) && c.RetiredUtc == null)
            .Select(c => c.Id)
            .ToListAsync(ct);
        foreach (var tf in travellers)
        {
            save.ClientHistories.Add(new ClientHistory
            {
                ClientId = tf,
                Kind = ClientHistoryKind.FirmTakeover,
                AtUtc = now,
                Line = Firms.TakeoverLine(target.Name, head.Name),
                Data = JsonSerializer.Serialize(new { firm = target.Id, parent = head.Name, buyer = head.Id }),
            });
        }

        var staff = await save.Clients.AsNoTracking()
            .Where(c => c.FirmId == head.Id && c.RetiredUtc == null)
            .Select(c => c.Id)
            .ToListAsync(ct);

        // Only clients working directly for the buyer celebrate, not those of its subsidiaries.
        await ClientStateWrites.BeginAsync(save, staff, "Celebrating", "Celebrating the " + target.Name + " deal", now, _charters?.Clients.Styles.States, ct);

        // The named filter is skipped, but deleted companies are still excluded by hand; the query
        // runs only inside AnyAsync.
        var preferred = save.Companies.IgnoreQueryFilters(["Company"]).Where(c => c.DeletedUtc == null).Select(c => c.Id);
        var p = head.PreferredCompanyId is { } hp && await preferred.AnyAsync(id => id == hp, ct)
            ? (Guid?)hp : null;
        var standings = await FirmAccountStore.StandingsAsync(save, target.Id, a, ct);
        // Negative hold days are clamped, so the hold never ends before now.
        var hold = now.AddDays(Math.Max(0, _options.Takeover.PreferredHoldDays));
        var told = new HashSet<Guid>();
        // The preferred company keeps its hold on the firm, and hears it first; a line passed in is
        // told once to each company.
        void Prefer(Guid company, string? line = null)
        {
            if (line is null)
            {
                target.PreferredCompanyId = company;
                target.PreferredSinceUtc = now;
                target.PreferredHeldUntilUtc = hold;
            }
            if (told.Add(company)) news.Add(company, line ?? Firms.KeptLine(target.Name), BoughtKind);
        }
        // Runs only when the buyer's preferred company already stands open with the target.
        if (p is { } buyerOperator
            && standings.Any(s => s.CompanyId == buyerOperator && s.Open))
        {
            Prefer(buyerOperator);
        }

        // Roadshows the acquired firm had set are called off before its accounts are put at risk.
        await CallOffRoadshowsAsync(save, target.Id, target.Name + " has been bought by " + head.Name, now, Prefer, ct);

        var risked = await FirmAccountStore.PutAtRiskAsync(save, target, now, a, ct);
        foreach (var fa in risked.Where(fa => fa.CompanyId == p).ToList()) // only the preferred company's account leaves the risk list
        {
            // Removed from both the context and the local list, so later counts and news skip it.
            save.FirmAccounts.Remove(fa);
            risked.Remove(fa);
        }

        // With no preferred company, each account at risk is weighed against its company's
        // relation to the buyer's operator: a preferred relation takes the account off the books,
        // a known one adds rival trips to it.
        if (!p.HasValue
            && _relations is { Enabled: true }
            && risked.Count > 0
            && await FirmAccountStore.BuyerOperatorAsync(save, head.Id, ct) is var owner
            && owner is not null)
        {
            foreach (var fa in risked.ToList())
            {
                switch ((await _relations.OfAsync(save, fa.CompanyId, owner.Value.Item1, now, ct)).Standing)
                {
                    case RelationStanding.Partner:
                        save.FirmAccounts.Remove(fa);
                        risked.Remove(fa);
                        break;
                    case RelationStanding.Rival:
                        // Stored as a negative number; with KeepTrips 3 and RivalExtraTrips 2, the
                        // news line below reports 3 - (-2) = 5 trips.
                        fa.KeptTrips = -Math.Max(0, _options.Takeover.RivalExtraTrips);
                        break;
                }
            }
        }
        foreach (var fa in risked)
        {
            // Math.Min ignores any positive KeptTrips, so only the rival extra is added to the
            // count.
            news.Add(fa.CompanyId, Firms.AtRiskLine(target.Name, head.Name, fa.AtRiskUntilUtc, a, a.KeepTrips - Math.Min(0, fa.KeptTrips)), BoughtKind);
            told.Add(fa.CompanyId);
        }

        // Falls back on the preferred company when no account is left at risk and it has had no
        // news yet.
        if (risked.Count == 0 && p.HasValue && !told.Contains(p.Value))
        {
            Prefer(p.Value);
        }

        foreach (var operatorId in await KnowersAsync(save, target.Id, ct))
        {
            // HashSet.Add returns false for an id already told, so no one gets a second line.
            if (told.Add(operatorId))
            {
                news.Add(operatorId, FirmLife.SignedLine(target.Name, head.Name), BoughtKind);
            }
        }
        news.Public.Add(new FirmPublicLine(BoughtKind, FirmLife.BuysPublic(head.Name, target.Name), target, [head, target], target.Id));
        // The people count is every unretired client in the network, not only those in the target
        // firm.
        _logger.LogInformation("Firm {Target} signed to {Buyer}: {People} people, {Risked} accounts at risk",
            target.Name, head.Name, travellers.Count, risked.Count);
    }
}
