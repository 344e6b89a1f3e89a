/*
 * Holds a rounding helper for optional values and a result record whose Of method builds the log
 * through FlightLogFactory.Create with no arrival airport and carries the tracker's model and block
 * positions across.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;

namespace BelveRo.Core.Tracking;

public static class FlightLogFactory
{
    private static double? Round(double? v) => v.HasValue ? Math.Round(v.Value) : null;

    /// <summary>
    /// The flight log of a tracked flight, for the aircraft and between the airports given: the
    /// tracker's times, fuel, limits and cabin work copied across. Feet, feet a minute and knots are
    /// kept to whole units; a service that never began leaves its minutes null, and the minutes served
    /// count only up to the start of the descent. The descent call is given in minutes from the
    /// descent start, negative before it.
    /// </summary>
    public static FlightLog Create(FlightTrackResult r, Guid aircraftId, string departureIcao,
        string? arrivalIcao = null, string? recordingFile = null)
    {
        double? Served(DateTime? started, List<ClockSpan> clock) =>
            started is null ? null : Math.Round(InflightRules.ServedMinutes(clock, r.DescentStartUtc), 2);

        return new FlightLog
        {
            AircraftId = aircraftId,
            DepartureIcao = departureIcao,
            ArrivalIcao = arrivalIcao,
            RecordingFile = recordingFile,
            Outcome = r.Outcome,
            VoidReason = r.VoidReason,
            SimAircraftTitle = r.AircraftTitle,
            BlockOutUtc = r.BlockOutUtc, TakeoffUtc = r.TakeoffUtc,
            LandingUtc = r.LandingUtc, BlockInUtc = r.BlockInUtc,
            FuelBlockOutLb = r.FuelBlockOutLb, FuelTakeoffLb = r.FuelTakeoffLb,
            FuelLandingLb = r.FuelLandingLb, FuelBlockInLb = r.FuelBlockInLb, FuelBlockInGal = r.FuelBlockInGal,
            Crashed = r.Crashed,
            MaxAltitudeFt = Round(r.MaxAltitudeFt),
            TouchdownVerticalSpeedFpm = Round(r.TouchdownVerticalSpeedFpm),
            TouchdownG = r.TouchdownG,
            Bounces = r.Bounces,
            OverspeedSeconds = r.OverspeedSeconds,
            FlapOverspeedSeconds = r.FlapOverspeedSeconds,
            GearOverspeedSeconds = r.GearOverspeedSeconds,
            RideVerticalRmsG = r.RideVerticalRmsG, RideLateralRmsG = r.RideLateralRmsG,
            RideWarnedShare = r.RideWarnedShare,
            SteepBankSeconds = r.SteepBankSeconds, CabinRateSeconds = r.CabinRateSeconds,
            HighGSeconds = r.HighGSeconds, SteepPitchSeconds = r.SteepPitchSeconds,
            MaxG = r.MaxG, MinG = r.MinG,
            MaxPitchUpDeg = r.MaxPitchUpDeg, MaxPitchDownDeg = r.MaxPitchDownDeg, MaxBankDeg = r.MaxBankDeg,
            MaxCabinClimbFpm = Round(r.MaxCabinClimbFpm), MaxCabinDescentFpm = Round(r.MaxCabinDescentFpm),
            MaxCabinAltitudeFt = Round(r.MaxCabinAltitudeFt),
            FlapsAtTakeoff = r.FlapsAtTakeoff, FlapsAtLanding = r.FlapsAtLanding,
            ColdStart = r.ColdStart,
            TaxiOverSpeedSeconds = r.TaxiOverSpeedSeconds, MaxTaxiSpeedKt = Round(r.MaxTaxiSpeedKt),
            PausedSeconds = r.PausedSeconds, InterruptedSeconds = r.InterruptedSeconds,
            InterruptionCount = r.Interruptions.Count,
            PassengerAnnouncements = r.Announcements.Count,
            CabinSignOffRoughSeconds = r.SignOffRoughSeconds,
            CabinSignOffAtTakeoff = r.SignOffAtTakeoff, CabinSignOffAtLanding = r.SignOffAtLanding,
            CabinSignChanges = r.SignChanges,
            DrinksServedMinutes = Served(r.DrinksStartedUtc, r.DrinksClock),
            DrinksSpilled = r.DrinksSpilledUtc is not null,
            MealServedMinutes = Served(r.MealStartedUtc, r.MealClock),
            MealSpilled = r.MealSpilledUtc is not null,
            DescentCallMinutes = r.DescentCallUtc is { } call && r.DescentStartUtc is { } start
                ? Math.Round((call - start).TotalMinutes, 1) : null,
        };
    }
}

// What a tracked flight hands on: the log built from the tracker's result, plus
// the aircraft model and the block-out and block-in positions the tracker saw.
public sealed record FlightResult(
    FlightLog Log,
    string AtcModel,
    (double Lat, double Lon)? BlockOutPosition,
    (double Lat, double Lon)? BlockInPosition)
{
    /// <summary>
    /// Of never sets this, so a result made there reports false unless a caller sets it with a
    /// with-expression.
    /// </summary>
    public bool CabinInTrace { get; init; }

    public static FlightResult Of(FlightTrackResult r, Guid aircraftId, string recordingFile) =>
        new(FlightLogFactory.Create(r, aircraftId, "????", null, recordingFile), r.AtcModel,
            r.BlockOutPosition, r.BlockInPosition);
}
