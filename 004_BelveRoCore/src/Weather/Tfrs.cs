/*
 * Finds which airports lie inside temporary flight restrictions that are in force now and rates
 * each one's effect. For each area of each notice, Effects picks the window active at nowUtc and
 * asks Rule what the notice type means. It caps the end time and uses Box and then Contains to
 * find the airports inside. Where several effects hit one airport, Worse decides which is kept.
 * StartOf supplies a start time when the active window has none, and Headline builds the text for
 * each effect.
 */
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Weather;

/// <summary>
/// Classifies temporary flight restrictions against airports. It finds which airports lie inside a
/// restriction in force now, and whether that restriction closes them or only limits them. The type
/// of restriction decides which, and a type with no rule affects no airport.
/// </summary>
public static class Tfrs
{
    /// <summary>
    /// Whether a point lies inside an area. A circle is tested by distance from its centre. A polygon
    /// is tested by even-odd crossings.
    /// </summary>
    public static bool Contains(TfrArea a, double lat, double lon)
    {
        if (a.RadiusNm is { } r && a.CenterLat is { } clat && a.CenterLon is { } clon)
        {
            return GeoMath.DistanceNm(clat, clon, lat, lon) <= r;
        }
        if (a.Polygon.Count < 3) { return false; }
        var inside = false;
        for (var i = 0; i < a.Polygon.Count; i++)
        {
            var (aLat, aLon) = a.Polygon[i];
            // The previous vertex wraps to the last one for i == 0, so the closing edge is tested
            // too. The crossing test runs only when the edge straddles lat, so bLat - aLat is
            // never zero in the division.
            var (bLat, bLon) = a.Polygon[i == 0 ? a.Polygon.Count - 1 : i - 1];
            if (aLat > lat != bLat > lat &&
                lon < (bLon - aLon) * (lat - aLat) / (bLat - aLat) + aLon)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>A bounding box wide enough that a lookup per TFR can discard most airports cheaply.</summary>
    private static (double MinLat, double MaxLat, double MinLon, double MaxLon) Box(TfrArea a)
    {
        if (a.RadiusNm is { } r && a.CenterLat is { } lat && a.CenterLon is { } lon)
        {
            // One degree of latitude is 60 nm. A longitude degree shrinks by cos(lat), floored at
            // 0.1 to stay finite near the poles. For example, r = 30 at lat 60 gives dLat = 0.55
            // and dLon = 30 / 30 + 0.05 = 1.05.
            var dLat = r / 60 + 0.05;
            var dLon = r / (60 * Math.Max(0.1, Math.Cos(lat * Math.PI / 180))) + 0.05;
            return (lat - dLat, lat + dLat, lon - dLon, lon + dLon);
        }
        return (a.Polygon.Min(p => p.Lat) - 0.05, a.Polygon.Max(p => p.Lat) + 0.05,
                a.Polygon.Min(p => p.Lon) - 0.05, a.Polygon.Max(p => p.Lon) + 0.05);
    }

    /// <summary>
    /// Which airports are inside a restriction that is in force right now, how it affects each, and
    /// until when. Where several restrictions cover one airport, the worst one is kept.
    /// </summary>
    /// <remarks>
    /// The effect begins at the active window's start. Where that is missing, <see cref="StartOf"/>
    /// supplies it, falling back to <paramref name="firstSeenUtc"/>, the time a notice was first
    /// fetched. The effect ends at the window's end, capped at <c>MaxEffectHours</c> after it began.
    /// </remarks>
    public static IReadOnlyList<TfrEffect> Effects(
        IReadOnlyList<TfrNotice> notices,
        IReadOnlyList<(string Icao, double Lat, double Lon)> airports,
        DateTime nowUtc,
        TfrOptions o,
        IReadOnlyDictionary<string, DateTime>? firstSeenUtc = null)
    {
        // Keys ignore case, so one airport written in two casings collapses to a single entry.
        var best = new Dictionary<string, TfrEffect>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in notices)
        {
            foreach (var a in n.Areas)
            {
                // Only an area that says where it is counts.
                if ((a.RadiusNm is null || a.CenterLat is null || a.CenterLon is null)
                    && a.Polygon.Count < 3) { continue; }
                // The time the restriction is actually in force, not every window it once had.
                var during = a.Times.FirstOrDefault(
                    t => (t.From is null || t.From <= nowUtc) && (t.To is null || nowUtc < t.To));
                // This is true for an empty Times list, so an area with no windows is skipped. A
                // window with both bounds null never matches this test.
                if (a.Times.All(t => t.From > nowUtc || nowUtc >= t.To))
                {
                    continue;
                }
                // A window with no end, or none active, leaves To null, so only effects with an
                // end are reported.
                if (during.To is not { } end) { continue; }
                if (Rule(n.Type, a, during, o) is not { } rule) { continue; }

                // When it began: the active window's own start where it has one, otherwise the
                // notice's.
                var began = during.From ?? StartOf(n, firstSeenUtc, nowUtc);

                // Capped at MaxEffectHours after it began. A notice with a far-off end therefore
                // cannot hold an airport shut for as long as its own date says.
                var until = end < began.AddHours(o.MaxEffectHours)
                    ? end : began.AddHours(o.MaxEffectHours);
                // For example, with began at 10:00 and MaxEffectHours 6, an end of 20:00 becomes
                // 16:00. From 16:00 onward the area is skipped.
                if (nowUtc >= until) { continue; }

                var (minLat, maxLat, minLon, maxLon) = Box(a);

                foreach (var (icao, lat, lon) in airports)
                {
                    // The cheap box test runs first, and the exact containment test runs only for
                    // airports inside the box.
                    if (lat < minLat || lat > maxLat || lon < minLon || lon > maxLon)
                    {
                        continue;
                    }
                    if (!Contains(a, lat, lon)) { continue; }
                    var eff = new TfrEffect(icao, n.NotamId, rule.Kind, rule.Cause, began, until,
                        Headline(icao, rule.Kind, rule.Cause, until));
                    if (!best.TryGetValue(icao, out var prev) || Worse(eff, prev))
                    {
                        best[icao] = eff;
                    }
                }
            }
        }
        // Sorting the output makes its order independent of the order of the notices.
        return [.. best.Values.OrderBy(e => e.Icao, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Parses Modified as a UTC stamp and clamps it to nowUtc, so a start never lies in the future.
    /// If that parse fails, it uses the first-seen time when it is earlier than now, and otherwise
    /// now.
    /// </summary>
    public static DateTime StartOf(
        TfrNotice n,
        IReadOnlyDictionary<string, DateTime>? firstSeenUtc,
        DateTime nowUtc)
    {
        if (DateTime.TryParseExact(
                n.Modified, "yyyyMMddHHmm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var modified))
        {
            return modified < nowUtc ? modified : nowUtc;
        }
        return firstSeenUtc is not null && firstSeenUtc.TryGetValue(n.NotamId, out var seen) && seen < nowUtc
            ? seen : nowUtc;
    }

    /// <summary>
    /// Where one kind overrules another: closed over limited, and between two of a kind the longer.
    /// </summary>
    private static bool Worse(TfrEffect a, TfrEffect b)
    {
        // When a and b have the same kind and the same end, the result is false, so the effect
        // seen first is kept.
        if (a.Kind == DisruptionKind.Closed && b.Kind != DisruptionKind.Closed) { return true; }
        return a.Kind == b.Kind && a.EndUtc > b.EndUtc;
    }

    /// <summary>
    /// What a type of restriction means for the airfield inside it, or null where it means nothing for
    /// it.
    /// </summary>
    public static (DisruptionKind Kind, string Cause)? Rule(string type, TfrArea a,
        (DateTime? From, DateTime? To) window, TfrOptions o)
    {
        // Type names must match exactly, since the switch is case-sensitive. Any other type falls
        // through to null.
        switch (type)
        {
            case "VIP":
                // A circle counts as core when its radius is at most CoreRadiusNm. A polygon
                // counts as core when its span is at most 2.2 times that, roughly a diameter. With
                // CoreRadiusNm 10, a 10 nm circle or a 22 nm span closes the airport.
                return (a.RadiusNm is { } r ? r <= o.CoreRadiusNm : Span(a) <= o.CoreRadiusNm * 2.2)
                    ? (DisruptionKind.Closed, "a VIP TFR")
                    : (DisruptionKind.BelowMinimums, "a VIP TFR's outer ring");
            case "SPACE OPERATIONS":
            case "SPACE OPS":
                return (DisruptionKind.BelowMinimums, "a space launch TFR");
            case "HAZARDS":
                return (DisruptionKind.BelowMinimums, "a hazards TFR");
            case "SECURITY":
                // Both window bounds are required. A window longer than SecurityMaxDays, or one
                // missing a bound, affects no airport.
                return window is { From: { } f, To: { } t } && (t - f).TotalDays <= o.SecurityMaxDays
                    ? (DisruptionKind.BelowMinimums, "a security TFR")
                    : null;
        }
        return null;
    }

    // The larger of the north-south and east-west extents in nautical miles, rather than an area.
    private static double Span(TfrArea a)
    {
        // An empty polygon gets the largest possible span, so it never passes as a VIP core.
        if (a.Polygon.Count == 0) { return double.MaxValue; }
        var midLat = a.Polygon.Average(p => p.Lat);
        var ns = (a.Polygon.Max(p => p.Lat) - a.Polygon.Min(p => p.Lat)) * 60;
        // East-west degrees are scaled by the cosine of the mean latitude to turn them into
        // nautical miles.
        var ew = (a.Polygon.Max(p => p.Lon) - a.Polygon.Min(p => p.Lon)) * 60
            * Math.Cos(midLat * Math.PI / 180);
        return Math.Max(ns, ew);
    }

    /// <summary>
    /// The end time is printed as HHmm followed by Z, with no date.
    /// </summary>
    public static string Headline(string icao, DisruptionKind kind, string cause, DateTime endUtc) =>
        kind == DisruptionKind.Closed
            ? $"{icao} closed by {cause} until {endUtc:HHmm}Z"
            : $"{icao} limited by {cause} until {endUtc:HHmm}Z";

    public static string Reopened(string icao, string cause) => icao + " reopens after " + cause;
}
