/*
 * Thins a flown track for drawing. Simplify runs the Douglas–Peucker pass in Keep and multiplies
 * the tolerance by 1.5 until the kept count fits maxPoints. Keep splits ranges on an explicit
 * stack at the point farthest from each chord. DistanceToSegmentNm supplies those distances on a
 * flat local grid.
 */
namespace BelveRo.Core.Tracking;

/// <summary>
/// Douglas–Peucker reduction of a flown track. Points' positions are read through <c>position</c>; the
/// tolerance is grown until the result holds no more than <c>maxPoints</c> (at least the two ends).
/// Distances are measured in nautical miles, with the longitude scale taken at each segment's mean
/// latitude.
/// </summary>
public static class TrackSimplifier
{
    private const double NmPerDegree = 60.0;

    public static IReadOnlyList<T> Simplify<T>(IReadOnlyList<T> points, Func<T, (double Lat, double Lon)> position,
        double toleranceNm, int maxPoints)
    {
        // With two or fewer points there is nothing to drop; a new list is still returned rather
        // than the caller's.
        if (points.Count <= 2)
        {
            return [.. points];
        }

        // The floor keeps the tolerance above zero, since a zero tolerance would stay zero under
        // the 1.5 growth and the loop could never end.
        var tolerance = Math.Max(toleranceNm, 0.000001);
        while (true)
        {
            var kept = Keep(points, position, tolerance);
            // A maxPoints below 2 counts as 2. The two ends are always kept, so once the tolerance
            // passes every distance the loop stops.
            if (kept.Count <= Math.Max(2, maxPoints))
            {
                return kept;
            }

            // Example: 0.01 nm grows to 0.015, then 0.0225, on each retry.
            tolerance *= 1.5;
        }
    }

    private static List<T> Keep<T>(IReadOnlyList<T> points, Func<T, (double Lat, double Lon)> position,
        double toleranceNm)
    {
        var keep = new bool[points.Count];
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int A, int B)>();
        stack.Push((0, points.Count - 1));

        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            // Neighbouring indices have no point between them to test.
            if (b - a < 2)
            {
                continue;
            }

            var start = position(points[a]);
            var end = position(points[b]);
            var worst = -1;
            var worstDistance = 0.0;
            for (var i = a + 1; i < b; i++)
            {
                var distance = DistanceToSegmentNm(position(points[i]), start, end);
                if (distance > worstDistance)
                {
                    worst = i;
                    worstDistance = distance;
                }
            }

            // A point is kept only when it lies strictly farther than the tolerance; points
            // exactly on the chord leave worst at −1 and are dropped.
            if (worst >= 0 && worstDistance > toleranceNm)
            {
                keep[worst] = true;
                stack.Push((a, worst));
                stack.Push((worst, b));
            }
        }

        var kept = new List<T>();
        for (var i = 0; i < points.Count; i++)
        {
            if (keep[i])
            {
                kept.Add(points[i]);
            }
        }

        return kept;
    }

    private static double DistanceToSegmentNm(
        (double Lat, double Lon) p, (double Lat, double Lon) a, (double Lat, double Lon) b)
    {
        // Longitude degrees shrink by the cosine of latitude; taking it at the segment's mean
        // latitude keeps east–west distances close to true for short segments.
        var cos = Math.Cos(((a.Lat + b.Lat) / 2) * Math.PI / 180);

        (double x, double y) ToNm((double Lat, double Lon) q)
        {
            var dLon = q.Lon - a.Lon;
            // Wraps the longitude difference into −180..180, so a crossing of the antimeridian
            // stays short: a at 179, q at −179 gives −358, which becomes +2.
            if (dLon > 180)
            {
                dLon -= 360;
            }

            if (dLon < -180)
            {
                dLon += 360;
            }

            return (dLon * cos * NmPerDegree, (q.Lat - a.Lat) * NmPerDegree);
        }

        var (ex, ey) = ToNm(b);
        var (px, py) = ToNm(p);
        var lengthSq = ex * ex + ey * ey;
        // t is the projection onto the segment, clamped to its ends. A zero-length segment gives t
        // = 0, the distance to a; for p (3, 4) against an end at (10, 0), t is 0.3 and the
        // distance is 4 nm.
        var t = lengthSq <= 0 ? 0 : Math.Clamp((px * ex + py * ey) / lengthSq, 0, 1);
        var dx = px - t * ex;
        var dy = py - t * ey;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
