/*
 * The distance left along a planned route. Points turns the OFP's navlog into a path (its fixes
 * in order, closed with the destination where the navlog stops short). Along places the aircraft
 * on the path from the segment it was last on, never going back, and sums what is left: the rest
 * of its segment and every segment after. Far off the route it gives null, so the caller falls
 * back to the great circle.
 */
using BelveRo.Core.Dispatch;
using BelveRo.Core.Tracking;

namespace BelveRo.Data.Views;

/// <summary>Distance left along a flight plan's route.</summary>
public static class RouteLeft
{
    /// <summary>Further off the route than this, the route no longer tells the distance left.</summary>
    private const double OffRouteNm = 50;
    private const double EarthRadiusNm = 3440.065;

    /// <summary>The plan's route as points in order, ending at the destination.</summary>
    public static IReadOnlyList<(double Lat, double Lon)> Points(OfpDetails plan, (double Lat, double Lon)? destination)
    {
        var path = plan.Navlog.Where(f => GeoMath.OnEarth(f.Lat, f.Lon)).Select(f => (f.Lat, f.Lon)).ToList();
        if (destination is { } to && (path.Count == 0 || GeoMath.DistanceNm(path[^1].Lat, path[^1].Lon, to.Lat, to.Lon) > 1))
            path.Add(to);
        return path;
    }

    /// <summary>
    /// The distance left along the path from a position, and the segment the position is on;
    /// segments before <paramref name="fromSegment"/> are not considered. Null when the position
    /// is far off every segment.
    /// </summary>
    public static (double Nm, int Segment)? Along(IReadOnlyList<(double Lat, double Lon)> path, double lat, double lon, int fromSegment)
    {
        (double Off, double Left, int Segment)? best = null;
        for (var i = Math.Clamp(fromSegment, 0, Math.Max(0, path.Count - 2)); i + 1 < path.Count; i++)
        {
            var (a, b) = (path[i], path[i + 1]);
            var length = GeoMath.DistanceNm(a.Lat, a.Lon, b.Lat, b.Lon);
            var toA = GeoMath.DistanceNm(a.Lat, a.Lon, lat, lon);
            // Cross-track and along-track distances on the sphere, the along-track clamped to the segment.
            var bearing = Rad(GeoMath.CourseDeg(a.Lat, a.Lon, lat, lon) - GeoMath.CourseDeg(a.Lat, a.Lon, b.Lat, b.Lon));
            var cross = Math.Asin(Math.Clamp(Math.Sin(toA / EarthRadiusNm) * Math.Sin(bearing), -1, 1)) * EarthRadiusNm;
            var along = Math.Acos(Math.Clamp(Math.Cos(toA / EarthRadiusNm) / Math.Cos(cross / EarthRadiusNm), -1, 1)) * EarthRadiusNm;
            if (Math.Cos(bearing) < 0) along = 0;
            along = Math.Min(along, length);
            var off = along <= 0 || along >= length
                ? Math.Min(toA, GeoMath.DistanceNm(b.Lat, b.Lon, lat, lon))
                : Math.Abs(cross);
            if (best is null || off < best.Value.Off)
                best = (off, length - along, i);
        }
        if (best is not { } found || found.Off > OffRouteNm) return null;
        var rest = 0d;
        for (var i = found.Segment + 1; i + 1 < path.Count; i++)
            rest += GeoMath.DistanceNm(path[i].Lat, path[i].Lon, path[i + 1].Lat, path[i + 1].Lon);
        return (found.Left + rest, found.Segment);
    }

    private static double Rad(double deg) => deg * Math.PI / 180;
}
