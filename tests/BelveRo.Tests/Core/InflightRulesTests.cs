/*
 * InflightRules scores the cabin service on one leg from the facts recorded about it. Drinks and
 * meals earn credit when served for their required minutes. Spills and cut-short meals draw
 * penalties, and a descent call counts only inside its window. Settle then reconciles the client's
 * reported cabin figures against a replay's.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;

namespace BelveRo.Tests.Core;

public sealed class InflightRulesTests
{
    static readonly InflightOptions O = new()
    {
        Enabled = true, DrinksMinutes = 10, HotMealMinutes = 20, MealPassengersIncluded = 4, PerExtraPassengerMinutes = 1.5,
        DrinksCredit = 2, MealCredit = 4, DescentCallCredit = 1, MaxCredit = 10, SelfServeShare = 0.5,
        SpillPenalty = 3, CutShortPenalty = 2, DescentCallBeforeMinutes = 5, DescentCallAfterMinutes = 3,
        ServedToleranceMinutes = 2,
    };

    /// <summary>
    /// The leg has six passengers, hot catering, a galley and an attendant.
    /// </summary>
    static readonly InflightLeg Crewed = new(6, CateringLevel.Hot, Galley: true, Attendant: true);

    /// <summary>
    /// Only drink minutes, a drink spill, meal minutes and the descent-call offset can be set.
    /// Everything else stays zero or false.
    /// </summary>
    static InflightFacts Facts(double? drinks = null, bool drinksSpilled = false, double? meal = null, double? call = null)
        => new(0, false, false, drinks, drinksSpilled, meal, false, call);

    /// <summary>
    /// 20 minutes for a hot meal plus 1.5 for each of the 2 passengers beyond the 4 included gives
    /// 23.
    /// </summary>
    [Fact]
    public void A_meal_grows_with_the_passengers_beyond_those_included()
        => Assert.Equal(23, InflightRules.RequiredMinutes(InflightServing.Meal, CateringLevel.Hot, 6, O));

    /// <summary>
    /// Ten minutes meets DrinksMinutes, so the full drinks credit of 2 is earned.
    /// </summary>
    [Fact]
    public void Drinks_served_in_full_earn_their_credit()
        => Assert.Equal(2, InflightRules.Score(Facts(drinks: 10), Crewed, O).Credit);

    /// <summary>
    /// Without an attendant only the 0.5 self-serve share of the 2 credit is earned.
    /// </summary>
    [Fact]
    public void Without_an_attendant_a_service_earns_the_self_serve_share()
        => Assert.Equal(1, InflightRules.Score(Facts(drinks: 10), Crewed with { Attendant = false }, O).Credit);

    [Fact]
    public void A_spill_is_charged_whatever_was_served()
    {
        var score = InflightRules.Score(Facts(drinks: 10, drinksSpilled: true), Crewed, O);
        // The spill wipes the credit and charges the full 3 penalty, even though the service ran
        // its full 10 minutes.
        Assert.Equal((0d, 3d), (score.Credit, score.Penalty));
    }

    [Fact]
    public void A_meal_cut_short_by_the_descent_is_charged_once_settled_but_only_noted_live()
    {
        // Twelve of the 23 required meal minutes is a cut-short meal. Settled scoring charges the
        // 2 penalty, while a live score charges nothing yet.
        Assert.Equal(2, InflightRules.Score(Facts(meal: 12), Crewed, O).Penalty);
        Assert.Equal(0, InflightRules.Score(Facts(meal: 12), Crewed, O, live: true).Penalty);
    }

    [Fact]
    public void A_descent_call_counts_only_within_its_window()
    {
        // The call window runs from 5 minutes before to 3 after, so −4 is inside it and −6 is
        // outside.
        Assert.Equal(1, InflightRules.Score(Facts(call: -4), Crewed, O).Credit);
        Assert.Equal(0, InflightRules.Score(Facts(call: -6), Crewed, O).Credit);
    }

    [Fact]
    public void A_leg_with_no_cabin_work_is_not_scored()
        => Assert.Same(InflightScore.None, InflightRules.Score(Facts(), Crewed, O));

    [Fact]
    public void Settling_caps_the_clients_minutes_at_the_replays_plus_the_tolerance()
    {
        var client = new FlightLog { DrinksServedMinutes = 14, PassengerAnnouncements = 3, RideWarnedShare = 0.5 };
        var replay = new FlightLog { DrinksServedMinutes = 10, PassengerAnnouncements = 1, RideWarnedShare = 0.25, CabinSignChanges = 4 };
        // Drinks are capped at the replay's 10 plus the 2-minute tolerance, so 14 becomes 12. The
        // announcements, ride-warned share and sign changes all take the replay's values,
        // including the 4 sign changes the client left unset.
        InflightRules.Settle(client, replay, O);
        Assert.Equal(12, client.DrinksServedMinutes);
        Assert.Equal(1, client.PassengerAnnouncements);
        Assert.Equal(0.25, client.RideWarnedShare);
        Assert.Equal(4, client.CabinSignChanges);
    }
}
