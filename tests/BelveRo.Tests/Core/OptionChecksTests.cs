/*
 * OptionChecks.Problems validates one options section and returns messages prefixed with the
 * property path inside that section. CrossProblems compares settings that must agree across the
 * Charters and Crew sections. Each economy test starts from a sound configuration and breaks
 * exactly one thing, so the one expected message is the whole result.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;

namespace BelveRo.Tests.Core;

public sealed class OptionChecksTests
{
    /// <summary>
    /// Both ranges run low to high and every aircraft class gets a rate under its RateKey, which is
    /// what the empty-problems test needs.
    /// </summary>
    static EconomyOptions Sound()
    {
        var o = new EconomyOptions
        {
            Fuel = new FuelOptions { RepriceDaysRange = [3, 7], SelfServeFactorRange = [0.9m, 0.95m] },
            Balancing = new BalancingOptions { TargetMarginPercent = [10m, 20m] },
        };
        foreach (var c in Enum.GetValues<AircraftClass>()) o.CharterRatesPerHour[ClassProfiles.RateKey(c)] = 1000m;
        return o;
    }

    [Fact]
    public void Sound_economy_settings_have_no_problems()
        => Assert.Empty(OptionChecks.Problems("Economy", Sound()));

    [Fact]
    public void A_range_with_its_high_under_its_low_is_named_by_its_path()
    {
        var o = Sound();
        o.Fuel.RepriceDaysRange = [7, 3];
        // Reversing the range gives a single message, named by its path below the Economy section.
        Assert.Equal(["Fuel.RepriceDaysRange: its high value is under its low"], OptionChecks.Problems("Economy", o));
    }

    [Fact]
    public void A_range_of_one_value_is_reported()
    {
        var o = Sound();
        o.Balancing.TargetMarginPercent = [10m];
        // A one-element array is reported by its count rather than as a reversed range.
        Assert.Equal(["Balancing.TargetMarginPercent: 1 values; it needs two, low first"], OptionChecks.Problems("Economy", o));
    }

    [Fact]
    public void Every_class_needs_a_charter_rate()
    {
        var o = Sound();
        // Removing one rate key names the class it belonged to.
        o.CharterRatesPerHour.Remove("Vvip");
        Assert.Equal(["CharterRatesPerHour: no rate for Vvip"], OptionChecks.Problems("Economy", o));
    }

    [Fact]
    public void A_percent_past_100_is_reported()
    {
        var o = Sound();
        // Fee percents must lie in 0 to 100, so 120 is reported.
        o.Penalties.CancellationFees.Add(new CancellationFeeTier { MinHoursNotice = 0, FeePercent = 120 });
        Assert.Equal(["Penalties.CancellationFees: a fee of 120% is outside 0 to 100"], OptionChecks.Problems("Economy", o));
    }

    [Fact]
    public void A_missing_reputation_upgrade_section_is_reported()
        => Assert.Contains("Upgrade: PerClass and Max must be 0 or more, Max at least PerClass",
            OptionChecks.Problems("Reputation", new ReputationOptions { Upgrade = null! }));

    [Fact]
    public void The_priced_long_haul_crew_must_match_the_duty_rules()
    {
        var charters = new CharterOptions();
        var crew = new CrewOptions();
        // The default Charters and Crew options agree. Turning on augmented crew pricing alone
        // makes them disagree.
        Assert.Empty(OptionChecks.CrossProblems(charters, crew));
        charters.LongHaul.AugmentedCrew.Enabled = true;
        Assert.Contains("Charters.LongHaul.AugmentedCrew.Enabled: it must match Crew.Ai.Duty.Augmented.Enabled",
            OptionChecks.CrossProblems(charters, crew));
    }
}
