/*
 * Ends active travel agreements whose term is over and tells the holder, and offers a one-year
 * renewal, open for a limited time, on agreements that are nearly over and earned it. Each loaded
 * agreement is either ended or checked once for a renewal offer. A renewal offer needs renewals
 * enabled, a due date, no existing renewal and an earned record from the outgoing term's trips.
 * New offers are only added to the context, and news lines go into the caller's list.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    public async Task LifecycleTickAsync(SaveDbContext db, DateTime now, List<string> news, long seed, CancellationToken ct)
    {
        // The window reaches RenewalOfferDaysBefore days ahead: with 30, an agreement ending in 20
        // days is loaded and one ending in 40 is not.
        var lapsing = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(x => x.Status == AgreementStatus.Active
                && x.EndsUtc != null && x.EndsUtc <= now.AddDays(options.RenewalOfferDaysBefore))
            .ToListAsync(ct);
        foreach (var old in lapsing)
        {
            // Ending does not depend on Enabled, which only gates renewal offers.
            if (old.EndsUtc <= now)
            {
                await EndAsync(db, old, now, "its term ended", ct);
                Tell(news, old.CompanyId, Agreements.EndedLine(old.FirmName, "its term ended"), now);
                continue;
            }
            if (old.CompanyId is not { } holder || !options.Enabled
                || !Agreements.RenewalDue(old.EndsUtc!.Value, now, options)) continue;
            // Any agreement already pointing back at this one blocks a second offer on later
            // ticks.
            if (await db.TravelAgreements.IgnoreQueryFilters(["Company"]).AnyAsync(x => x.RenewalOfAgreementId == old.Id, ct))
                continue;

            // earned from the outgoing term alone: no new pax, no expectation
            var delivered = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.AgreementId == old.Id && t.CompanyId == holder && t.Status == TripStatus.Completed)
                .Select(t => new { t.DepartedLate, t.ArrivedLate })
                .ToListAsync(ct);
            // Expected counts this holder's trips of every status, while delivered keeps only
            // completed ones.
            var expected = await db.Trips.IgnoreQueryFilters(["Company"]).CountAsync(t => t.AgreementId == old.Id
                && t.CompanyId == holder, ct);
            if (!Agreements.RenewalEarned(false, old.CallsOffered, expected, delivered.Count,
                delivered.Count(t => t.DepartedLate || t.ArrivedLate), null, options, contracts))
                continue;

            var renewal = new TravelAgreement
            {
                FirmId = old.FirmId, FirmName = old.FirmName, RegionId = old.RegionId, HqIcao = old.HqIcao,
                AgreementKey = Agreements.Key(old.FirmId, now) + ":renewal",
                // Class and the hour share follow the outgoing term
                Class = old.Class, ExpectedHours = old.ExpectedHours, BlockHours = old.BlockHours,
                MarketRate = old.MarketRate,
                Status = AgreementStatus.Offered, OfferedToCompanyId = holder,
                OfferExpiresUtc = now.AddHours(options.DirectOfferHours),
                RenewalOfAgreementId = old.Id,
                Percent = Agreements.RenewalPercent(old.Percent, old.AgreementKey, options, contracts, seed),
                CreatedUtc = now, UpdatedUtc = now,
            };
            db.TravelAgreements.Add(renewal);
            // The deadline prints as weekday and hour in UTC.
            Tell(news, holder,
                $"{old.FirmName} offers you its travel agreement for another year at {Agreements.PercentText(renewal.Percent)}: yours to accept until {renewal.OfferExpiresUtc:ddd HH:mm}Z (Charter board, Contracts).", now);
        }
    }
}
