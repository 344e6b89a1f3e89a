/*
 * Client states are short-lived moods held on a client's profile, each configured with a priority,
 * a duration in days and multipliers such as Trips and Leisure. Begin adds or extends a state and
 * End removes it by key and source. On lists the live states, highest priority first, capped at
 * MaxAtOnce, and Factors multiplies their factors together. The last test checks that
 * ClientLifeEvents spreads a yearly chance evenly over twelve months.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Tests.Core;

public sealed class ClientsTests
{
    static readonly DateTime Now = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// MaxAtOnce of 2 means only two of these three states can count at one time.
    /// </summary>
    static ClientStatesOptions States() => new()
    {
        Enabled = true, MaxAtOnce = 2, MaxHeld = 8,
        States =
        {
            ["Weary"] = new StateOptions { Enabled = true, Priority = 1, Trips = 0.5, Days = 10, Words = "Tired of travel" },
            ["Lean"] = new StateOptions { Enabled = true, Priority = 2, Trips = 0.6, Days = 30, Words = "Watching costs" },
            ["Flush"] = new StateOptions { Enabled = true, Priority = 3, Leisure = 1.5, Days = 30, Words = "A strong year" },
        },
    };

    [Fact]
    public void States_begun_on_a_client_are_on_and_their_factors_multiply()
    {
        var c = new Client { Id = Guid.NewGuid() };
        var o = States();
        Assert.True(ClientStates.Begin(c, "Weary", Now, o));
        Assert.True(ClientStates.Begin(c, "Lean", Now, o));
        // An unconfigured key is refused rather than added.
        Assert.False(ClientStates.Begin(c, "Unknown", Now, o));

        // The list comes back in descending priority, so Lean (2) is before Weary (1). Their trip
        // factors multiply: 0.5 × 0.6 = 0.3.
        Assert.Equal(["Lean", "Weary"], ClientStates.On(c, o, Now.AddDays(1)).Select(s => s.Key));
        Assert.Equal(0.3, ClientStates.Factors(c, o, Now.AddDays(1)).Trips, 6);
        // Weary ran out after its ten days.
        Assert.Equal(["Lean"], ClientStates.On(c, o, Now.AddDays(11)).Select(s => s.Key));
    }

    [Fact]
    public void Only_the_highest_priority_states_count_up_to_max_at_once()
    {
        var c = new Client { Id = Guid.NewGuid() };
        var o = States();
        foreach (var key in new[] { "Weary", "Lean", "Flush" }) ClientStates.Begin(c, key, Now, o);
        // All three are live an hour in. Flush (3) and Lean (2) outrank Weary (1), and MaxAtOnce
        // drops Weary.
        Assert.Equal(["Flush", "Lean"], ClientStates.On(c, o, Now.AddHours(1)).Select(s => s.Key));
    }

    [Fact]
    public void The_same_case_begun_again_lasts_the_longer_and_ends_by_its_source()
    {
        var c = new Client { Id = Guid.NewGuid() };
        var o = States();
        ClientStates.Begin(c, "Weary", Now, o, source: "trip:1", days: 20);
        // The repeat with the same source runs only to day 6, which is sooner than day 20. So the
        // single held entry keeps the later end and its original start.
        ClientStates.Begin(c, "Weary", Now.AddDays(1), o, source: "trip:1", days: 5);
        var held = Assert.Single(c.Profile.States!);
        Assert.Equal(Now.AddDays(20), held.UntilUtc);
        Assert.Equal(Now, held.FromUtc);

        // End must match both the key and the source. Removing the last state sets States back to
        // null, not to an empty list.
        Assert.False(ClientStates.End(c, "Weary", "trip:2", Now.AddDays(2), o));
        Assert.True(ClientStates.End(c, "Weary", "trip:1", Now.AddDays(2), o));
        Assert.Null(c.Profile.States);
    }

    [Fact]
    public void With_states_off_nothing_is_begun_and_the_factors_stay_one()
    {
        var c = new Client { Id = Guid.NewGuid() };
        var o = States();
        o.Enabled = false;
        Assert.False(ClientStates.Begin(c, "Weary", Now, o));
        // With the feature off, Begin refuses, and Factors reports 1.0 for each of its four
        // multipliers.
        Assert.Equal((1.0, 1.0, 1.0, 1.0), ClientStates.Factors(c, o, Now));
    }

    [Fact]
    public void A_yearly_chance_compounds_over_twelve_months()
    {
        // The monthly chance m is chosen so that 1 − (1 − m)^12 is the yearly chance. For 50% this
        // is 1 − 0.5^(1/12), about 0.056.
        var month = ClientLifeEvents.MonthChance(50);
        Assert.Equal(0.5, 1 - Math.Pow(1 - month, 12), 9);
        Assert.Equal(0, ClientLifeEvents.MonthChance(0));
    }
}
