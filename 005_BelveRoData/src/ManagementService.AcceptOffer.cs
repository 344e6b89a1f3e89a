/*
 * Accepts an open management offer and turns it into a managed aircraft in the company's fleet.
 * Checks run in a fixed order, and the first failure returns its one message with nothing saved.
 * After the checks pass, the method builds the aircraft, removes the source listing, activates the
 * agreement, books the first fee and may queue a news post. One SaveChangesAsync commits all of
 * it, and only after that are the event and log entry written. An empty list means success.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Management;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class ManagementService : IManagementService
{
    /// <summary>The company accepts the offer, and its aircraft is in the fleet the same moment.</summary>
    public async Task<IReadOnlyList<string>> AcceptOfferAsync(Guid offerId, Guid? pilotId, CancellationToken ct = default)
    {
        // The scope from EnterAsync is disposed only when the method returns, so all the work
        // below runs inside it.
        using var deaths = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // One timestamp is read once so the aircraft, agreement, ledger and event times all match.
        var now = Now;
        var company = await db.Companies.SingleAsync(ct);
        var offer = await db.ManagementAgreements.SingleOrDefaultAsync(a => a.Id == offerId, ct);
        // An offer whose expiry equals now already counts as closed.
        if (offer is null || offer.Status != ManagementStatus.Offered || offer.OfferExpiresUtc <= now)
            return new[] { "This offer is no longer open." };
        if (!_options.Enabled) return new[] { "Managed aircraft are off." };

        var type = await db.AircraftTypes
            .AsNoTracking()
            .SingleOrDefaultAsync(t => t.JetCardName == offer.TypeName, ct);
        if (type is null) return new[] { "The game no longer has this aircraft's type." };

        var (classes, managed) = await ClassesAsync(db, company.Id, ct);
        // The cap is tested with this jet among the managed: its open offer is already counted.
        if (!Management.CapHolds(
            classes, managed, _options))
            return new[] { $"At the cap. {Management.CapWords(_options)}" };

        var holdsJetCard = await db.JetCards.AnyAsync(c => c.ClientId == offer.ClientId
            && c.Status == JetCardStatus.Active, ct);
        if (holdsJetCard)
            return new[] { $"{offer.OwnerName} holds a jet card with the company." };
        // This drops the query filter named after Company, and it skips this offer itself, so only
        // a different active or delinquent agreement for the same client blocks acceptance.
        var alreadyManaged = await db.ManagementAgreements.IgnoreQueryFilters([nameof(Company)])
            .AnyAsync(a => a.ClientId == offer.ClientId
                && a.Id != offer.Id
                && (a.Status == ManagementStatus.Active || a.Status == ManagementStatus.Notice), ct);
        if (alreadyManaged)
            return new[] { $"{offer.OwnerName}'s aircraft is managed already." };

        var problem = await PilotProblemAsync(db, pilotId, type, ct);
        if (problem is not null) return new[] { problem };

        // A listing is used only while it is neither rented nor sold; otherwise the jet is built
        // as if there were no listing.
        AircraftListing? listing = offer.ListingId is not Guid listingId
            ? null
            : await db.AircraftListings.SingleOrDefaultAsync(l => l.Id == listingId
                && l.RentedByCompanyId == null && l.SoldToOperatorUtc == null, ct);

        // The registration the owner chose is kept when the jet comes from a listing or the registration is free; otherwise give the jet a new one.
        var registration = offer.Registration;
        // This check ignores every query filter, but deleted aircraft are excluded, so their
        // registrations do not count as taken.
        if (listing is null && await db.Aircraft.IgnoreQueryFilters().AnyAsync(
            a => a.Registration == registration && a.DeletedUtc == null, ct))
            registration = await _fleet.NewRegistrationAsync(db, offer.BaseIcao, ct);

        // Without a listing, cycles are estimated from hours, for example 3200 hours divided by
        // 1.6 gives 2000 cycles.
        var jet = new Aircraft
        {
            CompanyId = company.Id, AircraftTypeId = type.Id, Registration = registration,
            LocationIcao = offer.BaseIcao, YearBuilt = offer.YearBuilt,
            AirframeHours = offer.AirframeHours, Cycles = listing?.Cycles ?? (int)(offer.AirframeHours / 1.6),
            ConditionPercent = offer.ConditionPercent, Tenure = AircraftTenure.Managed,
            ManagedForClientId = offer.ClientId, ManagementId = offer.Id, ExecutiveLayout = true,
            WearCheckedUtc = now, CreatedUtc = now, UpdatedUtc = now,
        };
        _fleet.SetMaintenanceHistory(jet, true, now);
        db.Aircraft.Add(jet);
        if (listing is not null) db.AircraftListings.Remove(listing);

        offer.Status = ManagementStatus.Active;
        offer.AircraftId = jet.Id;
        offer.Registration = registration;
        offer.PilotId = pilotId;
        offer.StartedUtc = now;
        offer.AllowanceYearFromUtc = now;
        // AddMonths clamps to the month's end, so an acceptance on 31 January gives a next fee on
        // the last day of February.
        offer.NextFeeUtc = now.AddMonths(1);
        offer.UpdatedUtc = now;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.ManagementIncome,
            Amount = offer.FeePerMonth,
            Description = $"Management fee: {offer.OwnerName}'s {type.DisplayName} {registration}, {now:MMM yyyy}",
        });

        // The post goes through the same context, so it is committed or lost together with the
        // rest.
        if (_newswire != null && _options.News.Enabled && offer.BaseIcao.Length > 0)
            _ = await _newswire.PostAsync(db, NewsPost.Airport(offer.BaseIcao, null, "management.won",
                ManagementNews.Headline(company.Name, type.DisplayName),
                ManagementNews.Key(offer.Id)) with { Weight = _options.News.Weight }, ct);

        await db.SaveChangesAsync(ct);

        // This runs only after a successful save, so a failed commit leaves no event or log entry.
        _news?.Add(company.Id,
            $"{offer.OwnerName} placed their {type.DisplayName} {registration} with the company, based at {offer.BaseIcao}: {Usd.Text(offer.FeePerMonth)} a month, {offer.SharePercent:0.#}% of its charters (Fleet).", now);
        _log.LogInformation("Management {Id}: {Owner}'s {Type} {Registration} placed with {Company}, {Fee:N0} USD/month",
            offer.Id, offer.OwnerName, type.JetCardName, registration, company.Name, offer.FeePerMonth);
        return [];
    }
}
