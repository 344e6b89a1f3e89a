/*
 * Holds the settings for AI crews: their flying schedule, landing and ride behaviour, weather
 * stops, duty limits, the augmented-crew annex and the candidate search. These are plain settable
 * properties with defaults and no checks of their own, so any range rules must come from the code
 * that reads them.
 */
using System.Collections.Immutable;
using BelveRo.Core.Domain;
using BelveRo.Core.Weather;

namespace BelveRo.Core.Crew;

/// <summary>
/// Tuning for the AI crew engine.
/// </summary>
public sealed class AiCrewOptions
{
    public bool Enabled { get; set; }

    /// <summary>Aircraft the AI crew will have airborne at once.</summary>
    public int MaxAircraftFlying { get; set; }

    public double TaxiOutMinutes { get; set; }
    public double TaxiInMinutes { get; set; }

    /// <summary>Arrival to next pushback on the same aircraft.</summary>
    public double TurnaroundMinutes { get; set; }

    public double ReserveMinutes { get; set; }
    public double TopOfDescentMinutes { get; set; }
    public double AirborneSpreadPercent { get; set; }

    public double DiversionDecisionHours { get; set; }

    public decimal NightAwayUsd { get; set; }

    /// <summary>
    /// Defaults to 3 when not set.
    /// </summary>
    public double NightAtLocalHour { get; set; } = 3;

    /// <summary>
    /// These three per-handling arrays default to empty, not null.
    /// </summary>
    public double[] TouchdownFpmByHandling { get; set; } = [];
    public double[] BouncePercentByHandling { get; set; } = [];
    public double[] SlipPercentByHandling { get; set; } = [];
    public double TouchdownSpreadFpm { get; set; }
    public double CrosswindFreeKt { get; set; }
    public double FpmPerCrosswindKt { get; set; }
    public double FpmPerGustKt { get; set; }
    public double RideVerticalRmsG { get; set; }
    public double RideLateralRmsG { get; set; }
    public int RideMinFlights { get; set; }
    public int RideDays { get; set; }
    public double RideGustFactor { get; set; }

    public double RideConvectiveFactor { get; set; }
    public double RideSpreadPercent { get; set; }
    public double SlipSeconds { get; set; }

    public int CatchUpMetarReads { get; set; }

    public double LateAlertMinutes { get; set; }

    /// <summary>
    /// Defaults to 12 hours.
    /// </summary>
    public double QueueLeadHours { get; set; } = 12;

    public AiCrewDutyOptions Duty { get; set; } = new();

    /// <summary>
    /// Defaults to FlightCategory.Lifr.
    /// </summary>
    public FlightCategory BelowCategory { get; set; } = FlightCategory.Lifr;

    public bool StopForThunderstorms { get; set; } = true;
}

/// <summary>
/// Duty limits nested under AiCrewOptions.Duty; the augmented-crew annex sits one level deeper.
/// </summary>
public sealed class AiCrewDutyOptions
{
    /// <summary>
    /// Empty by default, like the two delay arrays below.
    /// </summary>
    public double[] FlightHoursPer24 { get; set; } = [];

    public double MaxDutyHours { get; set; }
    public double MinRestHours { get; set; }
    public double DayOffHours { get; set; }
    public double DayOffEveryDays { get; set; }
    public double QuarterHours { get; set; }
    public double TwoQuartersHours { get; set; }
    public double YearHours { get; set; }
    public double ReleaseMinutes { get; set; }

    public double[] DelayRestHours { get; set; } = [];
    public double[] DelayOverMinutes { get; set; } = [];

    public AugmentedCrewOptions Augmented { get; set; } = new();
}

/// <summary>
/// An annex of the airline's pilots' rules for augmented crews.
/// </summary>
public sealed class AugmentedCrewOptions
{
    /// <summary>
    /// When false, MaxPilots stays at 2 whatever AloftHours holds.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults to 10 hours; the four-pilot threshold below defaults to 12.
    /// </summary>
    public double FromFlightHours { get; set; } = 10;

    public double FourPilotsFromFlightHours { get; set; } = 12;

    /// <summary>
    /// Pilots a cockpit may hold: two, plus one per aloft row when the
    /// annex is enabled.
    /// </summary>
    public int MaxPilots => Enabled && AloftHours.Length > 0 ? 2 + AloftHours.Length : 2;

    /// <summary>
    /// Its length sets MaxPilots: with the annex enabled, two rows allow 2 + 2 = 4 pilots, and an
    /// empty array leaves the limit at 2.
    /// </summary>
    public double[] AloftHours { get; set; } = [];

    public double[] DutyHours { get; set; } = [];

    /// <summary>
    /// Default rest values are 10 hours before and 12 hours after.
    /// </summary>
    public double RestBeforeHours { get; set; } = 10;

    public double RestAfterHours { get; set; } = 12;

    public double OverRestAfterMinutes { get; set; } = 60;

    public double OverRestHours { get; set; } = 16;

    /// <summary>
    /// Aircraft it applies to.
    /// </summary>
    public AircraftClass[] Classes { get; set; } = [];
    public bool PriceLine { get; set; }
}

/// <summary>Settings for a trip's candidate search.</summary>
public sealed class CrewSearchOptions
{
    public double RegionTypeWeightPercent { get; set; }
    /// <summary>
    /// Keys are RegionSize names as produced by ToString, since CandidateDraws.Target looks them up
    /// that way. A missing key falls back to CrewOptions.CandidatesPerRegion.
    /// </summary>
    public Dictionary<string, int> CandidatesBySize { get; set; } = [];
    public int PageSize { get; set; } = 50;

    /// <summary>
    /// Default minimums are 3 rated and 2 trainable candidates per type.
    /// </summary>
    public int MinRatedPerType { get; set; } = 3;
    public int MinTrainablePerType { get; set; } = 2;

    public double NearNm { get; set; } = 500;
}
