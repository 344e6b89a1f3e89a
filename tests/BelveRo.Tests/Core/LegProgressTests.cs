/*
 * LegProgress.Of reads a trip leg's block-out time, its planned block minutes and the current
 * flight phase. From these it reports the leg's motion, progress fraction, ETA and time left. Span
 * formats a duration for display.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Tests.Core;

public sealed class LegProgressTests
{
    static readonly DateTime Out = new(2026, 6, 1, 10, 0, 0, DateTimeKind.Utc);

    static TripLeg Leg(DateTime? blockOut) => new()
    {
        FromIcao = "EGLL", ToIcao = "LFPG", BlockOutUtc = blockOut, OfpPlannedBlockMinutes = 120,
    };

    [Fact]
    public void A_leg_that_has_not_left_has_no_progress()
        => Assert.Null(LegProgress.Of(Leg(null), FlightPhase.Cruise, null, Out.AddMinutes(30)));

    [Fact]
    public void An_airborne_leg_is_measured_against_its_planned_block()
    {
        // Thirty minutes into a 120-minute plan gives 0.25, and the ETA is block-out plus the
        // planned two hours.
        var now = LegProgress.Of(Leg(Out), FlightPhase.Cruise, null, Out.AddMinutes(30))!;
        Assert.Equal(LegMotion.Airborne, now.Motion);
        Assert.Equal(0.25, now.Progress, 3);
        Assert.Equal(Out.AddHours(2), now.EtaUtc);
    }

    [Fact]
    public void A_landed_leg_reads_complete_whatever_the_clock()
    {
        // Taxiing in counts as landed, so progress is 1 and nothing is left, even though only 30
        // of the 120 minutes have passed.
        var now = LegProgress.Of(Leg(Out), FlightPhase.TaxiIn, null, Out.AddMinutes(30))!;
        Assert.Equal(LegMotion.Landed, now.Motion);
        Assert.Equal(1, now.Progress);
        Assert.Equal(TimeSpan.Zero, now.Left);
    }

    [Fact]
    public void Spans_of_flying_read_in_hours_and_minutes()
    {
        // Under an hour shows minutes only. Longer spans show hours and two-digit minutes, and
        // 59.6 minutes rounds up to "1h 00m".
        Assert.Equal("45m", LegProgress.Span(TimeSpan.FromMinutes(45)));
        Assert.Equal("2h 05m", LegProgress.Span(TimeSpan.FromMinutes(125)));
        Assert.Equal("1h 00m", LegProgress.Span(TimeSpan.FromMinutes(59.6)));
    }
}
