/*
 * Finds, for each eligible client, its most loyal relation to a live company, builds a season or
 * shuttle contract draft for it, and marks the draft as offered to that company alone until an
 * expiry. The shared busy set limits each client to one offer across the turn. Each offer is added
 * to the context, posted to the company's news and logged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>Offers a contract directly to the company each loyal, non-dormant client favours most, held for that company alone for a limited time.</summary>
    private async Task DirectOffersAsync(SaveDbContext db, DrawWorld world, HashSet<Guid> busy, List<string> news, DateTime now, CancellationToken ct)
    {
        var week = Week(now);
        var companies = (await db.Companies.AsNoTracking()
            .Where(c => c.DeletedUtc == null)
            .Select(c => c.Id)
            .ToListAsync(ct)).ToHashSet();
        // Sorting by loyalty, highest first, means each client's most loyal relation comes first.
        // The live-company, busy and DirectOfferDue filters then run in memory after the query.
        var relations = (await db.ClientRelations.AsNoTracking()
            .Where(r => r.Loyalty >= options.DirectOfferMinLoyalty && !r.IsDormant)
            .OrderByDescending(r => r.Loyalty)
            .ToListAsync(ct))
            .Where(r => companies.Contains(r.CompanyId) && !busy.Contains(r.ClientId) && DirectOfferDue(r, week))
            .ToList();
        if (relations.Count == 0) return;

        var ids = relations.Select(r => r.ClientId).Distinct().ToList();
        // Only corporate clients with a Company, or clients with the team-travel archetype, are
        // loaded. Relations whose client is missing from this dictionary are skipped below.
        var clients = await db.Clients
            .Where(c => ids.Contains(c.Id)
                && ((c.Group == ClientGroup.Corporate && c.Company != null) || c.ArchetypeId == "team-travel"))
            .ToDictionaryAsync(c => c.Id, ct);

        foreach (var rel in relations)
        {
            // Busy is checked again here because offers made earlier in this loop add clients to
            // it.
            if (busy.Contains(rel.ClientId) || !clients.TryGetValue(rel.ClientId, out var client)) continue;
            var draft = client.ArchetypeId == "team-travel"
                ? await SeasonDraftAsync(db, client, world, now, ct)
                : await ShuttleDraftAsync(client, world, now, ct);
            // Skips the client when no draft can be built or its contract key is already taken.
            if (draft is null || await KeyTakenAsync(db, draft.Contract.ContractKey, ct)) continue;

            var k = draft.Contract;
            k.Status = ContractStatus.Offered;
            k.OfferedToCompanyId = rel.CompanyId;
            // For example, a DirectOfferHours of 48 at 09:00 gives an expiry of 09:00 two days
            // later.
            k.OfferExpiresUtc = now.AddHours(options.DirectOfferHours);
            Add(db, draft);
            // Marks the client so that its other relations make no second offer this turn.
            busy.Add(client.Id);
            Tell(news, rel.CompanyId,
                $"{Who(k)} offers you its {Kind(k)} {Route(k)}: {ContractRules.Tag(k)}, {Usd.Text(k.PricePerOccurrence)} a flight. "
                + $"It's yours alone until {Stamp(k.OfferExpiresUtc!.Value)} (Charter board, Contracts).",
                now);
            log.LogInformation("Contract {Key} offered directly to company {Company} (loyalty {Loyalty:0})",
                k.ContractKey, rel.CompanyId, rel.Loyalty);
        }
    }
}
