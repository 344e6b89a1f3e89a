/*
 * Accepts a contract offered directly to the company: it checks the offer is open, gathers every
 * reason the chosen aircraft, client or reputation rules would refuse it, and otherwise awards the
 * contract and saves. Callers get back a list of refusal messages, which is empty on success.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>EF-backed implementation of <see cref="IContractService" />; thin shell around
/// the pure transitions in <see cref="BelveRo.Core.Contracts.ContractRules" />.</summary>
public sealed partial class ContractService : IContractService
{

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> AcceptOfferAsync(Guid contractId, Guid aircraftId,
        CancellationToken ct = default)
    {
        // Everything below runs inside the scope from _game.EnterAsync, which is released on every
        // return path, including early ones.
        using (await _game.EnterAsync(ct))
        {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var now = Now;
        var company = await db.Companies.SingleAsync(ct);
        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
        // A missing, taken, expired or other-company offer all get the same single message,
        // returned before any aircraft checks run.
        if (c is null || c.Status != ContractStatus.Offered
            || c.OfferedToCompanyId != company.Id || c.OfferExpiresUtc <= now)
            return ["This offer is no longer open."];

        var occ = await db.ContractOccurrences.Where(o => o.ContractId == c.Id)
            .OrderBy(o => o.Sequence).ToListAsync(ct);
        var aircraft = await db.Aircraft.Include(a => a.Type)
            .SingleOrDefaultAsync(a => a.Id == aircraftId, ct);

        var blockers = await AircraftBlockers(db, c, occ, aircraft, ct);

        if (c.ClientId is { } clientId)
        {
            // A dormant relation between this client and company adds a refusal.
            var refusedTwice = await db.ClientRelations.AsNoTracking()
                .AnyAsync(r => r.ClientId == clientId && r.CompanyId == company.Id && r.IsDormant, ct);
            if (refusedTwice) blockers.Add($"{c.ClientName} won't fly with you again.");
        }

        var floor = ReputationRules.FloorBlocker(ContractRules.StandIn(c, occ), company, reputation);
        if (floor is not null) blockers.Add(floor);

        // Refusals are collected before returning, so the caller sees every reason at once.
        if (blockers.Count > 0) return blockers;

        Award(c, occ, company.Id, aircraft!, c.OfferPrice, now);
        await PostTakenAsync(db, c, company.Name, c.Price, false, ct);
        // One save persists the award and what PostTakenAsync recorded.
        await db.SaveChangesAsync(ct);
        log.LogInformation(
            "Contract {Key} taken by {Company} with {Reg} at {Price:N0} USD ({Legs} flights, offered directly)",
            c.ContractKey, company.Name, aircraft!.Registration, c.Price, occ.Count);
        // An empty list signals success.
        return Array.Empty<string>();
        }
    }
}
