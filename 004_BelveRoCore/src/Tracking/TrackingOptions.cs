/*
 * Holds the flight tracker's thresholds, bound from the Tracking section: comfort limits,
 * announcement limits, phase-change speeds, heights and hold times, and sampling intervals. Copy
 * gives a caller its own instance to change without touching the bound one.
 */
namespace BelveRo.Core.Tracking;

/// <summary>
/// Settings for the flight tracker, bound from the <c>Tracking</c> section.
/// </summary>
public sealed class TrackingOptions
{
    /// <summary>
    /// The key of the configuration section these properties bind from.
    /// </summary>
    public const string SectionName = "Tracking";

    public double ComfortSteepBankDeg { get; set; }

    public double ComfortCabinClimbFpm { get; set; }
    public double ComfortCabinDescentFpm { get; set; }
    public double ComfortHighG { get; set; }
    public double ComfortLowG { get; set; }
    public double ComfortPitchUpDeg { get; set; }
    public double ComfortPitchDownDeg { get; set; }
    public double AnnouncementCoversMinutes { get; set; }
    public int AnnouncementsPerFlight { get; set; }
    public double ComfortRoughRmsG { get; set; }
    public double ComfortRoughWindowSeconds { get; set; }
    public double DescentLevelOffMinutes { get; set; }

    public double SignOffTaxiNoticedSeconds { get; set; }

    /// <summary>
    /// MemberwiseClone copies fields one by one, and every property here is an int or a double, so
    /// the copy shares no state with the original.
    /// </summary>
    public TrackingOptions Copy()
    {
        return (TrackingOptions)MemberwiseClone();
    }

    public double BlockOutSpeedKt { get; set; }
    public double TakeoffRollSpeedKt { get; set; }
    public double TakeoffRollSustainSeconds { get; set; }
    public double TaxiMaxSpeedKt { get; set; }
    public double ClimbStartAglFt { get; set; }
    public double LevelVsFpm { get; set; }
    public double PhaseSustainSeconds { get; set; }
    public double CruiseSustainSeconds { get; set; }
    public double ApproachAglFt { get; set; }
    public double TaxiInSpeedKt { get; set; }
    public double ParkedSpeedKt { get; set; }
    public double ParkedWithoutBrakeSeconds { get; set; }
    public double BounceWindowSeconds { get; set; }
    public double FastSamplingAglFt { get; set; }
    public int SampleIntervalMs { get; set; }
    public int FastSampleIntervalMs { get; set; }
    public double RouteIntervalSeconds { get; set; }
}
