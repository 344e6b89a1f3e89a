/*
 * Prices empty-leg offers, lists why one can't be posted, and models buyers arriving at a steady
 * hourly rate that grows as a power of the discount. SalesPerHour gives rate/24 of the daily
 * reference sales times (discount/reference)^elasticity. For example, 2 a day at 20%, elasticity 2
 * and 40% off gives 2/24·2² ≈ 0.33 an hour; a discount or reference of zero or less gives 0.
 * BestDiscount, SellChance and Advance all turn rate r over h hours into a sale chance of 1 −
 * e^(−r·h). Advance changes an open offer in place. ToTrip keeps Pax between 1 and the seats, or
 * failing those the type's maximum.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Charters;

public sealed class EmptyLegOptions
{
    // Buyers a day at the reference discount. Discount elasticity decides how fast it rises with the discount.
    public double SalesPerDayAtReference { get; set; }
    /// <summary>
    /// Must be above zero, or SalesPerHour returns 0 and nothing ever sells.
    /// </summary>
    public decimal ReferenceDiscountPercent { get; set; }
    public double DiscountElasticity { get; set; }
    // Range of discounts an offer may carry.
    public decimal MinDiscountPercent { get; set; }
    /// <summary>
    /// Also the upper limit of BestDiscount's search.
    /// </summary>
    public decimal MaxDiscountPercent { get; set; }
    // Sales close this many hours before departure, and stay open at least this long: buyerless legs expire.
    public double CloseBeforeDepartureHours { get; set; }
    public double MinSellingHours { get; set; }
    /// <summary>
    /// OfferBlockers rejects departures more than this many days after now.
    /// </summary>
    public double MaxDaysAhead { get; set; }
    /// <summary>
    /// Starts empty rather than null when the settings leave it out.
    /// </summary>
    public int[] BuyerPax { get; set; } = [];
}

public static class EmptyLegs
{
    // What the leg would cost for the whole jet, before its discount - the public charter price, freelancer markup included.
    public static (CharterQuote Quote, decimal Price) Price(AircraftClass jetClass, double distanceNm,
        ClassProfile profile, DateTime departsUtc, decimal discountPercent,
        Economy.EconomyOptions economy, string? country = null, double aircraftFactor = 1)
    {
        // The aircraft factor scales the class quote, so a factor of 1 keeps the class price.
        var quote = CharterPricing.ForAircraft(
            CharterPricing.Quote(jetClass, distanceNm, profile, departsUtc, economy, country), aircraftFactor);
        // A 20,000 total at 30% off gives 20,000 × 70 / 100 = 14,000. The result is rounded to a
        // whole unit, with halves going up, so 12,345.5 becomes 12,346.
        return (quote, Math.Round(quote.Total * (100 - discountPercent) / 100, 0, MidpointRounding.AwayFromZero));
    }

    // Why an offer can't be posted; empty when it may go up.
    public static IReadOnlyList<string> OfferBlockers(string fromIcao, string toIcao, double distanceNm,
        DateTime departsUtc, decimal discountPercent, AircraftType jetType, DateTime nowUtc,
        EmptyLegOptions options, CharterOptions charters)
    {
        // Every failed check is added and none returns early, so the player sees all problems at
        // once.
        var blockers = new List<string>();
        if (fromIcao == toIcao)
            blockers.Add("The leg must go somewhere else.");
        if (distanceNm < charters.MinTripDistanceNm)
            blockers.Add($"Too short to sell: buyers want at least {charters.MinTripDistanceNm:N0} nm.");
        // Types with no range skip this check. With a factor of 1.1, a 1,000 nm leg needs 1,100 nm
        // of range.
        if (jetType.RangeNm is { } range && distanceNm * charters.RangeDistanceFactor > range)
            blockers.Add($"{distanceNm:N0} nm nonstop is beyond the {jetType.Icao}'s {range:N0} nm range.");
        if (discountPercent < options.MinDiscountPercent || discountPercent > options.MaxDiscountPercent)
            blockers.Add($"The discount must be {options.MinDiscountPercent:0}–{options.MaxDiscountPercent:0}%.");
        // With sales closing 2 h before departure and a 6 h minimum selling time, the departure
        // must be at least 8 h away.
        var deadline = nowUtc.AddHours(options.CloseBeforeDepartureHours + options.MinSellingHours);
        if (departsUtc < deadline)
            blockers.Add($"Leave buyers time: departure must be after {deadline:ddd dd MMM HH:mm}Z.");
        if (departsUtc > nowUtc.AddDays(options.MaxDaysAhead))
            blockers.Add($"Offer legs up to {options.MaxDaysAhead:0} days ahead.");
        return blockers;
    }

    // At this discount buyers arrive at about this rate.
    public static double SalesPerHour(decimal discountPercent, EmptyLegOptions options) =>
        discountPercent <= 0 || options.ReferenceDiscountPercent <= 0 ? 0
            : options.SalesPerDayAtReference / 24
              * Math.Pow((double)(discountPercent / options.ReferenceDiscountPercent), options.DiscountElasticity);

    // The discount that earns the most over the remaining sales window.
    public static (decimal DiscountPercent, double Expected) BestDiscount(
        double sellingHours, EmptyLegOptions options)
    {
        // If no step yields a positive expectation, for example when sellingHours is 0, the result
        // is (0, 0) even when 0 lies outside the allowed range.
        var best = (DiscountPercent: 0m, Expected: 0d);
        // The search steps by 5 from the minimum, so the maximum is tried only when it lies a
        // multiple of 5 above it: with 10–42, the last step tried is 40.
        for (var discount = options.MinDiscountPercent; discount <= options.MaxDiscountPercent; discount += 5m)
        {
            // Expected is the payout share times the sale chance; at 30% off, 0.1 an hour and 10 h
            // this gives 70 × (1 − e^−1) ≈ 44.2.
            var expected = (double)(100 - discount) * (1 - Math.Exp(-SalesPerHour(discount, options) * sellingHours));
            if (expected > best.Expected) best = (discount, expected);
        }
        return best;
    }

    // Chance an offer finds a buyer between now and the close of sales.
    public static double SellChance(decimal discountPercent, DateTime nowUtc, DateTime departsUtc,
        EmptyLegOptions options)
    {
        // The window runs from now to the close of sales and is clamped at zero, so after the
        // close the chance is 0.
        var elapsed = Math.Max(0, (departsUtc.AddHours(-options.CloseBeforeDepartureHours) - nowUtc).TotalHours);
        return 1 - Math.Exp(-SalesPerHour(discountPercent, options) * elapsed);
    }

    // Settle elapsed buyer time into one timestamp. A restart covers the whole time it was away.
    public static bool Advance(EmptyLegOffer offer, DateTime nowUtc, EmptyLegOptions options, Random random)
    {
        // Sold and expired offers are left untouched and report no sale.
        if (offer.Status is not EmptyLegStatus.Offered) return false;
        var deadline = offer.DepartsUtc.AddHours(-options.CloseBeforeDepartureHours);
        // Hours past the close of sales never count towards a sale.
        var through = nowUtc < deadline ? nowUtc : deadline;
        // A clock that has gone back gives zero hours here, not a negative span.
        var elapsed = Math.Max(0, (through - offer.CheckedUtc).TotalHours);
        // CheckedUtc only ever moves forward, so the same hours are never rolled for twice.
        offer.CheckedUtc = through > offer.CheckedUtc ? through : offer.CheckedUtc;
        // The whole span gets one random draw; ten hours away at 0.1 an hour gives a single roll
        // with about a 63% chance of selling.
        if (elapsed > 0 && nowUtc < offer.DepartsUtc
            && random.NextDouble() < 1 - Math.Exp(-SalesPerHour(offer.DiscountPercent, options) * elapsed))
        {
            offer.Status = EmptyLegStatus.Sold;
            offer.ClosedUtc = nowUtc;
            return true;
        }
        // The sale is rolled before expiry, so a catch-up that crosses the close can still sell on
        // the hours before it. ClosedUtc records the time the check ran, not the deadline.
        if (nowUtc >= deadline)
        {
            offer.Status = EmptyLegStatus.Expired;
            offer.ClosedUtc = nowUtc;
            offer.Note = "No buyer before sales closed. You can still fly it empty.";
        }
        return false;
    }

    // The flight as a charter trip, dated to the hour and bound to its owner.
    public static Trip ToTrip(EmptyLegOffer offer, AircraftType jetType, string buyerName, int pax,
        DateTime nowUtc, CharterOptions charters, int? seats = null) => new()
    {
        Type = TripType.Leisure, Status = TripStatus.Open, OriginIcao = offer.FromIcao,
        DestinationIcao = offer.ToIcao, Pax = Math.Max(1, Math.Min(seats ?? jetType.MaxPax ?? pax, pax)),
        DepartureWindowStartUtc = offer.DepartsUtc,
        DepartureWindowEndUtc = offer.DepartsUtc.AddHours(charters.DepartureWindowHours),
        DatedBy = DateTie.EmptyLeg,
        EarliestDepartureUtc = charters.EarliestFor(offer.DepartsUtc),
        ExpiresUtc = offer.DepartsUtc.AddHours(charters.DepartureWindowHours),
        PostedUtc = nowUtc, MinClass = jetType.Class,
        DistanceNm = offer.DistanceNm, EstimatedBlockHours = offer.BlockHours,
        HourlyRate = offer.BlockHours > 0
            ? Math.Round(offer.Price / (decimal)offer.BlockHours, 0, MidpointRounding.AwayFromZero) : 0m,
        BaseAmount = offer.Price, Price = offer.Price, PayoutPercent = 100 - offer.DiscountPercent,
        ClientName = buyerName, ClientGroup = ClientGroup.Vip,
        DirectToPlayer = true, OfferedToCompanyId = offer.CompanyId,
        EmptyLegOfferId = offer.Id, SoftRequirements = ""
    };
}
