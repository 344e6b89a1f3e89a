/*
 * HappeningRules settles a happening on a trip leg, here a client running late. Card lists the
 * answers offered, and Apply carries one out. Apply changes the leg hold, the trip deadline, the
 * happening's loyalty and its open state. It refuses answers that are not offered and leaves a
 * closed happening unchanged.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;

namespace BelveRo.Tests.Core;

public sealed class HappeningRulesTests
{
    static readonly DateTime Posted = new(2026, 6, 1, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Only the loyalty results are set. Waiting earns +1 and leaving would cost 2.
    /// </summary>
    static readonly HappeningOptions O = new() { ClientLate = new ClientLateOptions { WaitLoyalty = 1, LeaveLoyalty = -2 } };

    /// <summary>
    /// The trip has a one-hour departure window, a deadline five hours after posting and one
    /// occupied leg. The happening reports the client 40 minutes late at the origin.
    /// </summary>
    static (Trip Trip, TripLeg Leg, TripHappening Late) LateClient()
    {
        var trip = new Trip
        {
            OriginIcao = "EGLL", DestinationIcao = "LFPG", DeadlineUtc = Posted.AddHours(5),
            DepartureWindowStartUtc = Posted, DepartureWindowEndUtc = Posted.AddHours(1),
        };
        var leg = new TripLeg { FromIcao = "EGLL", ToIcao = "LFPG", IsOccupied = true, Stop = 1, Sequence = 1 };
        trip.Legs.Add(leg);
        var late = new TripHappening { Kind = HappeningKind.ClientLate, Minutes = 40, PostedUtc = Posted, FromIcao = "EGLL" };
        return (trip, leg, late);
    }

    [Fact]
    public void Waiting_for_a_late_client_holds_the_leg_and_moves_the_deadline()
    {
        var (trip, leg, late) = LateClient();
        // Waiting returns null and holds the leg 40 minutes past posting. It moves the 14:00
        // deadline to 14:40, books the +1 loyalty and closes the happening.
        Assert.Null(HappeningRules.Apply(trip, leg, late, HappeningChoice.Wait, HappeningResolver.Player, Posted, O));
        Assert.Equal(Posted.AddMinutes(40), leg.HoldUntilUtc);
        Assert.Equal(Posted.AddHours(5).AddMinutes(40), trip.DeadlineUtc);
        Assert.Equal(1, late.Loyalty);
        Assert.False(late.IsOpen);
    }

    [Fact]
    public void A_client_back_late_at_a_stop_of_a_trip_under_way_is_not_left_behind()
    {
        var (trip, leg, late) = LateClient();
        trip.QuickStops = true;
        // Setting a first block-out two hours earlier marks the trip as under way. With QuickStops
        // on, leaving the client behind is neither offered nor accepted.
        trip.FirstBlockOutUtc = Posted.AddHours(-2);
        Assert.DoesNotContain(HappeningChoice.Leave, HappeningRules.Card(late, trip, leg, O)!.Options.Select(x => x.Choice));
        Assert.Throws<InvalidOperationException>(() =>
            HappeningRules.Apply(trip, leg, late, HappeningChoice.Leave, HappeningResolver.Player, Posted, O));
        // The refused answer leaves the happening open.
        Assert.True(late.IsOpen);
    }

    [Fact]
    public void An_answer_the_kind_does_not_offer_is_refused()
    {
        var (trip, leg, late) = LateClient();
        // Promise is not one of a late client's answers, so Apply throws.
        Assert.Throws<InvalidOperationException>(() =>
            HappeningRules.Apply(trip, leg, late, HappeningChoice.Promise, HappeningResolver.Player, Posted, O));
    }

    [Fact]
    public void A_closed_happening_takes_no_second_answer()
    {
        var (trip, leg, late) = LateClient();
        HappeningRules.Apply(trip, leg, late, HappeningChoice.Wait, HappeningResolver.Player, Posted, O);
        // The second call, by the default resolver, does not throw. It changes nothing, so the
        // deadline stays moved only once and the player remains the resolver.
        HappeningRules.Apply(trip, leg, late, HappeningChoice.Wait, HappeningResolver.Default, Posted, O);
        Assert.Equal(Posted.AddHours(5).AddMinutes(40), trip.DeadlineUtc);
        Assert.Equal(HappeningResolver.Player, late.ResolvedBy);
    }
}
