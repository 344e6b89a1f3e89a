/*
 * Holds the adjustable reputation settings under the section named by SectionName, as scalar lines
 * and deltas plus nested groups and lookup tables. Numbers left unset stay zero, and collections
 * and nested groups start empty rather than null. PassengerComfort reads SmoothLandingFpm and
 * passes the whole object to ReputationRules when it words a landing.
 */
using System.ComponentModel.DataAnnotations;

namespace BelveRo.Core.Reputation;

/// <summary>
/// How passengers react to a flight. Rides and landings move the carrier's reputation, and whether a customer
/// comes back depends on loyalty.
/// </summary>
public sealed class ReputationOptions
{
    public const string SectionName = "Reputation";

    public double Start { get; set; }
    public double FreeCancellationDelta { get; set; }
    /// <summary>
    /// In LandingWord, a landing that is neither hard, bounced nor soft is "smooth" when its
    /// absolute rate is at or under this value.
    /// </summary>
    public double SmoothLandingFpm { get; set; }
    public double SmoothLandingDelta { get; set; }
    public double HardLandingFpm { get; set; }
    public double HardLandingDelta { get; set; }
    public double CrashDelta { get; set; }
    public double DriftPerMonth { get; set; }
    public decimal LoanRateAtBest { get; set; }
    public decimal LoanRateAtWorst { get; set; }
    public decimal AircraftLoanRateAtBest { get; set; }
    public decimal AircraftLoanRateAtWorst { get; set; }
    public double PremiumMin { get; set; }
    public double MaxPayoutBonusPercent { get; set; }
    public double LoyalAt { get; set; }
    public double DormantAtLoyalty { get; set; }
    public int DormantAfterBadTrips { get; set; }
    public double PilotHireFloor { get; set; }

    /// <summary>
    /// The comfort lines, bonuses and ladder that Rate, Reward and the cabin and landing helpers
    /// read.
    /// </summary>
    public ComfortOptions Comfort { get; set; } = new();
    public Dictionary<string, double> OutcomeDelta { get; set; } = new();
    public FlightQualityOptions FlightQuality { get; set; } = new();
    public Dictionary<string, double> ClassMin { get; set; } = new();
    public Dictionary<string, double> LoyaltyDelta { get; set; } = new();
    public double[] DirectBookingPercent { get; set; } = [];
    public double[] PilotShareFactorPercent { get; set; } = [];
    public List<GainBand> GainBands { get; set; } = new();
    public UpgradeLoyaltyOptions Upgrade { get; set; } = new();
    public LengthLoyaltyOptions Length { get; set; } = new();
}

/// <summary>What a day's upgrades are worth; see <see cref="ReputationOptions.Upgrade"/>.</summary>
public sealed class UpgradeLoyaltyOptions
{
    public double PerClass { get; set; }
    public double Max { get; set; }
    public double MinComfort { get; set; }
    public int EveryDays { get; set; }
}

public sealed class GainBand
{
    public double From { get; set; }
    public double Share { get; set; }
}
