/*
 * Provides navigation on a sphere of radius EarthRadiusNm: haversine distance, a destination from
 * a course and distance, a point part way along a great circle, and an initial course. Along
 * reuses DistanceNm to get its central angle. Every method converts degrees to radians on entry
 * and back on exit through ToRad and ToDeg. OnEarth rejects NaN, since every comparison with NaN
 * is false.
 */
namespace BelveRo.Core.Tracking;

/// <summary>
/// Great-circle and route geometry for live flight tracking.
/// Coordinates ride as plain (Lat, Lon) tuples in degrees; distances
/// are in nautical miles.
/// </summary>
public static class GeoMath
{
    /// <summary>
    /// Dividing a distance by this radius gives the central angle in radians, as Offset and Along
    /// both do.
    /// </summary>
    private const double EarthRadiusNm = 3440.065;

    /// <summary>Half the Earth's circumference, nm — the maximum
    /// great-circle distance.</summary>
    public const double HalfWorldNm = EarthRadiusNm * Math.PI;

    /// <summary>A sane position is inside lat ±90, lon ±180.</summary>
    public static bool OnEarth(double lat, double lon)
        => Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;

    /// <summary>Haversine great-circle distance; the square root is
    /// clamped to 1 before the arcsine.</summary>
    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = ToRad(lat2 - lat1);
        var dLon = ToRad(lon2 - lon1);
        // a is the haversine of the central angle: 0 for identical points and 1 for antipodes.
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2))
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 6880.13 equals twice EarthRadiusNm, so the result is 2R·asin(√a). Without the clamp,
        // rounding could push √a just past 1 and Asin would return NaN. For example, from 0°,0° to
        // 0°,1° the result is about 60.04 nm.
        return 6880.13 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    /// <summary>Destination point from a start, a course and a
    /// distance; the longitude is normalized to -180..180.</summary>
    public static (double Lat, double Lon) Offset(
        double lat, double lon, double courseDeg, double distanceNm)
    {
        // delta is the angular distance in radians; 60 nm gives about 0.01744 rad.
        var delta = distanceNm / EarthRadiusNm;
        var brg = ToRad(courseDeg);
        var lat1 = ToRad(lat);
        var lon1 = ToRad(lon);
        var lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(delta)
                           + Math.Cos(lat1) * Math.Sin(delta) * Math.Cos(brg));
        var lon2 = lon1 + Math.Atan2(
            Math.Sin(brg) * Math.Sin(delta) * Math.Cos(lat1),
            Math.Cos(delta) - Math.Sin(lat1) * Math.Sin(lat2));
        // Adding 540, taking the remainder mod 360 and subtracting 180 wraps the longitude. For
        // example, 190 becomes 730 % 360 = 10, then -170, and -190 becomes 350, then 170.
        return (ToDeg(lat2), (ToDeg(lon2) + 540) % 360 - 180);
    }

    /// <summary>Point at the given fraction of the way along the great
    /// circle from point 1 to point 2.</summary>
    public static (double Lat, double Lon) Along(
        double lat1, double lon1, double lat2, double lon2, double fraction)
    {
        var r = EarthRadiusNm;
        var rad1 = ToRad(lat1);
        var lon1r = ToRad(lon1);
        var rad2 = ToRad(lat2);
        var lon2r = ToRad(lon2);
        // DistanceNm returns nautical miles, so dividing by r on the next line turns the value
        // into the central angle in radians.
        var centralAngleDeg = DistanceNm(lat1, lon1, lat2, lon2);
        var angle = centralAngleDeg / r;
        // Coincident or nearly coincident points would mean dividing by a sine near zero, so the
        // start point is returned instead.
        if (angle < 1e-9)
            return (lat1, lon1);
        // These are spherical interpolation weights. Fraction 0 gives weights 1 and 0 (point 1),
        // fraction 1 gives 0 and 1 (point 2), and 0.5 weights both points equally for the
        // midpoint. Fractions outside 0..1 extrapolate along the same circle.
        var aStraight = Math.Sin((1.0 - fraction) * angle) / Math.Sin(angle);
        var b = Math.Sin(fraction * angle) / Math.Sin(angle);
        // The weighted sum of the two unit vectors in Earth-centred x, y, z is converted back to
        // latitude and longitude. Atan2 keeps the longitude within -180..180.
        var x = aStraight * Math.Cos(rad1) * Math.Cos(lon1r)
              + b * Math.Cos(rad2) * Math.Cos(lon2r);
        var y = aStraight * Math.Cos(rad1) * Math.Sin(lon1r)
              + b * Math.Cos(rad2) * Math.Sin(lon2r);
        var z = aStraight * Math.Sin(rad1) + b * Math.Sin(rad2);
        var rlat3 = Math.Atan2(z, Math.Sqrt(x * x + y * y));
        var rlon3 = Math.Atan2(y, x);
        return (ToDeg(rlat3), ToDeg(rlon3));
    }

    /// <summary>Initial course from point 1 to point 2, degrees in
    /// 0..360.</summary>
    public static double CourseDeg(double lat1, double lon1, double lat2, double lon2)
    {
        var y = Math.Sin(ToRad(lon2 - lon1)) * Math.Cos(ToRad(lat2));
        var x = Math.Cos(ToRad(lat1)) * Math.Sin(ToRad(lat2))
              - Math.Sin(ToRad(lat1)) * Math.Cos(ToRad(lat2))
              * Math.Cos(ToRad(lon2 - lon1));
        // Atan2 returns -180..180; adding 360 and taking the remainder maps it to 0..360, so -90
        // becomes 270. Identical points give atan2(0, 0) = 0.
        return (ToDeg(Math.Atan2(y, x)) + 360) % 360;
    }

    private static double ToRad(double deg) => deg * Math.PI / 180;
    private static double ToDeg(double rad) => rad * 180 / Math.PI;
}
