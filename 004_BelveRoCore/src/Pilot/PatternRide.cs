/*
 * Turns runway records into directed runway ends, picks the active end by surface, wind and
 * length, and builds a PatternPlan with altitudes rounded to 100 ft and leg lengths from Size.
 * Plan calls Active, which ranks ends by Headwind. Size scales the configured legs by TurnRadiusNm
 * against the reference speed, and for jets may push the latest base out using Closing. Misses
 * replays samples through a PatternTracker in wall-clock order, and From gives along-runway and
 * cross-runway offsets from a threshold.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Pilot;

/// <summary>
/// Plans a checkride traffic pattern: the active runway end, the pattern and stable altitudes, and the leg
/// lengths scaled to the aircraft's turn radius at its class's pattern speed.
/// </summary>
public static class PatternRide
{
    /// <summary>The legs of the pattern by the names the sketch shows them under.</summary>
    public static IReadOnlyDictionary<PatternLeg, string> Names { get; } = new Dictionary<PatternLeg, string>
    {
        [PatternLeg.UpwindExit] = "Upwind", [PatternLeg.Crosswind] = "Crosswind", [PatternLeg.Downwind] = "Downwind",
        [PatternLeg.Base] = "Base", [PatternLeg.Final] = "Final",
    };

    /// <summary>
    /// Feet in one nautical mile, used to turn runway lengths and speeds into NM.
    /// </summary>
    internal const double FeetPerNm = 6076.12;

    /// <summary>Both ends of every runway that has a length, each with its threshold, heading, length and whether the surface is hard.</summary>
    public static IReadOnlyList<RunwayEnd> Ends(IEnumerable<BelveRo.Core.Domain.Runway> runways, IReadOnlyCollection<int> hardSurfaceCodes)
    {
        var result = new List<RunwayEnd>();
        foreach (var runway in runways.Where(r => r.LengthFt > 0))
        {
            // A designation such as "09/27" names the first end from pair[0] and the second from
            // pair[1]; a single name yields only one end.
            var pair = runway.Designation.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (pair.Length == 0) continue;
            // The runway's reference point is treated as its midpoint, so each threshold lies half
            // the length away from it.
            var half = runway.LengthFt / 2 / FeetPerNm;
            var hard = hardSurfaceCodes.Contains(runway.Surface);
            // The first end's threshold sits behind the point, opposite the true heading, and that
            // end faces the heading; the second end mirrors this.
            var (latA, lonA) = GeoMath.Offset(runway.Latitude, runway.Longitude, Normalize(runway.HeadingTrue + 180), half);
            result.Add(new RunwayEnd(pair[0], latA, lonA, Normalize(runway.HeadingTrue), half * 2, hard));
            if (pair.Length >= 2)
            {
                var (latB, lonB) = GeoMath.Offset(runway.Latitude, runway.Longitude, Normalize(runway.HeadingTrue), half);
                result.Add(new RunwayEnd(pair[1], latB, lonB, Normalize(runway.HeadingTrue + 180), half * 2, hard));
            }
        }
        return result;
    }

    /// <summary>The wind component along the runway end's heading; positive is a headwind.</summary>
    public static double Headwind(RunwayEnd end, int windFromTrue, int windKt) =>
        windKt * Math.Cos(Rad(windFromTrue - end.HeadingTrue));

    /// <summary>The runway end in use: hard surfaces first; with no wind given or a calm one the longest, otherwise the most headwind, then the longest.</summary>
    public static RunwayEnd? Active(IReadOnlyList<RunwayEnd> ends, int? windFromTrue, int windKt, CheckrideOptions o)
    {
        // Soft-surface ends are considered only when no hard end exists; an empty list gives null.
        var candidates = ends.Any(e => e.Hard) ? ends.Where(e => e.Hard).ToList() : ends.ToList();
        if (candidates.Count == 0) return null;
        // With no wind direction, or wind at or below CalmWindKt, the longest end wins, and MaxBy
        // keeps the first of equal lengths.
        if (windFromTrue is not { } from || windKt <= o.CalmWindKt)
            return candidates.MaxBy(e => e.LengthNm);
        // Headwind is rounded to 0.1 kt so near-ties fall to length; with 10 kt from 360, ends
        // heading 090 and 270 both score 0.0 and the longer wins.
        return candidates
            .OrderByDescending(e => Math.Round(Headwind(e, from, windKt), 1))
            .ThenByDescending(e => e.LengthNm)
            .First();
    }

    public static PatternPlan? Plan(string icao, double elevationFt, IReadOnlyList<RunwayEnd> ends,
        int? windFromTrue, int? windKt, bool turbine, CheckrideOptions o,
        string? sizeClass = null, bool jet = false)
    {
        // A null wind speed counts as 0 kt, which is always calm.
        var kt = windKt ?? 0;
        var end = Active(ends, windFromTrue, kt, o);
        if (end is null) return null;
        // Elevation plus the piston or turbine pattern height, rounded to the nearest 100 ft:
        // 1,234 + 1,000 = 2,234 gives 2,200. Math.Round rounds halves to even, so 2,250 gives
        // 2,200.
        var traffic = (int)(Math.Round((elevationFt + (turbine ? o.PatternAglTurbineFt : o.PatternAglPistonFt)) / 100d) * 100);
        // The stable altitude is VectorBelowPatternFt under the already rounded traffic altitude,
        // rounded again.
        var stable = (int)(Math.Round((traffic - o.VectorBelowPatternFt) / 100d) * 100);
        // A calm plan records no wind direction and 0 kt, matching the choice Active made.
        var calm = windFromTrue is null || kt <= o.CalmWindKt;
        return new PatternPlan(icao, elevationFt, end, traffic, stable, turbine, calm ? null : windFromTrue, calm ? 0 : kt, ends,
            Size(sizeClass, jet, o));
    }

    /// <summary>
    /// Whether the pattern is flown as a turbine or as a jet: from the flown aircraft's powerplant when it is
    /// known, otherwise from the rating.
    /// </summary>
    public static bool Turbine(AircraftRatingInfo? flown, string rating) =>
        flown is not null ? flown.Powerplant != Powerplant.Piston : rating is not ("SEP" or "ME");
    /// <summary>
    /// With no flown aircraft, any rating other than SEP, SET or ME counts as a jet, and Turbine
    /// counts anything but SEP or ME.
    /// </summary>
    public static bool Jet(AircraftRatingInfo? flown, string rating) =>
        flown is not null ? flown.Powerplant == Powerplant.Jet : rating is not ("SEP" or "SET" or "ME");

    /// <summary>
    /// The speed class a pattern is flown at, and the key into <see cref="CheckrideOptions.PatternKtByClass"/>:
    /// the given class, else the flown aircraft's powerplant and engine count, else the rating.
    /// </summary>
    public static string SizeClass(Domain.AircraftClass? cls, AircraftRatingInfo? flown, string rating) =>
        cls?.ToString() ?? (flown is { } f ? f.Powerplant switch
        {
            Powerplant.Turboprop => nameof(Domain.AircraftClass.Turboprop),
            Powerplant.Jet => "Jet",
            _ => f.Engines > 1 ? nameof(Domain.AircraftClass.PistonTwin) : nameof(Domain.AircraftClass.PistonSingle),
        } : rating switch
        {
            "SEP" => nameof(Domain.AircraftClass.PistonSingle),
            "ME" => nameof(Domain.AircraftClass.PistonTwin),
            "SET" => nameof(Domain.AircraftClass.Turboprop),
            _ => "Jet",
        });

    /// <summary>
    /// The leg lengths for a speed class: the configured lengths scaled by the class's turn radius against the
    /// reference speed's, with the latest base pushed out far enough for a jet to be stable on the glide path.
    /// </summary>
    public static PatternSize Size(string? sizeClass, bool jet, CheckrideOptions o)
    {
        // A null or unconfigured class gives speed 0, so turn is 0 and scale falls back to 1.
        var kt = sizeClass is not null && o.PatternKtByClass.TryGetValue(sizeClass, out var speed) ? speed : 0d;
        var turn = TurnRadiusNm(kt, o.PatternBankDeg);
        var reference = TurnRadiusNm(o.PatternReferenceKt, o.PatternBankDeg);
        // Turn radius grows with speed squared, so twice the reference speed gives scale 4; scale
        // never drops below 1.
        var scale = turn > 0 && reference > 0 ? Math.Max(1, turn / reference) : 1;
        var (normal, within) = (o.InterceptAtNm * scale, o.FinalWithinNm * scale);
        // For a jet, stable is how far out the glide path reaches StableAglJetFt: 1,000 ft at 3°
        // is about 19,081 ft, or 3.14 NM.
        var stable = jet && kt > 0
            && o.StableAglJetFt > 0 && o.GlidePathDeg is > 0 and < 90
                ? o.StableAglJetFt / Math.Tan(Rad(o.GlidePathDeg)) / FeetPerNm
                : 0;
        // The latest base is the larger of the scaled setting and the stable distance plus the
        // along-final distance needed to close from the intercept distance to within the final
        // tolerance.
        return new PatternSize(scale, turn, o.DownwindMinNm * scale, o.DownwindMaxNm * scale,
            Math.Max(o.BaseLatestNm * scale, stable > 0 ? stable + Closing(normal, within, o) : 0),
            normal, within, o.FinalFromNm * scale, stable);
    }

    /// <summary>The turn radius in NM at a speed and bank; 0 when the speed is not positive or the bank is not between 0 and 90 degrees.</summary>
    public static double TurnRadiusNm(double kt, double bankDeg)
    {
        if (kt <= 0 || bankDeg is <= 0 or >= 90) return 0;
        var ftPerSec = kt * FeetPerNm / 3600d;
        // Radius is v²/(g·tan bank): 90 kt at 30° is 151.9 ft/s, 23,075 / 18.58 ≈ 1,242 ft, about
        // 0.204 NM.
        var g = 32.174 * Math.Tan(Rad(bankDeg));
        return ftPerSec * ftPerSec / g / FeetPerNm;
    }

    /// <summary>The distance flown along the final while closing from <paramref name="fromNm"/> to <paramref name="withinNm"/> off it at the intercept angle; 0 when that angle is not between 0 and 90 degrees.</summary>
    public static double Closing(double fromNm, double withinNm, CheckrideOptions o) =>
        o.InterceptAngleDeg is > 0 and < 90
            ? Math.Max(0, fromNm - withinNm) / Math.Tan(Rad(o.InterceptAngleDeg))
            : 0;

    /// <summary>Every place the flight missed the lines the plan draws.</summary>
    public static IReadOnlyList<string> Misses(PatternPlan plan, IEnumerable<SimSample> samples, CheckrideOptions o)
    {
        var tracker = new PatternTracker(plan, o);
        // Samples are sorted by WallUtc first, so the tracker sees them in time order whatever the
        // input order.
        foreach (var s in samples.OrderBy(s => s.WallUtc)) tracker.Process(s);
        return tracker.Misses();
    }

    /// <summary>Where something is from the runway, with runway ahead positive.</summary>
    public static (double Along, double Across) From(RunwayEnd end, double lat, double lon)
    {
        var along = GeoMath.DistanceNm(end.Latitude, end.Longitude, lat, lon);
        // At the threshold itself the course is undefined, so the point is reported as (0, 0).
        if (along < 1e-9) return (0, 0);
        // Cosine of the bearing off the runway heading gives distance ahead, sine gives distance
        // to the right when the bearing is clockwise of the heading.
        var cross = Rad(GeoMath.CourseDeg(end.Latitude, end.Longitude, lat, lon) - end.HeadingTrue);
        return (along * Math.Cos(cross), along * Math.Sin(cross));
    }

    /// <see cref="CheckrideProfile.AngleDiff"/>
    public static double AngleDiff(double a, double b) => CheckrideProfile.AngleDiff(a, b);

    /// <summary>
    /// C# % keeps the dividend's sign, hence the extra +360: -90 gives 270 and 450 gives 90, always
    /// in [0, 360).
    /// </summary>
    public static double Normalize(double heading) => (heading % 360 + 360) % 360;
    static double Rad(double degrees) => degrees * Math.PI / 180d;
}
