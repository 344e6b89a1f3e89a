/*
 * Turns a client's project into a contract offered to one company, inside the caller's context:
 * it only adds and edits tracked rows, so nothing is stored until the caller saves.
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
    private async Task OfferProjectAsync(SaveDbContext save, Client client, ClientProject p,
        IReadOnlyList<ClientAgendaEntry> dates, Guid companyId, string who, string whose,
        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, WorldGeo geo, DateTime now, CancellationToken ct)
    {
        if (_contracts is not { Enabled: true })
            return;
        // The local check also catches contracts added to this context but not yet saved; it
        // ignores status, so any tracked contract for this client blocks a new offer.
        var alreadyOut = await save.Contracts.AnyAsync(x => x.ClientId == client.Id
            && (x.Status == ContractStatus.Offered || x.Status == ContractStatus.Active), ct)
            || save.Contracts.Local.Any(x => x.ClientId == client.Id);
        if (alreadyOut)
            return;
        var thread = dates.Where(d => d.ProjectId == p.Id).ToList();
        if (thread.Count == 0)
            return;
        // The thread's largest party picks the first profile, in class order, that seats it.
        var party = thread.Max(d => d.Party);
        var profile = profiles.Values.Where(x => x.MaxPax >= party)
            .OrderBy(x => x.Class).FirstOrDefault();
        if (profile is null)
            return;
        var market = await CountryAsync(client.HomeIcao, ct);
        var draft = ContractOffers.Project(client, p, thread, profile, (from, to) => AwayNm(geo, from, to), now,
            _contracts, _economy, new Random(StableSeed($"{p.Id:N}:offer")), market,
            _cabin, _options.LongHaul.AugmentedCrew);
        if (draft is null)
            return;
        var contract = draft.Contract;
        contract.OfferedToCompanyId = companyId;
        // With DirectOfferHours of 48, the offer lapses 48 hours after now.
        contract.OfferExpiresUtc = now.AddHours(_contracts.DirectOfferHours);
        save.Contracts.Add(contract);
        save.ContractOccurrences.AddRange(draft.Occurrences);
        p.ContractId = contract.Id;
        // Every untouched entry in dates is marked, not only those in this project's thread.
        foreach (var e in dates.Where(e => e.Status == AgendaStatus.Planned))
            e.Status = AgendaStatus.Contracted;

        TellAfterSave(companyId,
            $"{who} offers you {whose} project as a short contract: {p.Title}, {draft.Occurrences.Count} flights "
            + $"at {Usd.Text(contract.PricePerOccurrence)} a flight. It's yours alone until "
            + $"{ContractService.Stamp(contract.OfferExpiresUtc!.Value)} (Charter board, Contracts).", now);
        _logger.LogInformation(
            "Project {Project} offered as contract {Key} to company {Company}",
            p.Id, contract.ContractKey, companyId);
    }
}
