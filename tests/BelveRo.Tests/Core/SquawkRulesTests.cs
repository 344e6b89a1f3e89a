/*
 * SquawkRules raises maintenance findings. ChancePerHour and FlightChance give a wear chance from
 * condition, hours and cycles. Deadline dates a category's end. AfterFlight turns a flight log
 * into squawks for crashes and heavy landings.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;

namespace BelveRo.Tests.Core;

public sealed class SquawkRulesTests
{
    static readonly DateTime Landed = new(2026, 6, 1, 14, 0, 0, DateTimeKind.Utc);
    static readonly SquawkTail Tail = new(AircraftFamily.Jet, AircraftClass.LightJet, false, false);

    static MaintenanceOptions Options() => new()
    {
        CrashRepairHours = 200, MaxDays = 30, UnscheduledMinutes = 1440,
        Squawks = new SquawkOptions { HardLandingCheckHours = 4, FindingChanceAtHeavy = 0 },
    };

    static FlightLog Log(double? touchdownFpm, bool crashed = false) => new()
    {
        TakeoffUtc = Landed.AddHours(-1), LandingUtc = Landed, BlockInUtc = Landed.AddMinutes(5),
        TouchdownVerticalSpeedFpm = touchdownFpm, Crashed = crashed,
    };

    /// <summary>
    /// The aircraft is at full condition, the random source is seeded, and FindingChanceAtHeavy is
    /// 0, so the results are repeatable.
    /// </summary>
    static IReadOnlyList<Squawk> After(FlightLog log)
        => SquawkRules.AfterFlight(new Aircraft { ConditionPercent = 100 }, log, Tail, 1, Options(),
            new FleetOptions { HeavyLandingFpm = 600 }, new Random(1), Landed);

    [Fact]
    public void The_wear_chance_doubles_with_every_step_below_full_condition()
    {
        var o = new SquawkOptions { ChancePerHourAt100 = 0.5, DoublingPoints = 20, MaxChancePerHour = 5 };
        Assert.Equal(0.5, SquawkRules.ChancePerHour(100, o));
        // 60 is 40 points below full, which is two doublings of 20 points: 0.5 → 1 → 2.
        Assert.Equal(2.0, SquawkRules.ChancePerHour(60, o));
        // Zero condition would be 0.5 × 2^5 = 16, which is capped at 5.
        Assert.Equal(5.0, SquawkRules.ChancePerHour(0, o));
    }

    [Fact]
    public void Each_cycle_counts_as_hours_of_exposure()
    {
        var o = new SquawkOptions { ChancePerHourAt100 = 3, CycleCountsAsHours = 0.5 };
        // 1.5 hours plus one cycle counted as 0.5 hours is 2 hours of exposure, each at 3%.
        Assert.Equal(1 - Math.Pow(0.97, 2), SquawkRules.FlightChance(1.5, 1, 100, 1, o), 9);
        Assert.Equal(0, SquawkRules.FlightChance(0, 0, 100, 1, o));
    }

    [Fact]
    public void A_category_runs_off_after_the_snags_own_day()
    {
        var o = new SquawkOptions { CategoryDays = new SquawkCategoryDays { B = 3 } };
        // Landing on 1 June, three days run from the end of that day to midnight on 5 June.
        Assert.Equal(new DateTime(2026, 6, 5, 0, 0, 0, DateTimeKind.Utc), SquawkRules.Deadline(SquawkCategory.B, Landed, o));
    }

    [Fact]
    public void A_crash_grounds_the_aircraft_for_a_structural_repair()
    {
        var crash = Assert.Single(After(Log(null, crashed: true)));
        // The crash yields one grounding damage squawk using the configured 200 repair hours and
        // the 30-day maximum.
        Assert.Equal((SquawkTier.Damage, SquawkSeverity.Grounding, 200d, 30d), (crash.Tier, crash.Severity, crash.RepairHours, crash.RepairDays));
    }

    [Fact]
    public void A_heavy_landing_raises_an_inspection()
    {
        var check = Assert.Single(After(Log(-700)));
        // 700 fpm passes the 600 heavy limit, and the title quotes the magnitude. 300 fpm raises
        // nothing.
        Assert.Equal("Heavy landing inspection (700 fpm)", check.Title);
        Assert.Equal(SquawkCause.Landing, check.Cause);
        Assert.Empty(After(Log(-300)));
    }
}
