/*
 * Holds one flown (or voided) flight as the tracker closed it: block and air times, fuel at each
 * stage, the limits it broke, the landing, the ride the cabin felt and the inflight service, with
 * the result applied to the company once it is settled.
 */
namespace BelveRo.Core.Domain;

/// <summary>One flight from block out to block in (<c>src/Tracking/FlightLogFactory.cs</c> writes it).</summary>
public sealed class FlightLog : Entity
{
    /// <summary>
    /// Records one closed flight as flat values: the aircraft, company and crew it belongs to,
    /// block and air times, fuel at each stage, seconds spent past each limit, touchdown and ride
    /// figures, cabin service results, and the result once applied. The class has no logic of its
    /// own, so every rule about these values lives in the code that sets and reads them.
    /// </summary>
    public Guid AircraftId { get; set; }
    public string? AircraftTypeName { get; set; }
    /// <summary>
    /// Nullable, so a log whose result has not yet been applied to the company carries no time
    /// here.
    /// </summary>
    public DateTime? AppliedUtc { get; set; }
    public string? ArrivalIcao { get; set; }
    public DateTime? BlockInUtc { get; set; }
    public DateTime? BlockOutUtc { get; set; }
    public double CabinRateSeconds { get; set; }
    /// <summary>
    /// Nullable bool, so besides true and false it can hold no value at all.
    /// </summary>
    public bool? ColdStart { get; set; }
    public Guid CompanyId { get; set; }
    public double? ConditionWear { get; set; }
    public Guid? CopilotId { get; set; }
    public bool Crashed { get; set; }
    public string DepartureIcao { get; set; } = "";
    /// <summary>
    /// The seconds counters are plain doubles, not nullable, so a flight that never broke a limit
    /// reads 0 rather than null.
    /// </summary>
    public double FlapOverspeedSeconds { get; set; }
    public double? FlapsAtLanding { get; set; }
    public double? FlapsAtTakeoff { get; set; }
    /// <summary>
    /// Block-in fuel is the only stage held in both gallons and pounds; every other fuel stage is
    /// held in pounds alone.
    /// </summary>
    public double? FuelBlockInGal { get; set; }
    public double? FuelBlockInLb { get; set; }
    public double? FuelBlockOutLb { get; set; }
    public double? FuelLandingLb { get; set; }
    public double? FuelTakeoffLb { get; set; }
    public double GearOverspeedSeconds { get; set; }
    public double InterruptedSeconds { get; set; }
    public int InterruptionCount { get; set; }
    public bool IsSynthetic { get; set; }
    public DateTime? LandingUtc { get; set; }
    public double? MaxAltitudeFt { get; set; }
    public double? MaxTaxiSpeedKt { get; set; }
    public FlightOutcome Outcome { get; set; }
    public double OverspeedSeconds { get; set; }
    public double PausedSeconds { get; set; }
    public FlightPurpose Purpose { get; set; }
    public string? RecordingFile { get; set; }
    public double? RideLateralRmsG { get; set; }
    public double? RideVerticalRmsG { get; set; }
    public string? SimAircraftTitle { get; set; }
    public double SteepBankSeconds { get; set; }
    public DateTime? TakeoffUtc { get; set; }
    public double TaxiOverSpeedSeconds { get; set; }
    public double? TouchdownG { get; set; }
    public double? TouchdownVerticalSpeedFpm { get; set; }
    public string? VoidReason { get; set; }
    /// <summary>
    /// The applied result is kept as raw JSON text, and this class never parses it.
    /// </summary>
    public string? AppliedResultJson { get; set; }
    public int Bounces { get; set; }
    public int CabinSignChanges { get; set; }
    public bool CabinSignOffAtLanding { get; set; }
    public bool CabinSignOffAtTakeoff { get; set; }
    public double CabinSignOffRoughSeconds { get; set; }
    public Guid? CaptainId { get; set; }
    public double? DescentCallMinutes { get; set; }
    public double? DrinksServedMinutes { get; set; }
    public bool DrinksSpilled { get; set; }
    public int FlightsSinceClean { get; set; }
    public double HighGSeconds { get; set; }
    /// <summary>
    /// Each inflight credit and penalty is a number paired with a nullable text field that sits
    /// beside it.
    /// </summary>
    public double InflightCredit { get; set; }
    public string? InflightCreditWords { get; set; }
    public double InflightPenalty { get; set; }
    public string? InflightPenaltyWords { get; set; }
    public double? MaxBankDeg { get; set; }
    public double? MaxCabinAltitudeFt { get; set; }
    public double? MaxCabinClimbFpm { get; set; }
    public double? MaxCabinDescentFpm { get; set; }
    public double? MaxG { get; set; }
    public double? MaxPitchDownDeg { get; set; }
    public double? MaxPitchUpDeg { get; set; }
    public double? MealServedMinutes { get; set; }
    public bool MealSpilled { get; set; }
    public double? MinG { get; set; }
    public int PassengerAnnouncements { get; set; }
    public double? RideWarnedShare { get; set; }
    /// <summary>
    /// Both nullable; a flight that was never shared holds null in each.
    /// </summary>
    public string? ShareId { get; set; }
    public DateTime? SharedUtc { get; set; }
    public double SteepPitchSeconds { get; set; }
    public double UnaskedCabinCredit { get; set; }
    public string? UnaskedCabinExtras { get; set; }
    /// <summary>
    /// A non-nullable double, so it reads 0 when no penalty was set.
    /// </summary>
    public double UncleanCabinPenalty { get; set; }
}
