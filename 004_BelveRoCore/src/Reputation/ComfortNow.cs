/*
 * Grades passenger comfort mid-flight and builds the gauges shown beside that grade. Of builds a
 * flight log from the track so far. It hides the touchdown until it is final and hands the log to
 * PassengerComfort for a rating, then maps that rating to words and a tone. Gauges then reads the
 * same track result and log against the latest sim sample. Each gauge gets the reading now, the
 * worst so far, the limit as text, whether it is past the limit now, the seconds spent past it,
 * and whether that was long enough to be noticed.
 */
namespace BelveRo.Core.Reputation;

using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

/// <summary>
/// Comfort while a flight is still flying: the running grade, the words and tone to match, the reasons
/// under it, and the gauges for each kind of reading - bank and G for the ride, pitch with nose-up
/// positive, turbulence, cabin altitude, cabin rate, the over-speed warnings, and the landing's fpm and
/// whether it was felt.
/// </summary>
public sealed record ComfortNow(double? Rating, double? Shown, string Words, string Tone,
                                IReadOnlyList<string> Reasons, IReadOnlyList<ComfortGauge> Gauges);

/// <summary>What the comfort grading says about a flight still flying. Pure and free.</summary>
public static class LiveComfort
{
    /// <summary>
    /// Every gauge string is formatted with the invariant culture, so decimals always use a point
    /// whatever the machine's locale.
    /// </summary>
    static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>
    /// What the comfort grading says about a flight still flying: the running grade if there is one,
    /// the gauges, and the word to match. Nothing until the flight is off blocks.
    /// </summary>
    public static ComfortNow Of(FlightTrackResult r, SimSample latest, TrackingOptions t,
                                ReputationOptions reputation, Trip? trip = null, AircraftType? type = null)
    {
        if (r.BlockOutUtc is null) return null!;
        var comfort = reputation.Comfort;
        // The grader works on a flight log, so one is built from the track result as it stands.
        var log = FlightLogFactory.Create(r, Guid.Empty, "????", null, null);
        // Until the touchdown is final, the flight is graded without it.
        if (!r.TouchdownFinal) { log.TouchdownVerticalSpeedFpm = null; log.TouchdownG = null; }
        // Rating may come back null, which the words, tone and result below all allow for.
        var rating = PassengerComfort.Rate(log, comfort, trip, type);

        var words = rating is not null
            ? rating.Words
            : "Rated once airborne";
        // Lower ratings are better. With GoodAtOrBelow 2 and BadAtOrAbove 6, a rating of 4 reads
        // "Warn". Good is tested first, so it wins if the two marks overlap.
        var tone = rating is null
            ? "Muted"
            : rating.Rating <= comfort.GoodAtOrBelow ? "Good"
            : rating.Rating >= comfort.BadAtOrAbove  ? "Bad"
            : "Warn";

        return new ComfortNow(rating?.Rating, rating?.Shown, words, tone,
                              rating?.Reasons ?? [], Gauges(r, log, latest, t, reputation));
    }

    /// <summary>
    /// The gauges over the reasons, from the track's own extremes beside the reading now. Each reads against
    /// its limit, a gauge exceeding when the flight now sits past the line, and each reports how long it
    /// was felt and whether the passenger has noticed it.
    /// </summary>
    public static IReadOnlyList<ComfortGauge> Gauges(FlightTrackResult r, FlightLog log, SimSample s,
                                                     TrackingOptions t, ReputationOptions reputation)
    {
        var comfort = reputation.Comfort;
        // With MinSecondsNoticed at 5, a steep bank held 4.9 seconds is not noticed and one held 5
        // seconds is.
        bool Noticed(double seconds) => seconds >= comfort.MinSecondsNoticed;
        // Bank, G, pitch, cabin rate and speed only count as exceeding while airborne, so a taxi
        // or a parked aircraft never lights them.
        bool Airborne = s is not null && !s.OnGround;
        var rows = new List<ComfortGauge>();

        var bank = s is not null ? (double?)Math.Abs(s.BankDeg) : null;
        rows.Add(new("Bank", bank is { } bn ? Deg(bn) : "", r.MaxBankDeg is { } rb ? Deg(rb) : "",
                     F("{0:0}°", t.ComfortSteepBankDeg), Airborne && Past(bank, t.ComfortSteepBankDeg),
                     r.SteepBankSeconds, Noticed(r.SteepBankSeconds)));

        // The low side of G is compared directly rather than through Past. A low limit of 0
        // therefore flags only negative g.
        var g = s is null ? null : (double?)s.GForce;
        rows.Add(new("G force", g is { } gf ? F("{0:0.00} g", gf) : "",
                     r.MinG is { } lo && r.MaxG is { } hi ? F("{0:0.00} to {1:0.00} g", lo, hi) : "",
                     F("{0:0.0} to {1:0.0} g", t.ComfortLowG, t.ComfortHighG),
                     Airborne && g is { } gn && (Past(gn, t.ComfortHighG) || gn < t.ComfortLowG),
                     r.HighGSeconds, Noticed(r.HighGSeconds)));

        // Pitch is read the way it is felt rather than by its raw sign: nose up positive.
        var pitch = s is null ? null : (double?)-s.PitchDeg;
        // With a sim PitchDeg of -5 the gauge reads "5.0° up". Past(-pn, ...) turns a nose-down
        // reading positive to test it against the down limit.
        rows.Add(new("Pitch",
                     pitch is { } p ? (p >= 0 ? F("{0:0.0}° up", p) : F("{0:0.0}° down", -p)) : "",
                     r.MaxPitchUpDeg is { } pu && r.MaxPitchDownDeg is { } pd
                         ? F("{0:0.0}° up, {1:0.0}° down", pu, pd) : "",
                     F("{0:0}° up, {1:0}° down", t.ComfortPitchUpDeg, t.ComfortPitchDownDeg),
                     Airborne && pitch is { } pn && (Past(pn, t.ComfortPitchUpDeg) || Past(-pn, t.ComfortPitchDownDeg)),
                     r.SteepPitchSeconds, Noticed(r.SteepPitchSeconds)));

        // Turbulence has no reading of its own now, so the log's RMS fills both columns. It
        // exceeds and is noticed on the same threshold, with no airborne check.
        if (log.RideVerticalRmsG is { } rms)
            rows.Add(new("Turbulence", F("{0:0.00} g rms", rms), F("{0:0.00} g rms", rms),
                         F("{0:0.00} g rms", comfort.BumpyRideRmsG), rms >= comfort.BumpyRideRmsG,
                         null, rms >= comfort.BumpyRideRmsG));

        // The reading now shows only when the sample reports a positive cabin altitude. Exceeding
        // follows the sample whether airborne or not.
        if (PassengerComfort.CabinAltitude(log, comfort) is { } cab)
            rows.Add(new("Cabin altitude",
                         s is { CabinAltitudeFt: > 0 } ? F("{0:N0} ft", s.CabinAltitudeFt) : "",
                         F("{0:N0} ft", cab), PassengerComfort.CabinLimitText(comfort),
                         s is { } pc && pc.CabinAltitudeFt > comfort.CabinLimitFt,
                         null, PassengerComfort.CabinNoticed(cab, comfort)));

        // Cabin rate is read the way it is felt: climbing positive, in feet a minute.
        var rate = s is null ? null : (double?)s.CabinAltitudeRateFpm;
        // Readings under 50 fpm either way show as "steady". A reading of -320 shows "-320 fpm".
        // Climb and descent are tested against separate limits without the Past guard.
        rows.Add(new("Cabin rate",
                     rate is { } cr ? Math.Abs(cr) < 50 ? "steady" : F("{0}{1:N0} fpm", cr > 0 ? "+" : "-", Math.Abs(cr)) : "",
                     r.MaxCabinClimbFpm is { } mc && r.MaxCabinDescentFpm is { } md
                         ? F("{0:N0} fpm up, {1:N0} down", mc, md) : "",
                     F("{0:N0} fpm up, {1:N0} down", t.ComfortCabinClimbFpm, t.ComfortCabinDescentFpm),
                     Airborne && rate is { } rn && (rn > t.ComfortCabinClimbFpm || -rn > t.ComfortCabinDescentFpm),
                     r.CabinRateSeconds, Noticed(r.CabinRateSeconds)));

        // The three speed warnings share one gauge, so their seconds are added before the noticed
        // test.
        var speeding = r.OverspeedSeconds + r.FlapOverspeedSeconds + r.GearOverspeedSeconds;
        rows.Add(new("Speed warnings", s is null ? "" : Which(s.Overspeed, s.FlapSpeedExceeded, s.GearSpeedExceeded),
                     Which(r.OverspeedSeconds > 0, r.FlapOverspeedSeconds > 0, r.GearOverspeedSeconds > 0), "none",
                     Airborne && s is { } sp && (sp.Overspeed || sp.FlapSpeedExceeded || sp.GearSpeedExceeded),
                     speeding, Noticed(speeding)));

        // Of clears the touchdown speed until it is final, so this row appears only once the
        // touchdown is settled.
        if (log.LandingUtc is not null && log.TouchdownVerticalSpeedFpm is { } vs)
        {
            var fpm = Math.Abs(vs);
            var felt = PassengerComfort.LandingWord(fpm, log.Bounces, reputation);
            // A landing is never shown as exceeding. It is noticed if it was firmer than the felt
            // threshold or bounced even once.
            rows.Add(new("Landing", F("{0:N0} fpm, {1}", fpm, felt), F("{0:N0} fpm", fpm),
                         F("{0:N0} fpm", comfort.LandingFeltAboveFpm), false,
                         null, fpm > comfort.LandingFeltAboveFpm || log.Bounces > 0));
        }
        return rows;
    }

    /// <summary>A limit was present, the value was a number, and the value sits past the limit.</summary>
    static bool Past(double? value, double limit) => limit > 0 && value is { } v && v > limit;

    static string Which(bool overspeed, bool flaps, bool gear)
    {
        // The words keep this fixed order, so flaps and gear together read "flaps, gear".
        var reasons = new (bool On, string Word)[] { (overspeed, "overspeed"), (flaps, "flaps"), (gear, "gear") }
            .Where(w => w.On).Select(w => w.Word).ToList();
        return reasons.Count == 0 ? "none" : string.Join(", ", reasons);
    }

    static string Deg(double degrees) => F("{0:0.0}°", degrees);
    static string F(string format, params object[] args) => string.Format(Inv, format, args);
}
