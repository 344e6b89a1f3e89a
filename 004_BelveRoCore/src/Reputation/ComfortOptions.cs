/*
 * Holds the tunable numbers for passenger comfort grading: reason costs, landing and cabin
 * thresholds, rating marks and rewards.
 */
namespace BelveRo.Core.Reputation;

/// <summary>
/// The passenger comfort grading: the costs of each reason under the grade, the landing as it is
/// felt, the cabin altitude marks, and what a good or bad rating earns.
/// </summary>
public sealed class ComfortOptions
{
    public double Base { get; set; }
    public double WarnedRideSoftening { get; set; }
    public double PerVerticalG { get; set; }
    public double PerLateralG { get; set; }
    public double PerMinuteSteepBank { get; set; }
    public double PerMinuteCabinRate { get; set; }
    public double PerMinuteHighG { get; set; }
    public double PerMinuteSteepPitch { get; set; }
    public double PerMinuteSpeedWarning { get; set; }

    /// <summary>
    /// A touchdown firmer than this in fpm marks the landing gauge as noticed.
    /// </summary>
    public double LandingFeltAboveFpm { get; set; }
    public double PerHundredFpmLanding { get; set; }
    public double SoftLandingBelowFpm { get; set; }
    public double SoftLandingBonus { get; set; }
    public double VerySoftLandingBelowFpm { get; set; }
    public double VerySoftLandingBonus { get; set; }

    public double CabinBestBelowFt { get; set; }
    public double CabinGoodBelowFt { get; set; }
    /// <summary>
    /// A cabin altitude above this shows as exceeding on the live gauge.
    /// </summary>
    public double CabinLimitFt { get; set; }
    public double BestCabinBonus { get; set; }
    public double GoodCabinBonus { get; set; }
    public double PerThousandFtOverCabinLimit { get; set; }
    public double CabinFollowsWithinFt { get; set; }

    public double UnpressurisedUpToFt { get; set; }

    public double StandUpMissed { get; set; }

    public double MinSecondsNoticed { get; set; }    // a reading held for less is not noticed
    /// <summary>
    /// A ride RMS at or above this exceeds the turbulence gauge and is noticed.
    /// </summary>
    public double BumpyRideRmsG { get; set; }

    /// <summary>
    /// Ratings at or below this read as Good. With BadAtOrAbove they split the live tone, and lower
    /// is better.
    /// </summary>
    public double GoodAtOrBelow { get; set; }
    public double BadAtOrAbove { get; set; }
    public double GoodDelta { get; set; }
    public double BadDelta { get; set; }
    public double GoodLoyalty { get; set; }
    public double BadLoyalty { get; set; }
    /// <summary>
    /// Starts empty, so a configuration without steps leaves the ladder empty.
    /// </summary>
    public List<ComfortStep> Ladder { get; set; } = [];
}

public sealed class ComfortStep
{
    public double AtLeastShown { get; set; }
    public double Reputation { get; set; }
    public double Loyalty { get; set; }
}
