/*
 * Turns a flight distance and an aircraft class into a charter price. Quote looks up the class's
 * hourly rate, estimates block hours and builds a CharterQuote from the service, fees, peak and
 * long-range parts. The With… methods each return an adjusted copy, so callers chain them for fuel
 * stops, relief crew, payout cuts, event premiums and per-leg long-range rules. ReliefPilotsFor
 * and ReliefPilotsOn size the crew per leg and use -1 to mean the aircraft is refused. The Trip
 * overloads ForAircraft and PriceAt rescale a concluded charter in place and then rebalance its
 * itinerary. Every amount passes through RoundMoney, so all money is in whole units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Charters;

/// <summary>Charter quoting and price adjustments.</summary>
public static class CharterPricing
{
    /// <summary>
    /// Block time is the air time (distance over cruise speed) scaled by DistanceFactor, plus a
    /// fixed taxi/climb allowance, rounded to a tenth of an hour. For example, 1000 nm at 400 kt
    /// with a factor of 1.1 and a 0.22 h allowance gives 2.75 + 0.22 = 2.97, which rounds to 3.0.
    /// </summary>
    public static double EstimateBlockHours(double distanceNm, double cruiseKtas, BlockTimeOptions blockTime)
    {
        // A zero or negative speed would divide by zero or give negative hours, so it throws
        // instead.
        if (cruiseKtas <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cruiseKtas));
        }

        return Math.Round(distanceNm / cruiseKtas * blockTime.DistanceFactor + blockTime.TaxiClimbAllowanceHours,
            1, MidpointRounding.AwayFromZero);
    }

    /// <summary>Private charter quote: the hourly quote rate × the billed
    /// hours for the (rounded) estimated block hours × the passenger
    /// factor, plus the fees, the peak surcharge and the long-range
    /// surcharge.</summary>
    public static CharterQuote Quote(AircraftClass clientClass, double distanceNm,
        ClassProfile profile, DateTime departureUtc, EconomyOptions economy, string? country = null,
        int pax = 0)
    {
        // The rate table is keyed by the class's stable string key, not by the enum value.
        var key = ClassProfiles.RateKey(clientClass);
        if (!economy.CharterRatesPerHour.TryGetValue(key, out var rate))
        {
            // A class with no configured rate cannot be quoted, so it fails loudly instead of
            // pricing at zero.
            throw new InvalidOperationException($"economy.json has no charter rate for \"{key}\".");
        }

        var blockHours = EstimateBlockHours(distanceNm, profile.CruiseKtas, economy.BlockTime);
        // The rounded block hours are turned into billed hours by the shared pricing rules, so
        // billed hours can differ from flown hours.
        var billed = AircraftPricing.BilledHours(blockHours, economy.Pricing);
        var pax_ = AircraftPricing.PassengerFactor(pax, profile.MaxPax, economy.Pricing);
        // The scaled rate is rounded before use, so the stored HourlyRate is exactly the rate the
        // service was computed from.
        rate = RoundMoney(rate * economy.Scale);
        // Service is rate × billed hours × passenger factor. For example, 5000 × 3.0 × 1.1 =
        // 16500.
        var service = RoundMoney(rate * (decimal)billed * (decimal)pax_);
        var fees = economy.FeesFor(clientClass);
        // The peak check uses the UTC calendar date of departure, and only the first period that
        // contains that date and applies in the country counts.
        var day = DateOnly.FromDateTime(departureUtc);
        var peak = economy.PeakPeriods.FirstOrDefault(p => p.Contains(day) && p.AppliesIn(country));
        // The peak surcharge is a percentage of the service only; fees never carry it.
        var peakAmount = peak == null ? 0m : RoundMoney(service * economy.PeakSurchargePercent / 100);
        // The long-range surcharge is also computed on the service alone, from both block hours
        // and distance.
        return new CharterQuote(blockHours, rate, service, fees, peakAmount,
            peak?.Name, LongRange(service, distanceNm, blockHours, economy), billed, pax_);
    }

    /// <summary>Adds the fuel stops to a quote: the class fees for every
    /// stop, each stop's ground minutes and taxi/climb allowance added to
    /// the block hours, and each requested rest's own rest time on top.
    /// The stops are billed at the stop billed hours each plus the standby
    /// hours per rest, at the quote's hourly rate and passenger factor.
    /// <paramref name="restStops"/> of the <paramref name="stops"/> are
    /// the requested rests.</summary>
    public static CharterQuote WithFuelStops(CharterQuote q, AircraftClass clientClass,
        int stops, int restStops, LongHaulOptions o, EconomyOptions economy)
    {
        // Zero or negative stops leave the quote untouched, including its block hours.
        if (stops <= 0)
        {
            return q;
        }

        // Rest stops cannot exceed stops. For example, 3 requested rests on 2 stops count as 2.
        restStops = Math.Clamp(restStops, 0, stops);
        // Every stop pays the full class fee again, on top of the fee already in the quote.
        var fees = economy.FeesFor(clientClass) * stops;
        // For example, 2 stops at 0.5 billed hours each, plus 1 rest at 8 standby hours, gives 1 +
        // 8 = 9 billed hours.
        var billed = o.StopBilledHours * stops +
                     restStops * (double)economy.StandbyHoursPerDay;
        // Uses the quote's already-rounded rate and passenger factor, so the stops are billed
        // consistently with the original service.
        var amount = RoundMoney(q.HourlyRate * (decimal)billed * (decimal)q.PassengerFactor);
        // Each stop adds its ground time in hours plus another taxi/climb allowance, because the
        // aircraft lands and departs again.
        var blockHours = q.EstimatedBlockHours + stops * (o.StopGroundMinutes / 60 + economy.BlockTime.TaxiClimbAllowanceHours)
            // each planned rest adds its own ground time on top of the stop
            + restStops * (o.RestHours + o.RestTurnMinutes / 60);
        // The stop service goes into BaseAmount and the stop fees into Fees. FuelStopAmount
        // records both together, which StopFees later splits apart.
        return q with
        {
            EstimatedBlockHours = Math.Round(blockHours, 1, MidpointRounding.AwayFromZero),
            BaseAmount = q.BaseAmount + amount,
            Fees = q.Fees + fees,
            BilledHours = q.Billed + billed,
            FuelStops = stops,
            RestStops = restStops,
            FuelStopAmount = amount + fees
        };
    }

    /// <summary>How many relief pilots a leg needs (augmented-crew
    /// program): 0 up to FromBlockHours, 1 from there up to
    /// FourPilotsFromBlockHours, 2 beyond that up to MaxBlockHours
    /// (60-sec tolerance); -1 over MaxBlockHours or on a class beyond
    /// Classes — the caller must refuse the aircraft for that leg.</summary>
    public static int ReliefPilotsFor(double blockHours, AircraftClass cls, AugmentedCrewPriceOptions o)
    {
        // The 1/60-hour tolerance keeps a leg that runs a minute over a threshold from changing
        // crew size. With FromBlockHours 8, a leg of 8.01 h still needs no relief pilot. Disabled
        // or short legs return 0 before the class check, so any class may fly them.
        if (!o.Enabled || blockHours <= o.FromBlockHours + 1.0 / 60)
        {
            return 0;
        }

        // Over the maximum (plus tolerance), no crew size is allowed, whatever the class.
        if (blockHours > o.MaxBlockHours + 1.0 / 60)
        {
            return -1;
        }

        // An empty Classes list allows every class; otherwise only listed classes may fly
        // augmented legs.
        if (o.Classes.Length > 0 && !o.Classes.Contains(cls))
        {
            return -1;
        }

        // With FourPilotsFromBlockHours 12, a leg of 9 h gets 1 relief pilot and a leg of 13 h
        // gets 2.
        return blockHours > o.FourPilotsFromBlockHours + 1.0 / 60 ? 2 : 1;
    }

    /// <summary>Adds the relief pilots' flat fee (day and night rate per
    /// pilot, scaled) to the quote's base amount.</summary>
    public static CharterQuote WithAugmentedCrew(CharterQuote q, int reliefPilots,
        AugmentedCrewPriceOptions o, EconomyOptions economy)
    {
        if (reliefPilots <= 0)
        {
            return q;
        }

        // The fee is flat per relief pilot (day plus night rate) and does not depend on hours. It
        // is scaled the same way as the hourly rate.
        var diff = (o.ReliefPilotDayUsd + o.NightUsd) * reliefPilots * economy.Scale;
        var amount = RoundMoney(diff);
        // The amount is added both to BaseAmount and to AugmentedCrewAmount, so later rescaling
        // can pull the crew part back out of BaseAmount. Repeated calls accumulate.
        return q with
        {
            BaseAmount = q.BaseAmount + amount,
            AugmentedCrewAmount = q.AugmentedCrewAmount + amount,
            ReliefPilots = q.ReliefPilots + reliefPilots
        };
    }

    /// <summary>A trip's fuel-stop fees (applied per planned stop), given
    /// the rounding of the quote: the fees = the rounded trip fees ×
    /// stops/(1+stops), never more than the fuel-stop amount.</summary>
    public static decimal StopFees(Trip trip)
    {
        // When the fees came from Quote plus WithFuelStops, they are (1 + stops) class fees. So
        // the stop share is stops/(1 + stops): with fees of 3000 and 2 stops, that is 2000.
        var stops = trip.PlannedFuelStopCount;
        if (stops <= 0)
        {
            return 0;
        }

        // The cap keeps the fee share from exceeding the recorded fuel-stop amount, so the service
        // remainder in ForAircraft is never negative.
        return Math.Min(trip.FuelStopAmount, RoundMoney(trip.Fees * stops / (1 + stops)));
    }

    /// <summary>The total relief pilots a whole charter needs, summed over
    /// every leg. -1 when ANY leg is refused (a multi-leg quote then has
    /// no price).</summary>
    public static int ReliefPilotsOn(IEnumerable<double> legsNm, AircraftClass cls,
        ClassProfile profile, AugmentedCrewPriceOptions o, BlockTimeOptions blockTime)
    {
        var total = 0;
        foreach (var d in legsNm)
        {
            // Each leg's block time is estimated separately; the legs are not summed, because crew
            // size depends on the longest stretch in the air.
            var n = ReliefPilotsFor(EstimateBlockHours(d, profile.CruiseKtas, blockTime), cls, o);
            if (n < 0)
            {
                // One refused leg refuses the whole charter; the remaining legs are not checked.
                return -1;
            }

            total += n;
        }

        return total;
    }

    public static CharterQuote? WithCrewOn(CharterQuote q, AircraftClass cls, IEnumerable<double> legsNm,
        ClassProfile profile, AugmentedCrewPriceOptions o, EconomyOptions economy)
    {
        var n = ReliefPilotsOn(legsNm, cls, profile, o, economy.BlockTime);
        // Null tells the caller that the aircraft cannot fly this itinerary at any price.
        return n < 0 ? null : WithAugmentedCrew(q, n, o, economy);
    }

    /// <summary>The legs of a trip in order: the given legs, or the trip's
    /// distance split evenly over its planned fuel stops when none are
    /// given.</summary>
    public static IReadOnlyList<double> LegsOf(Trip trip, IReadOnlyList<double>? legsNm = null)
    {
        // Explicit legs win whenever at least one is given; an empty list falls through to the
        // even split.
        if (legsNm is { Count: > 0 })
        {
            return legsNm;
        }

        var list = new List<double>();
        // For example, 3000 nm with 2 planned stops gives three legs of 1000 nm.
        list.AddRange(Enumerable.Repeat(trip.DistanceNm / (trip.PlannedFuelStopCount + 1),
            trip.PlannedFuelStopCount + 1));
        return list;
    }

    /// <summary>Scales a quote's service by a given aircraft's hourly-rate
    /// factor — charging the quoted distance but flying the caller's
    /// aircraft.</summary>
    public static CharterQuote ForAircraft(CharterQuote q, double factor)
    {
        // A factor of exactly 1 returns the same instance, with no rounding drift.
        if (factor == 1)
        {
            return q;
        }

        // Fees and the relief-crew fee are not rate-based, so they stay as they are. Only the
        // remainder of BaseAmount is scaled.
        var f = (decimal)factor;
        return q with
        {
            HourlyRate = RoundMoney(q.HourlyRate * f),
            BaseAmount = RoundMoney((q.BaseAmount - q.AugmentedCrewAmount) * f) + q.AugmentedCrewAmount,
            PeakSurcharge = RoundMoney(q.PeakSurcharge * f),
            LongRangeSurcharge = RoundMoney(q.LongRangeSurcharge * f)
        };
    }

    /// <summary>Same on a concluded charter: a multi-leg charter's
    /// itinerary is scaled leg-by-leg, so its legs keep adding up to the
    /// charter's own price.</summary>
    public static void ForAircraft(Trip trip, double factor)
    {
        if (factor == 1)
        {
            return;
        }

        var f = (decimal)factor;
        // Each leg price is split into an even fee share plus a rate-based part. For example, fees
        // 900 over 3 legs is a share of 300, and a leg of 5300 at ×1.2 becomes 300 + 6000 = 6300.
        if (Itinerary.IsMultiLeg(trip))
        {
            // Each leg is a per-leg service price plus an even share of the
            // fees: only the rate-scaled part of a leg is repriced.
            var shares = Itinerary.Of(trip);
            var share = trip.Fees / shares.Count;
            Itinerary.Set(trip, shares.Select(l => l with { Price = share + RoundMoney((l.Price - share) * f) }).ToList());
        }

        // The rate-based total is captured before scaling, so only the change is applied to Price.
        // This leaves fees and anything else inside Price untouched.
        var before = trip.BaseAmount + trip.PeakSurcharge + trip.LongRangeSurcharge + trip.StandbyAmount;
        trip.HourlyRate = RoundMoney(trip.HourlyRate * f);
        trip.BaseAmount = RoundMoney((trip.BaseAmount - trip.AugmentedCrewAmount) * f) + trip.AugmentedCrewAmount;
        trip.PeakSurcharge = RoundMoney(trip.PeakSurcharge * f);
        trip.LongRangeSurcharge = RoundMoney(trip.LongRangeSurcharge * f);
        trip.StandbyAmount = RoundMoney(trip.StandbyAmount * f);
        // When the trip was built by WithFuelStops, the fuel-stop service already sits inside
        // BaseAmount, so it is not added to the price change again. This only keeps the breakdown
        // consistent.
        if (trip.FuelStopAmount > 0 && trip.PlannedFuelStopCount > 0)
        {
            // Keep the fuel-stop fees as they are, only the rest of the
            // fuel-stop amount is repriced at the new rate.
            var fees = StopFees(trip);
            trip.FuelStopAmount = fees + RoundMoney((trip.FuelStopAmount - fees) * f);
        }

        // The price moves by exactly the change in the scaled parts, which is then reconciled
        // against the itinerary.
        trip.Price += trip.BaseAmount + trip.PeakSurcharge + trip.LongRangeSurcharge + trip.StandbyAmount - before;
        Itinerary.Balance(trip);
    }

    /// <summary>Sets the charter's price, scaling the breakdown — and a
    /// multi-leg charter's itinerary — to match (otherwise the
    /// itinerary's own legs would stop adding up to the price).</summary>
    public static void PriceAt(Trip trip, decimal price)
    {
        // A non-positive current price gives no ratio to scale by, and an unchanged price needs
        // none; either way only Price is set.
        if (trip.Price <= 0 || price == trip.Price)
        {
            trip.Price = price;
            return;
        }

        // For example, moving 10000 to 12000 gives f = 1.2, applied to every part, including fees.
        var f = price / trip.Price;
        if (Itinerary.IsMultiLeg(trip))
        {
            Itinerary.Set(trip, Itinerary.Of(trip).Select(l => l with { Price = RoundMoney(l.Price * f) }).ToList());
        }

        // The relief-crew fee is scaled here, unlike in ForAircraft, because a set price rescales
        // everything.
        trip.HourlyRate = RoundMoney(trip.HourlyRate * f);
        trip.Fees = RoundMoney(trip.Fees * f);
        trip.PeakSurcharge = RoundMoney(trip.PeakSurcharge * f);
        trip.LongRangeSurcharge = RoundMoney(trip.LongRangeSurcharge * f);
        trip.StandbyAmount = RoundMoney(trip.StandbyAmount * f);
        trip.AugmentedCrewAmount = RoundMoney(trip.AugmentedCrewAmount * f);
        trip.Price = price;
        // BaseAmount is the remainder, so the parts add up to the new price exactly and absorb all
        // rounding from the other lines. AugmentedCrewAmount is not subtracted because it is
        // already counted inside BaseAmount.
        trip.BaseAmount = price - trip.Fees - trip.PeakSurcharge - trip.LongRangeSurcharge - trip.StandbyAmount;
        Itinerary.Balance(trip);
    }

    /// <summary>Long-range surcharge percentage driven by BLOCK HOURS
    /// above the tariff threshold (a percentage per hour, capped).</summary>
    public static decimal LengthPercent(double blockHours, EconomyOptions economy)
    {
        // For example, with FromHours 6, PercentPerHour 2 and MaxHoursPercent 10, a 9 h flight
        // gives 6% and a 12 h flight is capped at 10%. A non-positive rate turns this part off.
        var lr = economy.LongRange;
        return lr.PercentPerHour <= 0 || blockHours <= lr.FromHours
            ? 0
            : Math.Min(lr.MaxHoursPercent, (decimal)(blockHours - lr.FromHours) * lr.PercentPerHour);
    }

    /// <summary>Long-range surcharge percentage driven by DISTANCE flown
    /// from the tariff threshold (a percentage per 1000 nm, capped).</summary>
    public static decimal LongRangePercent(double distanceNm, EconomyOptions economy)
    {
        // For example, with FromNm 2000 and 3% per 1000 nm, 3500 nm gives 1.5 × 3 = 4.5%, up to
        // MaxPercent. A non-positive FromNm turns this part off.
        var lr = economy.LongRange;
        return lr.FromNm <= 0 || distanceNm < lr.FromNm
            ? 0
            : Math.Min(lr.MaxPercent, (decimal)((distanceNm - lr.FromNm) / 1000) * lr.PercentPer1000Nm);
    }

    /// <summary>
    /// The hour-based and distance-based percentages are added, not compared, and both are applied
    /// to the amount passed in.
    /// </summary>
    private static decimal LongRange(decimal baseAmount, double distanceNm, double blockHours, EconomyOptions economy)
    {
        var percent = LengthPercent(blockHours, economy) + LongRangePercent(distanceNm, economy);
        return RoundMoney(baseAmount * percent / 100);
    }

    /// <summary>Drops a quote's long-range surcharge.</summary>
    public static CharterQuote WithoutLongRange(CharterQuote q)
    {
        // Returns the same instance when there is nothing to drop.
        return q.LongRangeSurcharge == 0 ? q : q with { LongRangeSurcharge = 0 };
    }

    /// <summary>Long-range surcharge driven by the longest leg's
    /// estimated block time (per hour above the tariff threshold, capped),
    /// applied to the quote's base amount.</summary>
    public static CharterQuote WithLongestLeg(CharterQuote q, IEnumerable<double> legsNm,
        ClassProfile profile, EconomyOptions economy)
    {
        // An empty leg list gives 0, which leads to no surcharge. Only the longest leg drives the
        // hours, and the distance-based part is not used here.
        var longest = legsNm.DefaultIfEmpty(0).Max();
        var blockHours = longest > 0 && profile.CruiseKtas > 0
            ? EstimateBlockHours(longest, profile.CruiseKtas, economy.BlockTime)
            : 0;
        // This replaces any existing long-range surcharge rather than adding to it.
        return q with { LongRangeSurcharge = RoundMoney(q.BaseAmount * LengthPercent(blockHours, economy) / 100) };
    }

    /// <summary>Keeps the long-range surcharge only on the last leg of a
    /// multi-leg charter, and on none of a round trip's legs; every leg
    /// stripped of it is repriced at its quote's total.</summary>
    public static void LongRangeOnLastLeg(List<CharterQuote> quotes, List<ItineraryLeg> legs)
    {
        if (legs.Count == 0)
        {
            return;                                                 // nothing to price
        }

        // A round trip is one whose last destination matches the first origin, ignoring case; its
        // legs all lose the surcharge.
        var roundTrip = string.Equals(legs[^1].ToIcao, legs[0].FromIcao, StringComparison.OrdinalIgnoreCase);
        // Only indices present in both lists are touched, so a length mismatch leaves the extra
        // entries as they are.
        for (var i = 0; i < quotes.Count && i < legs.Count; i++)
        {
            if (roundTrip || i != legs.Count - 1)
            {
                quotes[i] = WithoutLongRange(quotes[i]);
                // Both lists are updated in place, and a leg's price is reset to its quote's total
                // after the surcharge is removed.
                legs[i] = legs[i] with { Price = quotes[i].Total };
            }
        }
    }

    /// <summary>Tariff cut for off-peak / less-requested periods: the
    /// service (fees excluded) drops to the given percent of the tariff.</summary>
    public static CharterQuote WithPayout(CharterQuote q, decimal percent, EconomyOptions economy)
    {
        // Exactly 100% keeps the quote as it is, with no re-rounding.
        if (percent == 100)
        {
            return q;
        }

        var rate = RoundMoney(q.HourlyRate * percent / 100);
        // Service is recomputed from the cut rate, billed hours and passenger factor. For example,
        // 80% of 5000 is 4000, and × 3.0 × 1.1 gives 13200.
        var service = RoundMoney(rate * (decimal)q.Billed * (decimal)q.PassengerFactor);
        // A peak surcharge is recomputed only if the quote already had one; its period is not
        // checked again.
        var peak = q.PeakSurcharge > 0 ? RoundMoney(service * economy.PeakSurchargePercent / 100) : 0m;
        // The long-range surcharge keeps the same ratio to the base amount without the relief-crew
        // fee that it had before the cut.
        var longRange = q.BaseAmount - q.AugmentedCrewAmount > 0 ? RoundMoney(service * q.LongRangeSurcharge / (q.BaseAmount - q.AugmentedCrewAmount)) : 0m;
        return q with { HourlyRate = rate, BaseAmount = service + q.AugmentedCrewAmount, PeakSurcharge = peak, LongRangeSurcharge = longRange };
    }

    /// <summary>An event (a Grand Prix, a marathon…) whose SPECIFIC
    /// premium is known: it replaces the flat peak surcharge when higher
    /// (taken only if it exceeds it).</summary>
    public static CharterQuote WithEventPremium(CharterQuote q, double premiumPercent, string name)
    {
        // The premium applies to the base amount without the relief-crew fee. For example, 15% of
        // 20000 is 3000, which replaces a 2000 peak surcharge and its name.
        var amount = RoundMoney((q.BaseAmount - q.AugmentedCrewAmount) * (decimal)premiumPercent / 100);
        return amount > q.PeakSurcharge ? q with { PeakSurcharge = amount, PeakName = name } : q;
    }

    /// <summary>Standby / wait-time charge for days the crew waits, not
    /// flying: StandbyHoursPerDay hours a day at the hourly rate.</summary>
    public static decimal Standby(int days, decimal hourlyRate, EconomyOptions economy)
    {
        // For example, 2 days × 8 hours × 4000 gives 64000. Zero or negative days give nothing.
        return days <= 0 ? 0 : RoundMoney(days * economy.StandbyHoursPerDay * hourlyRate);
    }

    // ─── Aircraft upgrade bonus ────────────────────────────────────────────

    /// <summary>
    /// A bonus on the quote total when a higher class flies a lower
    /// class's contract: <paramref name="percentPerClass"/> per class
    /// step between the client's and the flown class, capped at
    /// <paramref name="maxPercent"/>. 0 when the flown class is not above
    /// the client's.
    /// </summary>
    public static decimal UpgradeBonus(decimal quoteTotal, AircraftClass clientClass, AircraftClass flownClass,
        decimal percentPerClass, decimal maxPercent)
    {
        // The class step is the difference between the enum's underlying values.
        var rungs = (int)flownClass - (int)clientClass;
        if (rungs <= 0 || percentPerClass <= 0)
        {
            return 0;
        }

        // For example, 2 steps at 5% with an 8% cap gives 8% of the quote total.
        var percent = Math.Min(maxPercent, rungs * percentPerClass);
        return RoundMoney(quoteTotal * percent / 100);
    }

    private static decimal RoundMoney(decimal v)
    {
        // Rounds to whole units, with halves going away from zero, so 2.5 becomes 3.
        return Math.Round(v, 0, MidpointRounding.AwayFromZero);
    }
}
