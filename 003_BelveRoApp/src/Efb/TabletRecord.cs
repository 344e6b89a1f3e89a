/*
 * Turns the tablet's flat number rows into recovered SimSample values and decides whether the
 * tablet's track can fill the stretch a dropped pipe missed. After checks, in order, that the
 * track meets the recording's last sample in time and place and runs up to about when the sim's
 * own samples resume. It also checks that the track has no unexplained gap or impossible jump
 * after that last sample. The first failed check returns null with its reason in why.
 */
namespace BelveRo.App.Efb;

using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

/// <summary>
/// Rebuilding sim samples from the tablet's own track, and the samples that can be stitched onto a
/// recording where the pipe dropped.
///
/// Feet, knots and degrees end to end. A track that is too short or holds a missing value answers
/// null rather than a sample.
/// </summary>
public static class TabletRecord
{
    /// <summary>
    /// How far apart, in seconds and nautical miles beyond what the speed covers, the tablet's
    /// sample and the recording's last may be at the seam.
    /// </summary>
    const double MeetSeconds = 5;
    const double MeetToleranceNm = 0.5;

    // The fields in the order the tablet writes them.
    public static SimSample? Sample(double[] f, string title, string atcModel, int simSession = 0)
    {
        // Values past index 36 are ignored.
        if (f.Length < 37 || f.Any(double.IsNaN)) return null;
        // f[0] is Unix time in milliseconds, and most flags count as set above 0.5. The engine is
        // running if any of f[11] to f[14] is set. f[30] is divided by 32.174, standard gravity in
        // ft/s², to give g.
        return new SimSample
        {
            WallUtc = DateTime.UnixEpoch.AddMilliseconds(f[0]),
            Latitude = f[1], Longitude = f[2],
            AltitudeFt = f[3], AltitudeAglFt = f[4],
            OnGround = f[5] > 0.5,
            GroundSpeedKt = f[6], TrueAirspeedKt = f[7], VerticalSpeedFpm = f[8],
            FuelLb = f[9], TotalWeightLb = f[10],
            EngineRunning = f[11] > 0.5 || f[12] > 0.5 || f[13] > 0.5 || f[14] > 0.5,
            ParkingBrakeSet = f[15] > 0.5,
            SimRate = f[16], SlewActive = f[17] > 0.5,
            GForce = f[18], TouchdownNormalVelocityFps = f[19],
            SimTimeSeconds = f[20],
            PitchDeg = f[21], BankDeg = f[22], HeadingTrueDeg = f[23],
            // The aircraft condition.
            IndicatedAirspeedKt = f[24], GearDown = f[25] > 0.5, FlapsHandle = f[26],
            Overspeed = f[27] > 0.5, FlapSpeedExceeded = f[28] > 0.5, GearSpeedExceeded = f[29] > 0.5,
            LateralG = f[30] / 32.174, CabinAltitudeRateFpm = f[31], CabinAltitudeFt = f[32],
            HeadingMagneticDeg = f[33], FuelTotalGal = f[34],
            SeatbeltSwitchOn = f[35] > 0.5, Paused = f[36] > 0,
            SimSession = simSession,
            AircraftTitle = title, AtcModel = atcModel,
            // Every sample from here is recovered, so the stretches carried across a gap can be told apart.
            Recovered = true,
        };
    }

    /// <summary>
    /// The samples to append to a recording so it reads as one run where there were two - or null
    /// where the tablet's record cannot say this is what the pipe missed.
    /// </summary>
    public static IReadOnlyList<SimSample>? After(
        IReadOnlyList<SimSample> record, SimSample last, DateTime liveFromUtc,
        ValidationOptions validation) => After(record, last, liveFromUtc, validation, out _);

    /// <summary>
    /// As After, with why it refused.
    /// </summary>
    public static IReadOnlyList<SimSample>? After(
        IReadOnlyList<SimSample> record, SimSample last, DateTime liveFromUtc,
        ValidationOptions validation, out string why)
    {
        why = "";
        if (record.Count == 0) { why = "the tablet kept nothing"; return null; }
        // Duplicate times are removed, so later steps see strictly increasing times.
        var ordered = record.OrderBy(s => s.WallUtc).DistinctBy(s => s.WallUtc).ToList();

        // The tablet's sample nearest the recording's last must be close to it in time, and no
        // further from it in position than the speed over that time allows.
        var meet = ordered.MinBy(s => Math.Abs((s.WallUtc - last.WallUtc).TotalSeconds))!;
        var gap = Math.Abs((meet.WallUtc - last.WallUtc).TotalSeconds);
        if (gap > MeetSeconds) { why = $"its nearest sample is {gap:F0} s from the recording's last"; return null; }
        // Example: at 240 kt and a 3 s gap the aircraft may have moved 240 × 3 / 3600 = 0.2 nm, so
        // with the 0.5 nm tolerance the two may lie up to 0.7 nm apart.
        var worst = Math.Max(meet.GroundSpeedKt, last.GroundSpeedKt) * gap / 3600 + MeetToleranceNm;
        var apart = GeoMath.DistanceNm(meet.Latitude, meet.Longitude, last.Latitude, last.Longitude);
        if (apart > worst) { why = $"its sample beside the recording's last is {apart:F1} nm from it"; return null; }
        // A track that runs past liveFromUtc gives a negative value and passes.
        var sooner = (liveFromUtc - ordered[^1].WallUtc).TotalSeconds;
        // With InterruptionGapSeconds at 60, the track must end no more than 30 s before
        // liveFromUtc.
        if (sooner > validation.InterruptionGapSeconds / 2)
        { why = $"it stops {sooner:F0} s before the sim's own samples begin"; return null; }

        // Only samples strictly after the recording's last are kept, so the seam sample is not
        // repeated.
        var after = ordered.Where(s => s.WallUtc > last.WallUtc).ToList();
        if (after.Count == 0) { why = "it has nothing after the recording's last"; return null; }
        var before = last;
        foreach (var s in after)
        {
            // Each step is measured from the previous sample. Times rise strictly from last
            // onward, so g is always positive and the speed division below never divides by zero.
            var g = (s.WallUtc - before.WallUtc).TotalSeconds;
            if (g > validation.InterruptionGapSeconds && !ResumesAtOnce(before, s, validation))
            { why = $"it has a gap of {g:F0} s at {s.WallUtc:HH:mm:ss}Z with the aircraft moved on"; return null; }
            var d = GeoMath.DistanceNm(before.Latitude, before.Longitude, s.Latitude, s.Longitude);
            // Hops shorter than MinJumpDistanceNm pass at any speed; 3 nm in 10 s implies 3 / (10
            // / 3600) = 1080 kt.
            if (d >= validation.MinJumpDistanceNm && d / (g / 3600) > validation.MaxImpliedGroundSpeedKt)
            { why = $"its position jumps {d:F1} nm in {g:F0} s at {s.WallUtc:HH:mm:ss}Z"; return null; }
            before = s;
        }
        return after;
    }

    // A gap is acceptable where the aircraft resumed where it was: same ground state, and close in
    // altitude and position.
    static bool ResumesAtOnce(SimSample before, SimSample s, ValidationOptions validation) =>
        s.OnGround == before.OnGround
        && Math.Abs(s.AltitudeFt - before.AltitudeFt) <= validation.ResumeMaxAltitudeDiffFt
        && GeoMath.DistanceNm(before.Latitude, before.Longitude, s.Latitude, s.Longitude) <= validation.ResumeMaxDistanceNm;
}
