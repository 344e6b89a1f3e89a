/*
 * Holds the mutable record of one tracked flight: anyone can read it, but the setters are
 * internal, so only code inside the assembly fills it in as the flight goes on. Nullable readings
 * start null and stay null unless set, so null means "not recorded" rather than zero. Ride comfort
 * is kept as raw sums of squares plus a sample count, and the public RMS values and warned share
 * are computed from them on every read.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;

namespace BelveRo.Core.Tracking;

/// <summary>
/// Everything the tracker recorded about one tracked flight.
/// <see cref="VoidReason"/> and <see cref="VoidedUtc"/> are set when
/// the flight is voided.
/// </summary>
public sealed class FlightTrackResult
{
    public FlightOutcome Outcome { get; internal set; }
    public string? VoidReason { get; internal set; }
    public DateTime? VoidedUtc { get; internal set; }

    /// <summary>
    /// The four block and flight events are in wall-clock UTC. Any of them may be null, so a
    /// duration between two of them needs both ends checked.
    /// </summary>
    public DateTime? BlockOutUtc { get; internal set; }
    public DateTime? TakeoffUtc { get; internal set; }
    public DateTime? LandingUtc { get; internal set; }
    public DateTime? BlockInUtc { get; internal set; }

    /// <summary>
    /// Fuel quantities in pounds at the same four events; only the block-in reading also carries
    /// gallons.
    /// </summary>
    public double? FuelBlockOutLb { get; internal set; }
    public double? FuelTakeoffLb { get; internal set; }
    public double? FuelLandingLb { get; internal set; }
    public double? FuelBlockInLb { get; internal set; }
    public double? FuelBlockInGal { get; internal set; }

    public bool Crashed { get; internal set; }
    public double? MaxAltitudeFt { get; internal set; }
    public double? TouchdownVerticalSpeedFpm { get; internal set; }
    public double? TouchdownG { get; internal set; }
    public TouchdownSource? TouchdownSource { get; internal set; }

    public bool TouchdownFinal { get; internal set; }

    public TouchdownDetail TouchdownDetail { get; internal set; }

    public int Bounces { get; internal set; }
    public double OverspeedSeconds { get; internal set; }
    public double FlapOverspeedSeconds { get; internal set; }
    public double GearOverspeedSeconds { get; internal set; }

    /// <summary>RMS airframe jolt, vertical and lateral, each from its own sum of squares.
    /// Null until at least one sample has been taken.</summary>
    public double? RideVerticalRmsG => RideSamples > 0 ? Math.Sqrt(RideVerticalSumSq / RideSamples) : null;
    public double? RideLateralRmsG => RideSamples > 0 ? Math.Sqrt(RideLateralSumSq / RideSamples) : null;
    /// <summary>
    /// The RMS properties divide these sums by RideSamples and take the square root. For example, a
    /// vertical sum of 0.08 over 2 samples gives sqrt(0.04) = 0.2 g.
    /// </summary>
    internal double RideVerticalSumSq { get; set; }
    internal double RideLateralSumSq { get; set; }
    internal int RideSamples { get; set; }
    /// <summary>
    /// This is the numerator of RideWarnedShare; the denominator is the vertical sum plus the
    /// lateral sum. With 0.3 over 0.4 + 0.2 the share is 0.5. If samples exist but both sums are
    /// zero, the share is 0 rather than null, and the clamp keeps it within 0..1.
    /// </summary>
    internal double RideWarnedSumSq { get; set; }

    /// <summary>0..1 share of the jolt running past the advisory bound.
    /// Null until at least one sample.</summary>
    public double? RideWarnedShare => RideVerticalSumSq + RideLateralSumSq > 0
        ? Math.Clamp(RideWarnedSumSq / (RideVerticalSumSq + RideLateralSumSq), 0d, 1d)
        : RideSamples > 0 ? 0d : null;

    public double SignOffRoughSeconds { get; internal set; }
    public bool SignOffAtTakeoff { get; internal set; }
    public bool SignOffAtLanding { get; internal set; }
    public int SignChanges { get; internal set; }

    /// <summary>
    /// These collections are get-only and start empty. Callers add to the same instances rather
    /// than replacing them, so the lists remain non-null for the life of the object.
    /// </summary>
    public List<ClockSpan> DrinksClock { get; } = [];
    public List<ClockSpan> MealClock { get; } = [];
    public DateTime? DrinksStartedUtc { get; internal set; }
    public DateTime? MealStartedUtc { get; internal set; }
    public DateTime? DrinksSpilledUtc { get; internal set; }
    public DateTime? MealSpilledUtc { get; internal set; }

    public DateTime? DescentCallUtc { get; internal set; }
    public DateTime? DescentStartUtc { get; internal set; }
    public double RoughRmsG { get; internal set; }
    public bool RoughNow { get; internal set; }

    public double SteepBankSeconds { get; internal set; }
    public double CabinRateSeconds { get; internal set; }
    public double HighGSeconds { get; internal set; }
    public double SteepPitchSeconds { get; internal set; }
    /// <summary>
    /// Extremes are nullable, so a flight with no readings reports null instead of a misleading
    /// zero.
    /// </summary>
    public double? MaxG { get; internal set; }
    public double? MinG { get; internal set; }
    public double? MaxPitchUpDeg { get; internal set; }
    public double? MaxPitchDownDeg { get; internal set; }
    public double? MaxCabinClimbFpm { get; internal set; }
    public double? MaxCabinDescentFpm { get; internal set; }
    public double? MaxCabinAltitudeFt { get; internal set; }
    public double? MaxBankDeg { get; internal set; }

    /// <summary>Flap setting at liftoff.</summary>
    public double? FlapsAtTakeoff { get; internal set; }
    /// <summary>Flap setting at landing.</summary>
    public double? FlapsAtLanding { get; internal set; }

    public bool ColdStart { get; internal set; }
    public double TaxiOverSpeedSeconds { get; internal set; }
    public double? MaxTaxiSpeedKt { get; internal set; }

    /// <summary>
    /// Positions use the same (Lat, Lon) tuple in degrees that GeoMath takes and returns.
    /// </summary>
    public (double Lat, double Lon)? BlockOutPosition { get; internal set; }
    public (double Lat, double Lon)? BlockInPosition { get; internal set; }

    public double PausedSeconds { get; internal set; }
    public double InterruptedSeconds { get; internal set; }

    public List<DateTime> Announcements { get; } = [];
    public List<Interruption> Interruptions { get; } = [];
    public List<PhaseChange> Phases { get; } = [];
    public List<RoutePoint> Route { get; } = [];

    /// <summary>
    /// Both strings default to empty, so they are never null after construction.
    /// </summary>
    public string AircraftTitle { get; internal set; } = "";
    public string AtcModel { get; internal set; } = "";
}
