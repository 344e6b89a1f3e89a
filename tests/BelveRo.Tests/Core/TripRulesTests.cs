/*
 * TripRules covers a trip's departure time, booking and cancellation, long waits, moving legs,
 * block-out and fuel stops. LateForecast predicts when each leg leaves once a leg in the air,
 * known holds and turn times are taken into account. Trips are built by hand with Job and Leg, and
 * each test changes only what it checks.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Tests.Core;

public sealed class TripRulesTests
{
    static readonly DateTime Noon = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every job has a two-hour departure window and an open status. The deadline and block hours
    /// are left to each test.
    /// </summary>
    static Trip Job(DateTime departs, DateTime? deadline = null, double blockHours = 2) => new()
    {
        OriginIcao = "EGLL", DestinationIcao = "LFPG", Status = TripStatus.Open,
        DepartureWindowStartUtc = departs, DepartureWindowEndUtc = departs.AddHours(2),
        DeadlineUtc = deadline, EstimatedBlockHours = blockHours, Price = 10_000m,
    };

    /// <summary>
    /// Legs carry only the sequence, stop, window and status a test needs, with all flying EGLL to
    /// LFPG.
    /// </summary>
    static TripLeg Leg(int sequence, int stop, DateTime? window, LegStatus status = LegStatus.Pending) => new()
    {
        FromIcao = "EGLL", ToIcao = "LFPG", Sequence = sequence, Stop = stop, IsOccupied = true,
        WindowStartUtc = window, Status = status,
    };

    [Fact]
    public void A_deadline_job_leaves_its_block_time_before_the_deadline()
    {
        var job = Job(Noon, deadline: Noon.AddHours(10), blockHours: 3);
        // A 10-hour deadline less 3 block hours gives departure at hour 7.
        Assert.Equal(Noon.AddHours(7), TripRules.DepartsUtc(job));
    }

    [Fact]
    public void A_deadline_job_leaves_at_least_half_an_hour_before_the_deadline()
    {
        var job = Job(Noon, deadline: Noon.AddHours(10), blockHours: 0.2);
        // The 0.2 block hours is raised to the half-hour floor, so departure is at 9.5 hours.
        Assert.Equal(Noon.AddHours(9.5), TripRules.DepartsUtc(job));
    }

    [Fact]
    public void A_job_leaving_within_the_lead_time_cannot_be_booked()
    {
        var options = new BookingOptions { Enabled = true, MinLeadHours = 6 };
        // With a six-hour minimum lead, a job leaving in 5.5 hours is blocked and one leaving in 7
        // hours is not.
        Assert.NotNull(TripRules.BookBlocker(Job(Noon.AddHours(5.5)), Noon, options));
        Assert.Null(TripRules.BookBlocker(Job(Noon.AddHours(7)), Noon, options));
    }

    [Fact]
    public void A_booked_job_is_not_booked_again()
    {
        var job = Job(Noon.AddDays(2));
        job.Status = TripStatus.Booked;
        Assert.Equal("It's booked already.", TripRules.BookBlocker(job, Noon, new BookingOptions { Enabled = true }));
    }

    [Fact]
    public void The_cancellation_fee_is_the_highest_tier_the_notice_reaches()
    {
        var penalties = new PenaltyOptions
        {
            CancellationFees =
            [
                new CancellationFeeTier { MinHoursNotice = 0, FeePercent = 100 },
                new CancellationFeeTier { MinHoursNotice = 24, FeePercent = 50 },
                new CancellationFeeTier { MinHoursNotice = 72, FeePercent = 10 },
            ],
        };
        // The fee is the tier with the highest MinHoursNotice that the notice reaches: 30 hours
        // reaches 24 (50%), 100 reaches 72 (10%), and 2 reaches only 0 (100%).
        Assert.Equal(50m, TripRules.CancellationFeePercent(30, penalties));
        Assert.Equal(10m, TripRules.CancellationFeePercent(100, penalties));
        Assert.Equal(100m, TripRules.CancellationFeePercent(2, penalties));
    }

    [Fact]
    public void A_long_wait_for_the_next_client_leg_names_the_stop_landed_at()
    {
        var trip = Job(Noon);
        var first = Leg(1, 1, Noon, LegStatus.Flown);
        trip.Legs.Add(first);
        trip.Legs.Add(Leg(2, 2, Noon.AddHours(10)));
        // At 13:00 the next leg's 22:00 window is 9 hours away, over the 6-hour limit, so the
        // flown leg's stop 1 is returned. At 17:00 only 5 hours remain, giving null.
        Assert.Equal(1, TripRules.LongWaitAt(trip, first, Noon.AddHours(1), maxWaitHours: 6));
        Assert.Null(TripRules.LongWaitAt(trip, first, Noon.AddHours(5), maxWaitHours: 6));
    }

    [Fact]
    public void A_leg_that_has_blocked_out_cannot_be_moved()
    {
        var trip = Job(Noon);
        var leg = Leg(1, 1, Noon);
        trip.Legs.Add(leg);
        // Before block-out the move is allowed.
        Assert.Null(TripRules.MoveBlocker(trip, 1, Noon.AddHours(1), Noon, 30));
        TripRules.RecordBlockOut(trip, leg, Noon);
        // Recording the block-out both blocks later moves and stamps the trip's first block-out
        // time.
        Assert.Equal("That leg has left.", TripRules.MoveBlocker(trip, 1, Noon.AddHours(1), Noon, 30));
        Assert.Equal(Noon, trip.FirstBlockOutUtc);
    }

    [Fact]
    public void A_fuel_stop_splits_the_leg_and_renumbers_the_later_legs()
    {
        var trip = Job(Noon);
        var leg = Leg(1, 1, Noon);
        var later = Leg(2, 2, Noon.AddDays(1));
        trip.Legs.Add(leg);
        trip.Legs.Add(later);
        // The original leg now ends at the stop. The new onward leg takes the next sequence and
        // keeps stop 1, and the later leg shifts from 2 to 3.
        var onward = TripRules.AddFuelStop(trip, leg, "EGHH");
        Assert.Equal(("EGLL", "EGHH"), (leg.FromIcao, leg.ToIcao));
        Assert.Equal(("EGHH", "LFPG", 2, 1), (onward.FromIcao, onward.ToIcao, onward.Sequence, onward.Stop));
        Assert.Equal(3, later.Sequence);
    }

    [Fact]
    public void The_leg_after_one_in_the_air_waits_for_a_known_hold_and_its_turn()
    {
        var trip = Job(Noon);
        trip.Status = TripStatus.Booked;
        trip.Pax = 2;
        trip.ClientId = Guid.NewGuid();
        Itinerary.Set(trip, [new ItineraryLeg("EGLL", "LFPG", Noon, Noon.AddHours(1), 190, 1, 5_000m),
                             new ItineraryLeg("LFPG", "LSGG", Noon.AddHours(2), Noon.AddHours(3), 220, 1, 5_000m)]);
        // The first leg blocked out at noon, and the one-hour flying time passed below puts its
        // landing at 13:00.
        var flying = Leg(1, 1, null);
        flying.BlockOutUtc = Noon;
        var next = new TripLeg { FromIcao = "LFPG", ToIcao = "LSGG", Sequence = 2, Stop = 2, IsOccupied = true };
        // One crew wait sits at LFPG. Leaves returns the forecast departure of the final leg, the
        // one after the leg in the air.
        DateTime? Leaves(DateTime crewLeaves) => LateForecast.Of(trip, [flying, next],
            new LateFacts(Noon, [new LateWait(crewLeaves, "Capt. Reed leaves LFPG by the crew's plan")], _ => TimeSpan.FromHours(1)),
            new LateNoticeOptions { TurnMinutes = 30 })[^1].LeavesUtc;
        // Lands 13:00: the hold to 14:00 keeps the next leg on the ground, and a hold to 13:10
        // still leaves it the 30-minute turn.
        Assert.Equal(Noon.AddHours(2), Leaves(Noon.AddHours(2)));
        // 13:00 plus the 30-minute turn is 13:30, later than the 13:10 wait, so the turn decides.
        Assert.Equal(Noon.AddMinutes(90), Leaves(Noon.AddMinutes(70)));
    }
}
