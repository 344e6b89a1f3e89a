/*
 * ReputationRules.TripDelta turns a trip's outcome, the cancellation fee charged and the flight
 * log into a reputation change. The outcome delta is combined with a landing judgement, a smooth
 * bonus or a hard-landing cost, or with the crash penalty.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;

namespace BelveRo.Tests.Core;

public sealed class ReputationRulesTests
{
    static readonly DateTime Landed = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    static readonly ReputationOptions O = new()
    {
        FreeCancellationDelta = 0, SmoothLandingFpm = 150, SmoothLandingDelta = 0.5, HardLandingFpm = 600,
        HardLandingDelta = -2, CrashDelta = -20,
        OutcomeDelta = { ["Delivered"] = 1, ["Cancelled"] = -3, ["Stranded"] = -5 },
    };

    static FlightLog Flown(double fpm, int bounces = 0) => new() { LandingUtc = Landed, TouchdownVerticalSpeedFpm = fpm, Bounces = bounces };

    [Fact]
    public void A_delivered_trip_earns_its_delta_and_a_smooth_landing_adds_to_it()
    {
        // Delivered gives 1, and a 120 fpm touchdown within the 150 smooth limit adds 0.5. A
        // single bounce forfeits that bonus, leaving 1.
        Assert.Equal(1.5, ReputationRules.TripDelta(TripOutcome.Delivered, 0m, Flown(-120), O));
        Assert.Equal(1, ReputationRules.TripDelta(TripOutcome.Delivered, 0m, Flown(-120, bounces: 1), O));
    }

    [Fact]
    public void A_hard_landing_costs_whatever_the_outcome()
        => Assert.Equal(-1, ReputationRules.TripDelta(TripOutcome.Delivered, 0m, Flown(-650), O));

    [Fact]
    public void A_crash_takes_its_penalty_and_no_landing_judgement()
    {
        var crash = Flown(-100);
        crash.Crashed = true;
        // −20 plus the delivered 1 gives −19. The 100 fpm touchdown would otherwise have earned
        // the smooth bonus.
        Assert.Equal(-19, ReputationRules.TripDelta(TripOutcome.Delivered, 0m, crash, O));
    }

    [Fact]
    public void A_free_cancellation_costs_nothing_but_a_charged_one_does()
    {
        // With no fee charged the free-cancellation delta of 0 applies, and a 500 fee brings the
        // Cancelled −3.
        Assert.Equal(0, ReputationRules.TripDelta(TripOutcome.Cancelled, 0m, null, O));
        Assert.Equal(-3, ReputationRules.TripDelta(TripOutcome.Cancelled, 500m, null, O));
    }
}
