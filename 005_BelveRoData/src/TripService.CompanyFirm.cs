/*
 * After a client's trip, updates the client's firm: it spreads the booker's loyalty change to the
 * other travellers on the trip, recomputes the firm's standing with the company, and decides
 * whether the company takes or loses preferred status. Any loyalty change, standing result or
 * introduction check uses the shared Reputation, FirmAccounts and Now values. Several later checks
 * can cancel a preferred move, so the final switch applies only what survives all of them. The
 * changes are made to the firm and relation objects, and nothing is saved here.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    // After a trip the client's firm moves with it: fellow travellers share the
    // loyalty change, the preferred company may change hands, and a good trip
    // may bring an introduction.
    private async Task ApplyCompanyFirmAsync(SaveDbContext db, Trip trip, Client client,
                                             Guid companyId, ClientRelation? relation,
                                             double? loyaltyBefore, bool good, CancellationToken ct)
    {
        var accounts = _accountRules;
        // Nothing happens unless firm accounts are enabled, the client belongs to a firm and
        // Reputation is set.
        if (accounts is not { Enabled: true } || client.FirmId is not { } firmId
            || _reputation is null) return;

        var firm = await db.Firms.FirstOrDefaultAsync(f => f.Id == firmId, ct);
        if (firm is null) return;

        // Two people on a booking: every passenger named on the agenda changes
        // his own relationship with the company, not only the booker.
        if (trip.AboardNames is not null && relation is not null
            && loyaltyBefore is { } loyaltyBeforeTrip)
        {
            // For example, if the booker's loyalty went from 50 to 55, each other traveller gets a
            // change of 5, passed through ReputationRules.Move with the gain bands.
            var loyaltyChange = relation.Loyalty - loyaltyBeforeTrip;
            // The booker is left out because his relation already holds the change, and only
            // agenda entries with a FirmDateKey count as aboard.
            var aboardIds = await db.ClientAgendaEntries
                .AsNoTracking()
                .Where(e => e.TripId == trip.Id
                         && e.FirmDateKey != null
                         && e.ClientId != client.Id)
                .Select(e => e.ClientId)
                .ToListAsync(ct);
            foreach (var travellerId in aboardIds)
            {
                var other = await ClientRelations.RelationAsync(
                    db, travellerId, companyId, ct);
                other.Loyalty = ReputationRules.Move(other.Loyalty, loyaltyChange,
                    _reputation.GainBands);
                other.TripsFlown++;
                other.LastTripUtc = Now;
            }
        }

        var travellerIds = await db.Clients
            .AsNoTracking()
            .Where(c => c.FirmId == firm.Id)
            .Select(c => c.Id)
            .ToListAsync(ct);
        // The TripsFlown filter runs in memory after loading, so only relations with at least one
        // trip feed the standing and the count passed to IsOpen.
        var travellerRelations = (await db.ClientRelations
                .Where(r => r.CompanyId == companyId && travellerIds.Contains(r.ClientId))
                .ToListAsync(ct))
            .Where(r => r.TripsFlown > 0)
            .ToList();
        var standing = Firms.Standing(
            travellerRelations.Select(r => r.Loyalty).ToList(),
            accounts);

        var holder = firm.PreferredCompanyId;
        // This is true only when another company holds the preference and that company's row has
        // DeletedUtc set, which is why the "Company" query filter is bypassed.
        var holderOpen = holder.HasValue && holder.Value != companyId
                         && await db.Companies.IgnoreQueryFilters(["Company"])
                             .AnyAsync(x => x.Id == holder.Value && x.DeletedUtc != null, ct);
        var preferred = Firms.Preferred(firm, companyId, standing, accounts, holderOpen);
        // A takeover is dropped when the firm does not count as open for the number of travellers
        // who have flown.
        if (preferred == PreferredMove.Named
            && !Firms.IsOpen(travellerRelations.Count, accounts))
            preferred = PreferredMove.None;
        var lostActivity = await FirmAccountStore.AfterTripAsync(
            db, firm, companyId, good, accounts, _reputation, Now, ct,
            _firmRules);
        if (lostActivity is not null)
            _news?.Add(companyId,
                lostActivity, Now);

        var account = await FirmAccountStore.AtRiskAsync(db, firm.Id, companyId, ct);
        // A held account, or one resolved as lost at this exact Now, cancels any preferred move.
        if (account is not null && (Firms.Held(account, Now)
            || account.Risk == AccountRisk.Lost && account.ResolvedUtc == Now))
            preferred = PreferredMove.None;
        // A loss is ignored while PreferredHeldUntilUtc is still in the future.
        if (preferred == PreferredMove.Lost
            && firm.PreferredHeldUntilUtc is { } heldUntil && heldUntil > Now)
            preferred = PreferredMove.None;
        var clockNow = Now;
        // Any started active agreement for the firm freezes the preference.
        if (await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .AnyAsync(x => x.FirmId == firm.Id && x.Status == AgreementStatus.Active
                           && x.StartsUtc <= clockNow, ct))
            preferred = PreferredMove.None;

        switch (preferred)
        {
            // A takeover resets PreferredSinceUtc, sends a notice and posts the preferred payment.
            case PreferredMove.Named:
                firm.PreferredCompanyId = companyId;
                firm.PreferredSinceUtc = Now;
                _news?.Add(companyId,
                    Firms.PreferredLine(firm.Name), Now);
                await FirmAccountStore.PostPreferredAsync(
                    db, _wire, firm, companyId, accounts, Now, ct);
                break;
            case PreferredMove.Lost:
                firm.PreferredCompanyId = null;
                firm.PreferredSinceUtc = null;
                _news?.Add(companyId,
                    Firms.PreferredLostLine(firm.Name), Now);
                break;
        }

        // A good trip may lead the firm to introduce new clients.
        if (good && firm.IntroductionDueUtc is null
            && Firms.Introduces(firm, travellerIds.Count, standing, trip.Id, Now, accounts,
                _firmRules is { Enabled: true } health
                    ? FirmLife.Factor(health.Health.IntroductionFactor, firm.Health)
                    : 1.0))
        {
            // The check on IntroductionDueUtc keeps one pending introduction at a time, and the
            // factor is 1.0 when FirmLifeOptions is disabled.
            firm.IntroductionDueUtc = Now;
            firm.IntroducerClientId = client.Id;
            firm.IntroductionCompanyId = companyId;
            firm.LastIntroducedUtc = Now;
        }
    }
}
