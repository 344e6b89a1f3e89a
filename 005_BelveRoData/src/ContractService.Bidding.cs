/*
 * Checks the player's bid on a tender and records it, returning either the reasons for refusal or
 * an empty list. BidAsync holds the game gate for the whole call and loads the contract, company,
 * occurrences and aircraft from its own context. It then collects blockers from the contract
 * rules, the aircraft check, the reputation floor and any dormant client relation. Only when none
 * apply does it create or update the company's single bid, save it and log it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// Tender-world writes against the save: place a bid. Everything here owns its DB context and wraps the work in the
/// save's write gate.
/// </summary>
public sealed partial class ContractService : IContractService
{
    public async Task<IReadOnlyList<string>> BidAsync(Guid contractId, Guid aircraftId, decimal pricePerFlight, CancellationToken ct)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);

        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
        if (c is null) return new[] { "This tender is gone." };   // somebody else won it, or the client called it off

        // SingleAsync throws unless the save holds exactly one company.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // The checks and the stored bid both use this normalized price, so they always agree.
        pricePerFlight = ContractRules.Money(pricePerFlight);

        var occurrences = await db.ContractOccurrences.AsNoTracking()
            .Where(o => o.ContractId == c.Id)
            .OrderBy(o => o.Sequence)
            .ToListAsync(ct);
        var aircraft = await db.Aircraft.Include(a => a.Type).SingleOrDefaultAsync(a => a.Id == aircraftId, ct);

        // Everything that would refuse the bid, in one list: what the contract itself rules out, what the fleet can't do,
        // and what the client's written against this company.
        var blockers = ContractRules.BidBlockers(c, pricePerFlight, Now, Tenders).ToList();
        blockers.AddRange(await AircraftBlockers(db, c, occurrences, aircraft, ct));
        // A null result from the floor check adds nothing.
        if (ReputationRules.FloorBlocker(ContractRules.StandIn(c, occurrences), company, reputation) is { } floor) blockers.Add(floor);

        if (c.ClientId is { } clientId)
        {
            var dormant = await db.ClientRelations.AsNoTracking()
                .AnyAsync(r => r.ClientId == clientId && r.CompanyId == company.Id && r.IsDormant, ct);
            if (dormant) blockers.Add($"{c.ClientName} won't fly with you again.");
        }

        // Returning here means a refused bid writes nothing.
        if (blockers.Count > 0) return blockers;

        // One bid per company per contract.
        var bid = await db.ContractBids.FirstOrDefaultAsync(b => b.ContractId == c.Id && b.IsPlayer && b.CompanyId == company.Id, ct);
        // A new row is added only when the company has none, so the assignments below fill both a
        // new bid and a re-bid.
        bid ??= db.ContractBids.Add(new ContractBid { ContractId = c.Id, BidderName = company.Name, IsPlayer = true, CompanyId = company.Id }).Entity;

        bid.AircraftId = aircraft!.Id;
        bid.AircraftType = aircraft.Type.JetCardName;
        bid.AircraftClass = aircraft.Type.Class;
        bid.Price = pricePerFlight;
        // This is a snapshot of the company's reputation with the contract's client group when the
        // bid is placed.
        bid.Reputation = company.Reputation(c.ClientGroup);
        bid.PlacedUtc = Now;                                                      // a re-bid goes back to the back of the queue
        await db.SaveChangesAsync(ct);

        log.LogInformation("Bid {Price:N0} USD a flight with {Reg} on contract {Key} (client's price {Expected:N0})",
            pricePerFlight, aircraft.Registration, c.ContractKey, ContractRules.ExpectedPerOccurrence(c));
        // An empty list tells the caller the bid was accepted.
        return Array.Empty<string>();
    }

    /// <summary>Takes the company's bid on a tender back; a contract it has not bid on is left alone.</summary>
    public async Task WithdrawBidAsync(Guid contractId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        db.ContractBids.RemoveRange(await db.ContractBids
            .Where(b => b.ContractId == contractId && b.IsPlayer && b.CompanyId == company.Id).ToListAsync(ct));
        await db.SaveChangesAsync(ct);
    }
}
