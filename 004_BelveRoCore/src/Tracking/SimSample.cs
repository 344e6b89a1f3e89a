/*
 * Holds every value read from the simulator in one poll as an init-only record, plus one static
 * helper that keeps the fuel and weight figures frozen while the sim is paused. A sample is built
 * with object-initializer syntax. Any member left unset keeps its default: SimRate 1, empty
 * strings for the title and ATC model, and zero or false elsewhere. HoldFuelWhilePaused takes a
 * new sample and the one before it and never mutates either. It returns the new sample itself or a
 * copy made with a with-expression. Records compare by value, so two separate samples with
 * identical figures are equal.
 */
using BelveRo.Core.Inflight;

namespace BelveRo.Core.Tracking;

/// <summary>A single, timestamped sample of the simulated aircraft's state. The live, injectable boundary
/// between the simulator reader and the rest of the system. Immutable, so every downstream consumer
/// receives samples that nothing can change.
///
/// <para>Besides the flight values the sample carries the cabin signals: the seat-belt sign
/// (<see cref="SeatbeltSwitchOn"/>), the cabin sign (<see cref="CabinSignOff"/>), the cabin-serving
/// status, the cabin-call count and the descent-call and recovery flags.</para>
///
/// <para>Values arrive already translated by the reader (weight in pounds, magnetic heading). The record
/// itself derives nothing apart from holding fuel and weight across a pause
/// (<see cref="HoldFuelWhilePaused"/>).</para>
/// </summary>
public sealed record SimSample
{
    /// <summary>The wall-clock (UTC) instant the sample was captured.</summary>
    public DateTime WallUtc { get; init; }

    /// <summary>Elapsed simulator time in seconds.</summary>
    public double SimTimeSeconds { get; init; }

    /// <summary>Latitude of the aircraft, decimal degrees (positive north).</summary>
    public double Latitude { get; init; }

    /// <summary>Longitude of the aircraft, decimal degrees (positive east).</summary>
    public double Longitude { get; init; }

    /// <summary>Indicated altitude above mean sea level, feet.</summary>
    public double AltitudeFt { get; init; }

    /// <summary>Altitude above ground level, feet.</summary>
    public double AltitudeAglFt { get; init; }

    /// <summary>True when the aircraft reports itself on the ground.</summary>
    public bool OnGround { get; init; }

    /// <summary>Ground speed, knots.</summary>
    public double GroundSpeedKt { get; init; }

    /// <summary>True airspeed, knots.</summary>
    public double TrueAirspeedKt { get; init; }

    /// <summary>Vertical speed, feet per minute (positive climbing).</summary>
    public double VerticalSpeedFpm { get; init; }

    /// <summary>Total usable fuel aboard, pounds.</summary>
    public double FuelLb { get; init; }

    /// <summary>Total fuel aboard, gallons. Held across a paused sim exactly as <see cref="FuelLb"/> is
    /// (see <see cref="HoldFuelWhilePaused"/>).</summary>
    public double FuelTotalGal { get; init; }

    /// <summary>Total loaded weight, pounds. Held across a paused sim exactly as <see cref="FuelLb"/> is
    /// (see <see cref="HoldFuelWhilePaused"/>).</summary>
    public double TotalWeightLb { get; init; }

    /// <summary>At least one engine is running.</summary>
    public bool EngineRunning { get; init; }

    /// <summary>The parking brake is set.</summary>
    public bool ParkingBrakeSet { get; init; }

    /// <summary>Vertical acceleration, as the simulator reports the <c>G FORCE</c> unit.</summary>
    public double GForce { get; init; }

    /// <summary>Touchdown normal velocity, feet per second (positive when descending — the touchdown's
    /// magnitude).</summary>
    public double TouchdownNormalVelocityFps { get; init; }

    /// <summary>The simulator's sim-rate multiplier (1 = normal).</summary>
    public double SimRate { get; init; } = 1;

    /// <summary>True while the simulator has a slew in progress — a teleport, not real flight.</summary>
    public bool SlewActive { get; init; }

    /// <summary>The sim is paused.</summary>
    public bool Paused { get; init; }

    /// <summary>The simulator reports a crash or a structural failure.</summary>
    public bool Crashed { get; init; }

    /// <summary>Identifies the simulator connection session; zero until connected. A change marks a
    /// reconnect.</summary>
    public int SimSession { get; init; }

    /// <summary>The aircraft's title as the simulator reports it. Defaults to <c>""</c>.</summary>
    public string AircraftTitle { get; init; } = "";

    /// <summary>The simulator's <c>ATC MODEL</c> reading. <c>""</c> when it can't be read.
    /// Defaults to <c>""</c>.</summary>
    public string AtcModel { get; init; } = "";

    /// <summary>Pitch, degrees.</summary>
    public double PitchDeg { get; init; }

    /// <summary>Bank, degrees.</summary>
    public double BankDeg { get; init; }

    /// <summary>True heading, degrees. The magnetic heading is carried in
    /// <see cref="HeadingMagneticDeg"/>.</summary>
    public double HeadingTrueDeg { get; init; }

    /// <summary>Indicated airspeed, knots.</summary>
    public double IndicatedAirspeedKt { get; init; }

    /// <summary>Left main tank, gallons. A tank absent from the airframe reads 0. Same freeze rule as
    /// <see cref="FuelTotalGal"/> on a paused sim.</summary>
    public double FuelLeftMainGal { get; init; }

    /// <summary>Right main tank (<c>FUEL TANK RIGHT MAIN QUANTITY</c>), gallons — see
    /// <see cref="FuelLeftMainGal"/>.</summary>
    public double FuelRightMainGal { get; init; }

    /// <summary>Center tank (<c>FUEL TANK CENTER QUANTITY</c>), gallons — see
    /// <see cref="FuelLeftMainGal"/>.</summary>
    public double FuelCenterGal { get; init; }

    /// <summary>Left aux tank (<c>FUEL TANK LEFT AUX QUANTITY</c>), gallons — see
    /// <see cref="FuelLeftMainGal"/>.</summary>
    public double FuelLeftAuxGal { get; init; }

    /// <summary>Right aux tank (<c>FUEL TANK RIGHT AUX QUANTITY</c>), gallons — see
    /// <see cref="FuelLeftAuxGal"/>.</summary>
    public double FuelRightAuxGal { get; init; }

    /// <summary>Left tip tank (<c>FUEL TANK LEFT TIP QUANTITY</c>), gallons — 0 on an airframe without
    /// tips.</summary>
    public double FuelLeftTipGal { get; init; }

    /// <summary>Right tip tank (<c>FUEL TANK RIGHT TIP QUANTITY</c>), gallons — see
    /// <see cref="FuelLeftTipGal"/>.</summary>
    public double FuelRightTipGal { get; init; }

    /// <summary>The gear handle is down.</summary>
    public bool GearDown { get; init; }

    /// <summary>The flaps handle position.</summary>
    public double FlapsHandle { get; init; }

    /// <summary>The overspeed warning is sounding. Passed through.</summary>
    public bool Overspeed { get; init; }

    /// <summary>Flap-limiting-speed exceedance indicator. Passed through.</summary>
    public bool FlapSpeedExceeded { get; init; }

    /// <summary>Landing-gear overspeed indicator. Passed through.</summary>
    public bool GearSpeedExceeded { get; init; }

    /// <summary>Lateral G — the side-load channel. Zero when the simulator does not supply it.</summary>
    public double LateralG { get; init; }

    /// <summary>Cabin altitude rate, feet per minute. Passed through.</summary>
    public double CabinAltitudeRateFpm { get; init; }

    /// <summary>Cabin altitude, feet.</summary>
    public double CabinAltitudeFt { get; init; }

    /// <summary>Magnetic heading, degrees: <c>PLANE HEADING DEGREES TRUE</c> minus
    /// <c>MAGNETIC VARIATION</c>.</summary>
    public double HeadingMagneticDeg { get; init; }

    /// <summary>The seat-belt sign is on.</summary>
    public bool SeatbeltSwitchOn { get; init; }

    /// <summary>The cabin sign is off.</summary>
    public bool CabinSignOff { get; init; }

    /// <summary>Live cabin-serving status.</summary>
    public InflightServing CabinServing { get; init; }

    /// <summary>Completed cabin-call episodes.</summary>
    public int CabinCalls { get; init; }

    /// <summary>The descent call was made this run.</summary>
    public bool DescentCalled { get; init; }

    /// <summary>A recovery transition was made.</summary>
    public bool Recovered { get; init; }

    /// <summary>While the sim stays paused (this sample and the previous one both paused) and the fuel or
    /// weight figures moved, returns this sample with the previous sample's fuel, per-tank fuel and weight
    /// figures; otherwise returns the sample unchanged.</summary>
    public static SimSample HoldFuelWhilePaused(SimSample s, SimSample previous)
    {
        // The hold applies only when both samples are paused. On the first paused sample after
        // flight, previous is not paused, so that sample's own fuel and weight pass through and
        // become the figures a later call can carry forward. Resuming returns the live values at
        // once. A null previous is tolerated and means nothing is held. The parameter s must not
        // be null, since reading s.Paused on a null reference throws NullReferenceException.
        if (!s.Paused || previous is null || !previous.Paused)
            return s;

        // Only FuelLb and TotalWeightLb decide whether to hold. The gallon totals and per-tank
        // figures are not compared, so a pause where only a tank reading moved returns s with its
        // new tank values. The test is exact double equality, so any difference, however small,
        // triggers the hold. When nothing moved, s is returned as-is and no copy is allocated.
        if (s.FuelLb == previous.FuelLb && s.TotalWeightLb == previous.TotalWeightLb)
            return s;

        // The with-expression copies every other member from s, including time, position,
        // attitude, warnings, cabin signals and Paused itself, and replaces only these ten figures
        // with the previous sample's. Example: previous is paused with FuelLb 5000, FuelTotalGal
        // 746 and TotalWeightLb 60000. s is paused with FuelLb 4998 and TotalWeightLb 59998. The
        // result carries 5000, 746 and 60000 together with s's other values. If the caller keeps
        // this result as the next previous, those figures stay fixed for the whole pause.
        return s with
        {
            FuelLb = previous.FuelLb,
            FuelTotalGal = previous.FuelTotalGal,
            TotalWeightLb = previous.TotalWeightLb,
            FuelLeftMainGal = previous.FuelLeftMainGal,
            FuelRightMainGal = previous.FuelRightMainGal,
            FuelCenterGal = previous.FuelCenterGal,
            FuelLeftAuxGal = previous.FuelLeftAuxGal,
            FuelRightAuxGal = previous.FuelRightAuxGal,
            FuelLeftTipGal = previous.FuelLeftTipGal,
            FuelRightTipGal = previous.FuelRightTipGal,
        };
    }
}
