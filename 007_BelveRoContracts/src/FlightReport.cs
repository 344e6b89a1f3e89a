using System;

namespace BelveRo.Contracts;

/// <summary>
/// End-of-session flight report sent to the companion app.
/// Times are UTC; fuel is in pounds, with block-in fuel also given in gallons.
/// </summary>
public sealed record FlightReport(
    // ---- Leg identity ----
    string Outcome,
    string VoidReason,                  // why the leg was voided
    string SimAircraftTitle,
    string AtcModel,

    // ---- Block times (UTC) ----
    DateTime? BlockOutUtc,
    DateTime? TakeoffUtc,
    DateTime? LandingUtc,
    DateTime? BlockInUtc,

    // ---- Fuel (lb) ----
    double? FuelBlockOutLb,
    double? FuelTakeoffLb,
    double? FuelLandingLb,
    double? FuelBlockInLb,
    double? FuelBlockInGal,

    // ---- Outcome flags ----
    bool Crashed,

    // ---- Flight-character tallies (0 = never happened) ----
    double? MaxAltitudeFt,
    double? TouchdownVerticalSpeedFpm,
    double? TouchdownG,

    double OverspeedSeconds,            // airframe overspeed
    double FlapOverspeedSeconds,        // flaps extended above their speed limit
    double GearOverspeedSeconds,        // gear down above its speed limit
    double? RideVerticalRmsG,           // ride roughness
    double? RideLateralRmsG,
    double SteepBankSeconds,            // bank beyond the limit
    double CabinRateSeconds,            // cabin vertical rate beyond the limit

    // ---- Flap handling and start ----
    double? FlapsAtTakeoff,             // percent
    double? FlapsAtLanding,
    bool?   ColdStart,

    double  TaxiOverSpeedSeconds,
    double? MaxTaxiSpeedKt,

    double  PausedSeconds,
    double  InterruptedSeconds,
    int     InterruptionCount,

    double? BlockOutLatitude,           // for the track map
    double? BlockOutLongitude,
    double? BlockInLatitude,
    double? BlockInLongitude,

    // ---- Airframe tallies beyond warnings ----
    // Defaults keep existing callers compiling.
    double  HighGSeconds      = 0,
    double  SteepPitchSeconds = 0,
    double? MaxG              = null,
    double? MinG              = null,
    double? MaxPitchUpDeg     = null,
    double? MaxPitchDownDeg   = null,
    double? MaxBankDeg        = null,
    double? MaxCabinClimbFpm  = null,
    double? MaxCabinDescentFpm = null,
    double? MaxCabinAltitudeFt = null,

    int     PassengerAnnouncements = 0, // announcements made during the flight

    // ---- Ride warnings ----
    double? RideWarnedShare = null,

    // ---- Touchdown character ----
    int     Bounces = 0,                // bounces on a single landing; 0 on a
                                        // one-touch landing

    // ---- Cabin Signs discipline ----
    double  CabinSignOffRoughSeconds = 0, // seconds the signs were off in a rough ride

    bool    CabinSignOffAtTakeoff = false, // signs were off at takeoff
    bool    CabinSignOffAtLanding = false, // signs were off at touchdown

    int     CabinSignChanges = 0,       // number of ON/OFF flips during the leg

    // ---- Service timings ----
    double? DrinksServedMinutes = null,
    bool    DrinksSpilled = false,
    double? MealServedMinutes = null,
    bool    MealSpilled = false,
    double? DescentCallMinutes = null,
    bool    CabinInTrace = false,
    bool    Confirmed = false
);
