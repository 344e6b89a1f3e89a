/*
 * Gathers the facts for one company's bid on a travel agreement and returns them with the chosen
 * aircraft's type. It loads the company and its fleet, checks the chosen aircraft, and asks the
 * reputation rules about a home-base trip. It then sums the hours from other active agreements and
 * open bids against the free fleet's weekly hours, and finally looks up the company's worth.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    public async Task<(AgreementBidCheck Check, AircraftType? Type)> BidCheckAsync(SaveDbContext db, Guid companyId, Guid? aircraftId, TravelAgreement a, DateTime now, double percent, CancellationToken ct)
    {
        // FirstAsync throws when the company id is absent, and the "Company" query filter is
        // bypassed for every load here.
        var company = await db.Companies.AsNoTracking().IgnoreQueryFilters(["Company"]).FirstAsync(c => c.Id == companyId, ct);
        var fleet = await db.Aircraft.AsNoTracking().IgnoreQueryFilters(["Company"]).Include(x => x.Type).Where(x => x.CompanyId == companyId).ToListAsync(ct);
        var mh = fleet.FirstOrDefault(x => x.Id == aircraftId);
        var mt = mh?.Type;
        // False when aircraftId is null, not in this fleet, typeless, of an unfitting class, or
        // rented out.
        var belowFloor = mt is not null && Agreements.Fits(mt.Class, a.Class) && mh!.RentedOutTo is null;
        // Builds a round trip from the agreement's base back to itself, used only to query the
        // reputation floor.
        var trip = new Trip { MinClass = a.Class, ClientGroup = ClientGroup.Corporate, OriginIcao = a.HqIcao, DestinationIcao = a.HqIcao };
        var floor = ReputationRules.FloorBlocker(trip, company, reputation);
        var (diversionRefused, _) = await OnTimeRecordAsync(db, companyId, now, ct);
        var committed = await db.TravelAgreements.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(x => x.Id != a.Id && x.CompanyId == companyId && x.Status == AgreementStatus.Active)
            .Where(x => x.RenewalOfAgreementId == null || x.StartsUtc <= now)
            .Select(x => new { x.Class, x.ExpectedHours }).ToListAsync(ct);
        // Other agreements this company has bid on, counted below only while still Open.
        var bidIds = await db.AgreementBids.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(b => b.CompanyId == companyId && b.AgreementId != a.Id).Select(b => b.AgreementId).Distinct().ToListAsync(ct);
        var others = await db.TravelAgreements.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(x => bidIds.Contains(x.Id) && x.Status == AgreementStatus.Tendered).Select(x => new { x.Class, x.ExpectedHours }).ToListAsync(ct);
        // Demand from committed and bid hours is measured against the supply of typed, not-rented
        // aircraft, each giving its class and weekly block hours.
        var (bidCap, cap) = Agreements.Capacity(committed.Concat(others).Select(x => (x.Class, x.ExpectedHours)), a.Class, fleet.Where(x => x.Type is not null && x.RentedOutTo is null).Select(x => (x.Type!.Class, (double)economy.UtilizationHoursPerYear)));
        // WorthAsync runs only for agreements with block hours, otherwise decimal.MaxValue is
        // reported.
        var worth = a.BlockHours > 0 ? await WorthAsync(companyId, ct) : decimal.MaxValue;
        return (new(percent, belowFloor, floor, diversionRefused, bidCap, cap, worth, company.IsSandbox), mt);
    }
}
