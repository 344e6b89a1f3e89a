/*
 * The estate's own steps, moved out of AcquisitionService.3.cs: EstateBook builds the book logged
 * with a closing operator's estate offer, BackToAskAsync puts an estate whose closing failed back
 * up for sale at its ask, and EstateUnsoldAsync frees the operator's regular clients once no other
 * live deal remains for that operator.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class AcquisitionService
{
    /// <summary>The estate's book, for capital and the desk: what the lot is worth on the books.</summary>
    private static AcquisitionBook EstateBook(Operator op, IReadOnlyList<EstateItem> lot, EconomyOptions economy, FleetOptions fleetOptions, DateTime now, int regulars)
    {
        // Crew needs are worked out per aircraft type and summed below into the book's captain and
        // first-officer totals.
        var crew = lot.Select(i => Acquisitions.CrewFor(i.Type, economy.CostsFor(i.Type.JetCardName))).ToList();
        // Book rows list each aircraft as not busy, not leased, with no monthly charge, and with
        // the item's Price as its value.
        var fleetRows = lot.Select(i => new AcquisitionAircraft(
            i.Craft.Registration, i.Craft.TypeName, i.Type.DisplayName,
            i.Craft.LocationIcao.Length > 0 ? i.Craft.LocationIcao : op.HomeIcao,
            false, i.Price, null, false, 0m)).ToList();
        // The asking total is the summed computed value scaled by SalePercentOfValue. For example,
        // 2,345,600 at 80 percent gives 1,876,480, which RoundTo then brings to a multiple of
        // 1,000.
        var computed = lot.Select(i => FleetService.ValueOf(i.Type, i.Craft.YearBuilt, i.Craft.AirframeHours,
            fleetOptions.RentalAircraftCondition, economy, fleetOptions, now, default)).Sum();
        // Math.Round(op.Cash, 0) rounds to whole dollars, and by default it sends a midpoint such
        // as 0.5 to the even neighbour.
        return new AcquisitionBook(Math.Round(op.Cash, 0), 0m, 0m, 0, op.UtilizationPercent, op.Health, regulars,
            0, 0, Array.Empty<string>(), fleetRows,
            crew.Sum(c => c.Captains), crew.Sum(c => c.FirstOfficers),
            AircraftMarket.RoundTo(computed * (decimal)fleetOptions.SalePercentOfValue / 100m, 1000m));
    }

    /// <summary>Refunds a buyer's deposit, or withdraws an estate.</summary>
    /// <remarks>
    /// The prospect returns to the approach list: the civilians recover while the
    /// operator is owned — the regulars wait for a call on the company — so one buyer
    /// backing out doesn't leave the estate stranded. An estate goes back to the sale
    /// agreements, its price held against a buyer who quits without paying.
    /// </remarks>
    private async Task BackToAskAsync(Guid dealId, CancellationToken ct)
    {
        // Works in its own context from _saves, independent of any caller's context.
        await using var db = await _saves.CreateDbContextAsync(ct);
        // The Company filter is lifted so the deal is found whoever holds it; an unknown id simply
        // returns.
        var deal = await db.OperatorDeals.IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync(d => d.Id == dealId, ct);
        if (deal == null)
            return;
        // Clears every field that BuyAsync sets, along with the note, so the deal stands at its ask
        // again.
        deal.Status = OperatorDealStatus.Asked;
        deal.PriceUsd = null;
        deal.DepositUsd = null;
        deal.Financed = false;
        deal.ClosesUtc = null;
        deal.EndedUtc = null;
        deal.Note = null;
        // CancellationToken.None means a cancelled request still saves the reset once the fields
        // have been cleared.
        await db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>Closes the approach list when the estate is withdrawn or left unsold.</summary>
    /// <remarks>The estate held the list open until it sold — a withdrawal releases it.
    /// That state follows the <em>region</em> now, not the operator: only a withdrawal
    /// that leaves no other estate on the coast releases it.</remarks>
    private async Task EstateUnsoldAsync(SaveDbContext db, OperatorDeal deal, DateTime now, CancellationToken ct)
    {
        // Deals of any other kind leave the clients alone.
        if (deal.Kind != OperatorDealKind.Estate)
            return;
        // Any other deal for the same operator that is Asked, UnderOffer or Closed keeps the
        // regulars attached.
        if (await db.OperatorDeals.IgnoreQueryFilters(["Company"])
            .AnyAsync(d => d.OperatorId == deal.OperatorId && d.Id != deal.Id
                && (d.Status == OperatorDealStatus.Asked || d.Status == OperatorDealStatus.UnderOffer || d.Status == OperatorDealStatus.Closed), ct))
            return;
        // The changes are made on tracked clients only; they persist when the caller's context is
        // saved.
        foreach (var client in await db.Clients.Where(c => c.UsualOperatorId == deal.OperatorId).ToListAsync(ct))
        {
            client.UsualOperatorId = null;
            // With RegularsLookingDays at 30, a client freed now keeps looking until now plus 30
            // days.
            client.LookingUntilUtc = now.AddDays(_books.RegularsLookingDays);
        }
    }
}
