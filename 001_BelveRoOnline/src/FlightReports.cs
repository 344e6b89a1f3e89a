/*
 * Turns a finished track result into the flat report sent in online mode. It first builds the
 * flight log from the result, then copies that log's outcome, times, fuel figures, limit counters
 * and cabin-service figures field by field into the report.
 */
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Online;

/// Builds the report of a tracked flight for online mode; every outcome is sent confirmed.
public static class FlightReports
{
    public static FlightReport Of(FlightTrackResult r)
    {
        // Almost every report field comes from this log; only the aircraft model and the block-out
        // and block-in coordinates are read from the track result itself.
        var log = FlightLogFactory.Create(r, Guid.Empty, "????");
        // The outcome travels as its enum name, and a missing block-out or block-in position gives
        // null coordinates rather than failing.
        return new(log.Outcome.ToString(), log.VoidReason, log.SimAircraftTitle, r.AtcModel,
            log.BlockOutUtc, log.TakeoffUtc, log.LandingUtc, log.BlockInUtc,
            log.FuelBlockOutLb, log.FuelTakeoffLb, log.FuelLandingLb, log.FuelBlockInLb, log.FuelBlockInGal,
            log.Crashed, log.MaxAltitudeFt, log.TouchdownVerticalSpeedFpm, log.TouchdownG,
            log.OverspeedSeconds, log.FlapOverspeedSeconds, log.GearOverspeedSeconds,
            log.RideVerticalRmsG, log.RideLateralRmsG, log.SteepBankSeconds, log.CabinRateSeconds,
            log.FlapsAtTakeoff, log.FlapsAtLanding, log.ColdStart,
            log.TaxiOverSpeedSeconds, log.MaxTaxiSpeedKt, log.PausedSeconds, log.InterruptedSeconds, log.InterruptionCount,
            r.BlockOutPosition?.Lat, r.BlockOutPosition?.Lon, r.BlockInPosition?.Lat, r.BlockInPosition?.Lon,
            log.HighGSeconds, log.SteepPitchSeconds, log.MaxG, log.MinG,
            log.MaxPitchUpDeg, log.MaxPitchDownDeg, log.MaxBankDeg,
            log.MaxCabinClimbFpm, log.MaxCabinDescentFpm, log.MaxCabinAltitudeFt,
            log.PassengerAnnouncements, log.RideWarnedShare, log.Bounces,
            log.CabinSignOffRoughSeconds, log.CabinSignOffAtTakeoff, log.CabinSignOffAtLanding, log.CabinSignChanges,
            log.DrinksServedMinutes, log.DrinksSpilled, log.MealServedMinutes, log.MealSpilled,
            log.DescentCallMinutes,
            Confirmed: true);
    }
}
