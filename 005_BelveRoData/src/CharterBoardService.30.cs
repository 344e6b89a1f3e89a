/*
 * Reports live charter-board demand by region and turns a client's project into a contract offered
 * to one company. RegionBoardCountsAsync opens its own context and counts matching trips per
 * region. MaybeOfferAsync works inside the caller's context and only adds and edits tracked rows,
 * so nothing is stored until the caller saves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Charters;
using BelveRo.Core.Companies;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    public async Task<IReadOnlyDictionary<string, int>> RegionBoardCountsAsync(CancellationToken ct)
    {
        await using var save = await this.contextFactory.CreateDbContextAsync(ct);
        // Read once so every trip is compared with the same instant; a trip expiring exactly now
        // is left out because the test is strict.
        var now = this.clock.GetUtcNow().UtcDateTime;
        // Regions with no matching trip are missing from the result rather than mapped to zero.
        return await save.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.OnBoard && t.RegionId != null
                        && t.ExpiresUtc > now && t.TenderKind == 0 && !t.DirectToPlayer)
            .GroupBy(t => t.RegionId!)
            .Select(t => new { Region = t.Key, Count = t.Count() })
            .ToDictionaryAsync(x => x.Region, x => x.Count, ct);
    }

    private async Task MaybeOfferAsync(Client client, WorldGeo geo, SaveDbContext save,
        IReadOnlyList<ClientAgendaEntry> dates, IReadOnlyDictionary<AircraftClass, ClassProfile> profiles,
        ClientProject p, DateTime now, Guid companyId, string who, string whose, CancellationToken ct)
    {
        if (this.contractOptions is not { Enabled: true })
            return;
        // The local check also catches contracts added to this context but not yet saved; it
        // ignores status, so any tracked contract for this client blocks a new offer.
        var alreadyOut = await save.Contracts.AnyAsync(x => x.ClientId == client.Id
            && (x.Status == ContractStatus.Offered || x.Status == ContractStatus.Active
                || x.Status == ContractStatus.Active), ct)
            || save.Contracts.Local.Any(x => x.ClientId == client.Id);
        if (alreadyOut)
            return;
        var thread = dates.Where(d => d.ThreadProjectId == p.Id).ToList();
        if (thread.Count == 0)
            return;
        // The thread's largest party picks the first profile, in class order, whose threshold does
        // not exceed it; party 10 with thresholds 4 and 12 leaves only the 4 profile.
        var party = thread.Max(d => d.Party);
        var profile = profiles.Values.Where(x => x.Threshold <= party)
            .OrderBy(x => x.Class).FirstOrDefault();
        if (profile is null)
            return;
        var market = await this.CountryAsync(client.HomeIcao, ct);
        var draft = ContractOffers.Project(client, p, thread, profile, (from, to) => geo.DistanceNm(from, to), now,
            this.contractOptions, this.countries, new Random(StableSeed($"{p.Id:N}:offer")), market,
            this.airports, this.compliance.LongHaul.AugmentedCrew);
        if (draft is null)
            return;
        var contract = draft.Contract;
        contract.OfferedToCompanyId = companyId;
        // With DirectOfferHours of 48, the offer lapses 48 hours after now.
        contract.OfferExpiresUtc = now.AddHours(this.contractOptions.DirectOfferHours);
        save.Contracts.Add(contract);
        save.ContractOccurrences.AddRange(draft.Occurrences);
        p.ContractId = contract.Id;
        // Every untouched entry in dates is marked, not only those in this project's thread.
        foreach (var e in dates.Where(e => e.Status == AgendaStatus.Untouched))
            e.Status = AgendaStatus.WonBuilt;

        this.TellAfterSave(companyId,
            $"{who} offers you {whose} project as a short contract: {p.Title}, {draft.Occurrences.Count} flights "
            + $"at {Usd.Text(contract.PricePerOccurrence)} a flight. It's yours alone until "
            + $"{ContractService.Stamp(contract.OfferExpiresUtc!.Value)} (Charter board, Contracts).", now);
        this.logger.LogInformation(
            "Project {Project} offered as contract {Key} to company {Company}",
            p.Id, contract.ContractKey, companyId);
    }
}
