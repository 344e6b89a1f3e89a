/*
 * Decides whether a company may buy an operator right now, returning a refusal message from the
 * first check that fails, or otherwise whatever the cap check returns. The checks run cheapest
 * first: the world switch, the gates judged from the buyer's facts, and the operator's trading
 * state. Only then come the database reads that feed the cap and cooldown rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
    public async Task<string?> BuyAsync(
        Company company,
        Operator op,
        BuyerFacts facts,
        IReadOnlyList<AcquisitionGate> gates,
        DateTime now,
        SaveDbContext db,
        CancellationToken ct)
    {
        // This check comes before any database work, so a paused world never queries deals.
        if (!_options.Enabled) return "Buying operators is paused in this world.";

        var gate = Acquisitions.GateProblem(facts, gates);
        if (gate is not null) return gate;

        var trading = NotTrading(op, now);
        if (trading is not null) return trading;

        // Every cap runs off one read of this company's deals. The walk-away
        // memory covers declines and agents that slipped away, both.
        var deals = await db.OperatorDeals.AsNoTracking()
            .Where(d => d.CompanyId == company.Id)
            .Select(d => new
            {
                d.Status,
                d.OperatorId,
                d.RegionId,
                d.ClosedUtc,
                d.EndedUtc
            })
            .ToListAsync(ct);
        // Max over nullable dates gives null when no deal matches, so a first ask leaves reAskUtc
        // null below.
        var lastAsked = deals.Where(d => d.OperatorId == op.Id).Max(d => d.EndedUtc);
        var openCount = deals.Count(d => OperatorDeal.Open.Contains(d.Status));
        var lastEnded = deals.Where(d => d.Status == OperatorDealStatus.Closed).Max(d => d.ClosedUtc);
        var captured = deals.Count(d => d.OperatorId == op.Id);
        var walkedAway = deals.Where(d => d.OperatorId == op.Id && d.Status is OperatorDealStatus.Declined or OperatorDealStatus.Closed);
        var lastWalkedAway = walkedAway.Max(d => d.EndedUtc);

        // The operator may still be in open talks with another company.
        var inTalksElsewhere = await OpenDeals(db.OperatorDeals.IgnoreQueryFilters(["Company"]).AsNoTracking())
            .AnyAsync(d => d.OperatorId == op.Id && d.CompanyId != company.Id, ct);

        return Acquisitions.CapProblem(
            openCount,
            lastEnded,
            captured,
            declinedUntilUtc: lastWalkedAway?.AddDays(_options.DeclinedCooldownDays),
            underOfferToOther: inTalksElsewhere,
            now,
            _options,
            askAgainUtc: lastAsked?.AddDays(_options.ReaskCooldownDays));
    }
}
