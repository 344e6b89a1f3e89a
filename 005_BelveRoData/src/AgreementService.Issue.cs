/*
 * Builds a firm's yearly travel agreement and adds it to the caller's SaveDbContext. It loads the
 * firm's clients, picks the lead traveller's class and looks up that class's hourly rate. It then
 * records a direct offer to the preferred company with a news line, or hands the agreement to
 * ToTenderAsync. The method itself never saves the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    /// <summary>
    /// Draws up a firm's yearly <see cref="TravelAgreement"/> in the class its lead traveller
    /// prefers, at that class's going hourly rate. A firm with a preferred company offers it
    /// straight to that company; every other agreement goes out to tender. There is no agreement
    /// when the firm has no clients or the class has no rate.
    /// </summary>
    private async Task<TravelAgreement?> IssueAgreementAsync(SaveDbContext db, Firm firm, DateTime now, long seed,
        List<string> news, CancellationToken ct)
    {
        // The query is read-only and loads only the three columns needed to choose the lead and
        // its class.
        var clients = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == firm.Id)
            .Select(c => new { c.Id, c.CreatedUtc, c.PreferredClass })
            .ToListAsync(ct);
        if (clients.Count == 0)
            return null;

        var lead = Firms.FirstTraveller(clients.Select(t => (t.Id, t.CreatedUtc)));
        // First throws unless FirstTraveller returns one of the loaded ids.
        var cls = clients.First(t => t.Id == lead).PreferredClass;
        // The rate is looked up under the class's rate key, not the class itself; a missing key
        // returns null before anything is added to the context.
        if (!economy.CharterRatesPerHour.TryGetValue(ClassProfiles.RateKey(cls), out var rate))
            return null;

        var agreement = new TravelAgreement
        {
            FirmId = firm.Id,
            FirmName = firm.Name,
            RegionId = firm.RegionId,
            HqIcao = firm.HqIcao,
            AgreementKey = Agreements.Key(firm.Id, now),
            Class = cls,
            ExpectedHours = Agreements.ExpectedHours(firm.MaxTravellers, options),
            BlockHours = Agreements.BlockHoursAsked(firm.Id, now.Year, CardsOn, options, seed),
            MarketRate = rate,
            CreatedUtc = now,
            UpdatedUtc = now,
        };

        if (firm.PreferredCompanyId is Guid companyId)
        {
            agreement.Status = AgreementStatus.Offered;
            agreement.OfferedToCompanyId = companyId;
            // OfferExpiresUtc is set here, so the .Value below is never null; with
            // DirectOfferHours of 48, an offer made at noon expires at noon two days later.
            agreement.OfferExpiresUtc = now.AddHours(options.DirectOfferHours);
            agreement.Percent = Agreements.DirectOfferPercent(options);
            db.TravelAgreements.Add(agreement);
            Tell(news, companyId,
                Agreements.OfferLine(firm.Name, ClassTag(cls), agreement.Percent, agreement.OfferExpiresUtc.Value), now);
        }
        else
        {
            // The agreement is added before ToTenderAsync so the tender step works on a tracked
            // entity.
            db.TravelAgreements.Add(agreement);
            await ToTenderAsync(db, agreement, seed, now, ct);
        }

        // On the tender path, the logged Status is whatever ToTenderAsync left.
        logger.LogInformation("Agreement {Key}: {Firm} tenders its travel ({Class}, {Hours} h, {How})",
            agreement.AgreementKey, firm.Name, cls, agreement.ExpectedHours, agreement.Status);
        return agreement;
    }
}
