/*
 * These tests price charters through CharterPricing with one small economy and a LightJet profile.
 * Quote estimates the block time from distance and speed and bills the hourly class rate for it,
 * with a per-leg minimum. It then adds passenger, peak and long-range surcharges and the per-stop
 * class fee. WithFuelStops, WithAugmentedCrew and WithPayout each take an existing quote and
 * adjust it. Each test rebuilds the options, because one of them adds a peak period to its own
 * copy.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Tests.Core;

public sealed class CharterPricingTests
{
    static readonly DateTime June = new(2026, 6, 10, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The 400 is the speed the block estimate divides by (800 nm gives 2.0 hours), and the 6 is
    /// the cabin size the passenger premium compares against.
    /// </summary>
    static readonly ClassProfile Light = new(AircraftClass.LightJet, 1800, 400, 6);

    static EconomyOptions Economy() => new()
    {
        CharterRatesPerHour = { ["Light"] = 3000m },
        FeesPerStopByClass = { ["Light"] = 400m },
        BlockTime = new BlockTimeOptions { DistanceFactor = 1, TaxiClimbAllowanceHours = 0.2 },
        Pricing = new PricingOptions { MinBilledHoursPerLeg = 1, PassengerPremiumAtTwiceCabinPercent = 20, PassengerPremiumMaxPercent = 30 },
        PeakSurchargePercent = 10,
        LongRange = new LongRangeOptions { FromNm = 1000, PercentPer1000Nm = 4, MaxPercent = 8 },
    };

    /// <summary>
    /// 1000 nm × 1.1 / 400 kt = 2.75 hours, plus the 0.22 allowance, is 2.97, which rounds to 3.0
    /// at a tenth.
    /// </summary>
    [Fact]
    public void Block_time_is_air_time_scaled_plus_the_allowance_to_a_tenth()
        => Assert.Equal(3.0, CharterPricing.EstimateBlockHours(1000, 400, new BlockTimeOptions { DistanceFactor = 1.1, TaxiClimbAllowanceHours = 0.22 }));

    [Fact]
    public void A_quote_bills_the_rate_for_the_block_and_adds_the_class_fees()
    {
        // 800 / 400 = 2.0 hours plus the 0.2 allowance gives 2.2 hours, and 2.2 × 3000 = 6600. One
        // stop's fee is 400. No peak period is set, and 800 nm is under the 1000 nm long-range
        // threshold.
        var q = CharterPricing.Quote(AircraftClass.LightJet, 800, Light, June, Economy());
        Assert.Equal(2.2, q.EstimatedBlockHours);
        Assert.Equal(6600m, q.BaseAmount);
        Assert.Equal(400m, q.Fees);
        Assert.Equal(0m, q.PeakSurcharge + q.LongRangeSurcharge);
    }

    /// <summary>
    /// 40 nm is 0.1 hour plus the 0.2 allowance, so 0.3 hours, which is under the one-hour minimum.
    /// One hour at 3000 is billed.
    /// </summary>
    [Fact]
    public void A_short_hop_is_billed_the_minimum_hours()
        => Assert.Equal(3000m, CharterPricing.Quote(AircraftClass.LightJet, 40, Light, June, Economy()).BaseAmount);

    /// <summary>
    /// Twelve passengers is twice the usual cabin of 6, so the 20% premium applies to the 6600
    /// base, giving 7920.
    /// </summary>
    [Fact]
    public void More_passengers_than_the_usual_cabin_pay_a_premium()
        => Assert.Equal(6600m * 1.2m, CharterPricing.Quote(AircraftClass.LightJet, 800, Light, June, Economy(), pax: 12).BaseAmount);

    [Fact]
    public void A_peak_period_surcharges_the_service_only()
    {
        var economy = Economy();
        // The period covers the 10 June departure, so 10% of the 6600 base (660) is added, and the
        // 400 fee is left unsurcharged.
        economy.PeakPeriods.Add(new PeakPeriod { Name = "Summer", Start = new DateOnly(2026, 6, 1), End = new DateOnly(2026, 6, 30) });
        var q = CharterPricing.Quote(AircraftClass.LightJet, 800, Light, June, economy);
        Assert.Equal(660m, q.PeakSurcharge);
        Assert.Equal("Summer", q.PeakName);
        Assert.Equal(400m, q.Fees);
    }

    [Fact]
    public void A_long_flight_pays_the_distance_surcharge_up_to_its_cap()
    {
        // At 1500 nm, 500 nm past the threshold at 4% per 1000 nm is 2%. At 9000 nm it would be
        // 32%, capped at 8%. At 900 nm it is below the threshold and gives 0.
        Assert.Equal(2m, CharterPricing.LongRangePercent(1500, Economy()));
        Assert.Equal(8m, CharterPricing.LongRangePercent(9000, Economy()));
        Assert.Equal(0m, CharterPricing.LongRangePercent(900, Economy()));
    }

    /// <summary>
    /// Economy() sets a rate only for the "Light" key, so a Vvip profile finds no hourly rate.
    /// </summary>
    [Fact]
    public void A_class_without_a_rate_cannot_be_quoted()
        => Assert.Throws<InvalidOperationException>(() =>
            CharterPricing.Quote(AircraftClass.Vvip, 800, Light with { Class = AircraftClass.Vvip }, June, Economy()));

    [Fact]
    public void Each_fuel_stop_pays_the_class_fee_again()
    {
        var economy = Economy();
        var q = CharterPricing.Quote(AircraftClass.LightJet, 800, Light, June, economy);
        // Two stops add two class fees (800) and two lots of 0.5 billed hours at 3000 an hour
        // (3000). The block estimate rises from 2.2 to 3.6 hours.
        var stopped = CharterPricing.WithFuelStops(q, AircraftClass.LightJet, 2, 0,
            new LongHaulOptions { StopBilledHours = 0.5, StopGroundMinutes = 30 }, economy);
        Assert.Equal(q.Fees + 800m, stopped.Fees);
        Assert.Equal(q.BaseAmount + 3000m, stopped.BaseAmount);
        Assert.Equal(3.6, stopped.EstimatedBlockHours);
    }

    [Fact]
    public void A_payout_cut_keeps_the_relief_crew_fee()
    {
        var economy = Economy();
        // The relief crew comes to 500 plus 100, so 600.
        var crewed = CharterPricing.WithAugmentedCrew(CharterPricing.Quote(AircraftClass.LightJet, 800, Light, June, economy), 1,
            new AugmentedCrewPriceOptions { ReliefPilotDayUsd = 500m, NightUsd = 100m }, economy);
        // An 80% payout scales the 6600 service to 5280, but the 600 relief crew amount is added
        // back in full rather than cut.
        var cut = CharterPricing.WithPayout(crewed, 80, economy);
        Assert.Equal(600m, cut.AugmentedCrewAmount);
        Assert.Equal(5280m + 600m, cut.BaseAmount);
    }
}
