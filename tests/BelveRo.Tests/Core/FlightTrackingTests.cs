/*
 * A synthetic flight is generated sample by sample and fed in order through one FlightTracker.
 * FlightResult.Of turns the tracker's result into a flight log. The first test checks the phase
 * times and touchdown rate recorded in that log. The second prices the same log with FlightCosts.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Tests.Core;

public sealed class FlightTrackingTests
{
    static readonly DateTime Start = new(2026, 6, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The tracker's speed, height, vertical-speed and hold-time thresholds for detecting each
    /// phase are all fixed here, so the synthetic profile always crosses them the same way.
    /// </summary>
    static readonly TrackingOptions Tracking = new()
    {
        BlockOutSpeedKt = 3, TakeoffRollSpeedKt = 40, TakeoffRollSustainSeconds = 3, TaxiMaxSpeedKt = 30,
        ClimbStartAglFt = 400, LevelVsFpm = 300, PhaseSustainSeconds = 10, CruiseSustainSeconds = 30,
        ApproachAglFt = 2000, TaxiInSpeedKt = 30, ParkedSpeedKt = 1, ParkedWithoutBrakeSeconds = 30,
        BounceWindowSeconds = 5, RouteIntervalSeconds = 30, SampleIntervalMs = 1000, FastSampleIntervalMs = 250,
    };

    static readonly ValidationOptions Validation = new() { InterruptionGapSeconds = 10, MinJumpDistanceNm = 2, MaxImpliedGroundSpeedKt = 900 };

    /// <summary>
    /// Each call builds a fresh tracker and replays the whole generated flight into it. Only the
    /// touchdown rate varies between calls.
    /// </summary>
    static FlightResult Fly(double touchdownFpm)
    {
        var plan = new SyntheticFlightPlan([(51.4700, -0.4543), (53.3537, -2.2750)], 83, 257, 20000, 380, 3000, 12000,
            1200, "Test Jet", "TJET", touchdownFpm);
        var tracker = new FlightTracker(Tracking, Validation);
        foreach (var s in SyntheticFlight.Generate(plan, Start)) tracker.Process(s);
        return FlightResult.Of(tracker.Result, Guid.Empty, "flight.rec");
    }

    [Fact]
    public void A_tracked_flight_becomes_a_valid_flight_log()
    {
        var result = Fly(-180);
        var log = result.Log;
        Assert.Equal(FlightOutcome.Valid, log.Outcome);
        // The four times must fall in strict order: block out, then takeoff, then landing, then
        // block in.
        Assert.True(log.BlockOutUtc < log.TakeoffUtc && log.TakeoffUtc < log.LandingUtc && log.LandingUtc < log.BlockInUtc);
        Assert.Equal(-180, log.TouchdownVerticalSpeedFpm);
        Assert.True(log.FuelBlockOutLb > log.FuelBlockInLb);
        // The departure airport comes out as "????", while the recording file and aircraft title
        // are carried straight into the log.
        Assert.Equal(("????", "flight.rec", "Test Jet"), (log.DepartureIcao, log.RecordingFile, log.SimAircraftTitle));
        Assert.Equal("TJET", result.AtcModel);
        Assert.NotNull(result.BlockInPosition);
    }

    [Fact]
    public void A_flights_cost_is_its_burn_its_block_hours_and_the_landing_fees()
    {
        var log = Fly(-180).Log;
        var economy = new EconomyOptions
        {
            FeesPerStop = 250m,
            Fuel = new FuelOptions { DensityLbPerUsGallon = 6.7m, PricePerUsGallon = 6m },
            TypeCosts = { ["TJET"] = new TypeCostOptions { NonFuelVariableCostPerBlockHour = 600m } },
        };
        // Burn is rounded pounds. Fuel cost is the burn over 6.7 lb per gallon at 6 a gallon, so
        // 670 lb is 100 gallons costing 600. The variable cost is 600 per active block hour, and
        // the fees are one 250 stop.
        var cost = FlightCosts.Compute(log, "TJET", economy);
        var burned = log.FuelBlockOutLb!.Value - log.FuelBlockInLb!.Value;
        Assert.Equal(Math.Round(burned), cost.FuelBurnLb);
        Assert.Equal(Math.Round(burned / 6.7 * 6), (double)cost.Fuel, 0);
        Assert.Equal(Math.Round(600 * (decimal)FlightCosts.ActiveBlockHours(log)), cost.Variable);
        Assert.Equal(250m, cost.Fees);
    }
}
