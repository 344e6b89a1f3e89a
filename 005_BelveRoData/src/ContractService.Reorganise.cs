/*
 * Closes out an acquired operator's accepted non-shuttle contracts that end more than a week out,
 * and drafts follow-on offers for the buyer. Each contract's rostered occurrences are settled as
 * buyouts and the contract is marked bought out. The whole weeks from the Monday on or after its
 * last flown departure to its old end decide whether a follow-on is drafted. Passenger contracts
 * with a known class profile get a shuttle-term draft, client contracts a season draft from that
 * Monday, and each draft is repriced at the old contract's rate.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    public async Task<int> ReorganiseSeasonsAsync(Guid operatorId, string operatorName, Guid buyerId, DateTime now,
        SaveDbContext db, CancellationToken ct)
    {
        var weekOut = now.AddDays(7);
        var contracts = await db.Contracts.IgnoreQueryFilters(["Company"])
            .Where(c => c.OperatorId == operatorId && c.Status == ContractStatus.Active
                        && c.EndsUtc > weekOut && c.Kind != ContractKind.Shuttle)
            .ToListAsync(ct);
        if (contracts.Count == 0) return 0;

        var drawn = 0;
        // The world is drawn at most once, and only when some contract has a whole week left to
        // carry.
        DrawWorld? world = null;

        foreach (var c in contracts)
        {
            var occurrences = await db.ContractOccurrences.IgnoreQueryFilters(["Company"])
                .Where(o => o.ContractId == c.Id)
                .ToListAsync(ct);

            // The boundary is the latest flown departure, or now if nothing has flown; it is
            // clamped to now so the follow-on never starts in the past.
            var boundary = occurrences.Where(o => o.Status == OccurrenceStatus.Flown)
                .Select(o => o.DepartsUtc).DefaultIfEmpty(now).Max();
            if (boundary < now) boundary = now;

            foreach (var o in occurrences.Where(o => o.Status == OccurrenceStatus.Booked))
            {
                o.Status = OccurrenceStatus.Waived;
                o.Note = $"{operatorName} was bought.";
                o.SettledUtc = now;
            }

            c.Status = ContractStatus.Ended;
            c.EndedUtc = now;
            c.EndNote = $"{operatorName} was bought: its weeks left went to its buyer.";

            var monday = ContractSchedule.MondayOnOrAfter(DateOnly.FromDateTime(boundary));
            // Example: if the old end is 21.5 days after that Monday, 21.5 / 7 = 3.07 floors to 3
            // weeks; under one week the contract stays closed with no offer.
            var shifted = (int)Math.Floor((c.EndsUtc - monday.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)).TotalDays / 7.0);
            if (shifted < 1) continue;

            world ??= await DrawWorldAsync(db, ct);
            ContractDraft? carry = null;
            if (c.Kind == ContractKind.Shuttle && world.Profiles.TryGetValue(c.MinClass, out var profile))
            {
                // Weeks and EndsUtc are swapped so the next term is drafted as if the contract ran
                // the shifted weeks to the boundary, then restored so the closed contract keeps
                // its own term.
                var carried = c.Weeks;
                var carriedEnds = c.EndsUtc;
                c.Weeks = shifted;
                c.EndsUtc = boundary;
                var legs = occurrences.Count > 0 ? occurrences : PatternLegs(c, world);
                carry = ContractOffers.NextShuttleTerm(c, legs, profile, now, options, economy,
                    await board.CountryAsync(c.OriginIcao, ct), charter.LongHaul.AugmentedCrew);
                c.Weeks = carried;
                c.EndsUtc = carriedEnds;
            }
            else if (c.Kind == ContractKind.Shuttle && c.ClientId is { } clientId
                     && await db.Clients.FindAsync(new object[] { clientId }, ct) is { } cl)
            {
                carry = await SeasonDraftAsync(db, cl, world, now, ct, startMonday: monday);
            }
            if (carry is null) continue;
            // A draft whose key already exists is skipped, so a repeated run adds no duplicate
            // offer.
            if (await KeyTakenAsync(db, carry.Contract.ContractKey, ct)) continue;

            carry.Contract.OfferPrice = ContractRules.Money(carry.Contract.MarketPrice * ContractRules.Rate(c));
            // The offer total is split across the draft's occurrences by Shares, weighted from
            // their market prices.
            var shares = ContractRules.Shares(carry.Occurrences.Select(l => l.MarketPrice).ToList(),
                carry.Contract.OfferPrice);
            for (var i = 0; i < carry.Occurrences.Count; i++)
            {
                carry.Occurrences[i].Price = shares[i];
                carry.Occurrences[i].CompanyId = null;
            }

            carry.Contract.Status = ContractStatus.Offered;
            carry.Contract.OfferedToCompanyId = buyerId;
            carry.Contract.OfferExpiresUtc = now.AddHours(options.DirectOfferHours);
            Add(db, carry);
            drawn++;
            log.LogInformation("{Operator}'s contract {Key} offered on to its buyer: {Weeks} weeks at its rate",
                operatorName, c.ContractKey, carry.Contract.Weeks);
        }
        // Counts only offers drafted, not contracts closed.
        return drawn;
    }
}
