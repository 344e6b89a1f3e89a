/*
 * Turns the globe's areas, aircraft pins and legs into flat vertex arrays for the graphics card,
 * with every position on the unit sphere. Fills builds area interiors: circles become fans round
 * the centre, and outlines are ear-clipped by Ears in a longitude/latitude plane. Every resulting
 * triangle is then split until its sides are short enough to follow the curve. Traffic makes one
 * heading-turned sprite per visible pin. Segments emits line pieces for legs, in several stacked
 * passes per style, and for area outlines, each piece carrying a running distance for dashing.
 * Interval places points along great-circle arcs, optionally lifted above the surface.
 */
namespace BelveRo.App.Controls.Gpu;

internal static class GlobeMarks
{
    /// <summary>Every area's fill, as triangles with its colour written in, premultiplied — a circle as a fan round its centre, an outline cut into ears.</summary>
    public static FillData[] Fills(IReadOnlyList<EarthArea> areas, bool night)
    {
        var corners = new List<FillData>();
        foreach (var area in areas ?? [])
        {
            var (colour, _, _, _, _) = Earth.AreaLook(area.Kind, night);
            // An area whose fill colour is zero adds no triangles here; Segments still draws its
            // outline.
            if (colour == 0)
            {
                continue;
            }

            // The colour is ARGB with alpha in the top byte, and each channel is scaled by alpha.
            // For example, 0x80FF0000 gives alpha 128/255 ≈ 0.50, red ≈ 0.50, and green and blue
            // 0.
            var alpha = (colour >> 24) / 255f;
            var r = (byte)(colour >> 16) / 255f * alpha; var g = (byte)(colour >> 8) / 255f * alpha; var blue = (byte)colour / 255f * alpha;
            // Every corner of the area carries the same premultiplied colour; the list holds three
            // corners per triangle, with no index buffer.
            void Corner(double[] x) => corners.Add(new FillData { X = (float)x[0], Y = (float)x[1], Z = (float)x[2], R = r, G = g, B = blue, A = alpha });

            // Cut until no side spans more than three degrees on the globe.
            void Triangle(double[] a, double[] b, double[] c, int depth)
            {
                // A triangle that is too long is split at its side midpoints into four, down to at
                // most six levels, so one input triangle yields at most 4096.
                if (depth < 6 && Math.Max(Angle(a, b), Math.Max(Angle(b, c), Angle(c, a))) > Math.PI / 60)
                {
                    // The midpoints are pushed back onto the sphere, so the smaller triangles
                    // follow the curve rather than the flat chord.
                    var ab = Mid(a, b); var bc = Mid(b, c); var ca = Mid(c, a);
                    Triangle(a, ab, ca, depth + 1); Triangle(ab, b, bc, depth + 1);
                    Triangle(ca, bc, c, depth + 1); Triangle(ab, bc, ca, depth + 1);
                    return;
                }
                Corner(a); Corner(b); Corner(c);
            }

            // A centre with a positive radius makes the area a circle, and its Outlines are then
            // ignored.
            if (area.Centre is { } centre && area.RadiusNm > 0)
            {
                var (cl, cg, pr) = EarthAreas.CircleOf(centre, area.RadiusNm);
                var middle = Earth.Unit(centre);
                var last = Earth.Unit(EarthAreas.CirclePoint(cl, cg, pr, 0, 96));
                // Each of the 96 steps joins the previous rim point, the new one and the centre
                // into one fan triangle.
                for (var step = 1; step <= 96; step++)
                {
                    var edge = Earth.Unit(EarthAreas.CirclePoint(cl, cg, pr, step, 96));
                    Triangle(middle, last, edge, 0);
                    last = edge;
                }
            }
            else foreach (var ring in area.Outlines ?? [])
                foreach (var (a, b, c) in Ears(ring))
                    Triangle(Earth.Unit(ring[a]), Earth.Unit(ring[b]), Earth.Unit(ring[c]), 0);
        }
        return [.. corners];
    }

    /// <summary>The angle between two points' unit mark on the globe, in radians.</summary>
    private static double Angle(double[] a, double[] b) => Math.Acos(Math.Clamp(a[0] * b[0] + a[1] * b[1] + a[2] * b[2], -1, 1));

    /// <summary>The point halfway between two unit points, on the globe's surface.</summary>
    private static double[] Mid(double[] a, double[] b)
    {
        // Normalising the sum of two unit vectors gives the direction halfway along the arc
        // between them.
        var x = a[0] + b[0]; var y = a[1] + b[1]; var z = a[2] + b[2];
        var length = Math.Sqrt(x * x + y * y + z * z);
        // Opposite points sum to nearly zero and have no single midpoint, so a is returned rather
        // than dividing by the tiny length.
        return length < 1e-12 ? a : [x / length, y / length, z / length];
    }

    /// <summary>The triangles ear-clipping cuts a ring into, as index trios — longitudes unwrapped round the first point, the ring taken counter-clockwise.</summary>
    internal static List<(int, int, int)> Ears(GeoPoint[] ring)
    {
        var count = ring.Length;
        // A ring that repeats its first point at the end is treated as open, so the repeat doesn't
        // count as a corner of its own.
        if (count > 1 && ring[0].Lat == ring[^1].Lat && ring[0].Lon == ring[^1].Lon)
        {
            count--;
        }
        var triangles = new List<(int, int, int)>();
        // With fewer than three distinct corners there is nothing to cut, and the list stays
        // empty.
        if (count < 3)
        {
            return triangles;
        }

        var x = new double[count]; var y = new double[count];
        for (var i = 0; i < count; i++)
        {
            // Each longitude is shifted to within 180 degrees of the first point's, so a ring
            // across the antimeridian stays in one piece. For example, with the first point at
            // 179, a point at -179 differs by -358, which becomes +2 and places it at 181.
            var lon = ring[i].Lon - ring[0].Lon;
            x[i] = ring[0].Lon + (lon > 180 ? lon - 360 : lon < -180 ? lon + 360 : lon);
            y[i] = ring[i].Lat;
        }

        // This shoelace sum is twice the signed area in this plane, and it is positive when the
        // ring runs counter-clockwise.
        var area = 0d;
        for (var i = 0; i < count; i++)
        {
            area += x[i] * y[(i + 1) % count] - x[(i + 1) % count] * y[i];
        }
        var order = new List<int>(count);
        for (var i = 0; i < count; i++)
        {
            // A clockwise ring is read backwards so clipping always sees counter-clockwise order;
            // the returned indices still point into the original ring.
            order.Add(area >= 0 ? i : count - 1 - i);
        }
        // Each pass clips at most one ear. The guard of four passes per corner bounds the loop,
        // and a pass that finds no ear ends it.
        for (var guard = 0; order.Count > 3 && guard < 4 * count; guard++)
        {
            var clipped = false;
            for (var at = 0; at < order.Count; at++)
            {
                var a = order[(at + order.Count - 1) % order.Count];
                var b = order[at];
                var c = order[(at + 1) % order.Count];
                // Corners that turn clockwise or are almost straight are skipped, because the
                // cross product of their two edges is then at or below 1e-12.
                if ((x[b] - x[a]) * (y[c] - y[b]) - (y[b] - y[a]) * (x[c] - x[b]) <= 1e-12)
                {
                    continue;
                }
                var holds = false;
                // The candidate is an ear only when no other remaining corner lies inside it.
                foreach (var p in order)
                {
                    if (p != a && p != b && p != c && Inside(p, a, b, c, x, y))
                    {
                        holds = true;
                        break;
                    }
                }
                if (!holds)
                {
                    triangles.Add((a, b, c));
                    order.RemoveAt(at);
                    clipped = true;
                    break;
                }
            }
            if (!clipped)
            {
                break;
            }
        }
        // The last three corners form the final triangle. If the loop stopped with more than
        // three, they add nothing.
        if (order.Count == 3)
        {
            triangles.Add((order[0], order[1], order[2]));
        }
        return triangles;
    }

    // Whether a point lies strictly inside the triangle, its corners taken counter-clockwise.
    private static bool Inside(int p, int a, int b, int c, double[] x, double[] y)
    {
        // Side is the cross product of edge u→v with u→p, and it is positive when p lies left of
        // the edge. Being left of all three counter-clockwise edges means inside, so a point lying
        // on an edge doesn't count as inside.
        double Side(int u, int v) => (x[v] - x[u]) * (y[p] - y[u]) - (y[v] - y[u]) * (x[p] - x[u]);
        return Side(a, b) > 0 && Side(b, c) > 0 && Side(c, a) > 0;
    }

    /// <summary>Each pin on the card as a sprite, turned to its heading.</summary>
    public static SpriteData[] Traffic(IReadOnlyList<EarthPin> pins, bool night)
    {
        var sprites = new List<SpriteData>();
        foreach (var pin in pins)
        {
            // Pins that EarthMarks.OnCard rejects get no sprite.
            if (!EarthMarks.OnCard(pin))
            {
                continue;
            }

            var tone = Earth.TrafficTone(pin.Kind, night);
            var unit = Earth.Unit(pin.At);
            // The colour is not premultiplied and alpha is always 1. Grow carries the heading in
            // radians, so 90 degrees gives π/2. Kind is 2 at night and 3 by day.
            sprites.Add(new SpriteData
            {
                X = (float)unit[0], Y = (float)unit[1], Z = (float)unit[2],
                Ry = 0.36f, Grow = (float)(pin.Heading * Math.PI / 180),
                R = (tone >> 16 & 0xFF) / 255f, G = (tone >> 8 & 0xFF) / 255f, B = (tone & 0xFF) / 255f, A = 1,
                Kind = (uint)(night ? 2 : 3),
            });
        }
        return [.. sprites];
    }

    public static SegmentData[] Segments(IReadOnlyList<EarthLeg> legs, IReadOnlyList<EarthArea> areas, bool night)
    {
        // The number of pieces per leg grows with the arc: three per degree of Earth.Degrees,
        // rounded up and kept between 1 and 80. A 10.2 degree leg gets 31 pieces, and a 40 degree
        // leg gets 80.
        int Steps(EarthLeg leg) => Math.Clamp((int)Math.Ceiling(Earth.Degrees(leg.From, leg.To) * 3), 1, 80);
        var list = new List<SegmentData>();
        // Route legs go in first, each as three passes from a wide soft band to a narrow opaque
        // core. Flown legs follow as an outline and a core, so both kinds come before every other
        // kind in the list.
        foreach (var leg in legs.Where(l => l.Kind == EarthLegKind.Route))
        {
            Route(leg, Steps(leg), 0, (uint)(night ? 0x38F5C46C : 0x59FFD88E), 14, soft: true);
            Route(leg, Steps(leg), 0, (uint)(night ? 0x59F5C46C : 0x59FFD88E), 4.5);
            Route(leg, Steps(leg), 0, (uint)(night ? 0xFFF3C97B : 0xFFB77A14), 2.2);
        }
        foreach (var leg in legs.Where(l => l.Kind == EarthLegKind.Flown))
        {
            Route(leg, Steps(leg), 0, (uint)(night ? 0x99000000 : 0x8CFFFFFF), 4.6);
            Route(leg, Steps(leg), 0, (uint)(night ? 0xFFEAF2FF : 0xFF1D3048), 2.4);
        }
        // The remaining kinds follow in the order given, each with a fixed piece count and a small
        // lift off the surface.
        foreach (var leg in legs)
        {
            switch (leg.Kind)
            {
                case EarthLegKind.Gold:
                    // Gold starts with a soft band lying on the surface, then adds three lifted
                    // passes along the same arc.
                    Route(leg, 80, 0, (uint)(night ? 0x80000000 : 0x40000000), 6, soft: true);
                    Route(leg, 80, 0.0016, (uint)(night ? 0x38F5C46C : 0x59FFD88E), 16, soft: true);
                    Route(leg, 80, 0.0016, (uint)(night ? 0x66F5C46C : 0x66FFD88E), 5);
                    Route(leg, 80, 0.0016, (uint)(night ? 0xFFF3C97B : 0xFFB77A14), 2.6);
                    break;
                case EarthLegKind.Empty:
                    // Empty is dashed with on and off lengths of 4.8 each, while the default case
                    // uses short dashes of 1.3 with gaps of 6.
                    Route(leg, 50, 0.0008, (uint)(night ? 0xB3A9B8CF : 0xB33C5677), 1.6, dashOn: 4.8, dashOff: 4.8);
                    break;
                case EarthLegKind.Pick:
                    Route(leg, 50, 0.0012, (uint)(night ? 0xE6F3C97B : 0xE6A86D0E), 2);
                    break;
                case EarthLegKind.Route:
                case EarthLegKind.Flown:
                    break; // drawn above
                default:
                    Route(leg, 60, 0.0008, (uint)(night ? 0x61E7D3A8 : 0x735A4A2A), 1.3, dashOn: 1.3, dashOff: 6);
                    break;
            }
        }
        // Each area's outline, in its stroke colour, premultiplied.
        foreach (var area in areas ?? [])
        {
            // Only the stroke colour, width and dash lengths are used here; the fill colour is
            // used only by Fills.
            var (_, stroke, width, dashOn, dashOff) = Earth.AreaLook(area.Kind, night);
            var tone = (uint)stroke;
            var alpha = (float)(tone >> 24) / 255;
            var (cr, cg, cb) = ((float)(tone >> 16 & 0xFF) / 255 * alpha, (float)(tone >> 8 & 0xFF) / 255 * alpha, (float)(tone & 0xFF) / 255 * alpha);
            // A circle area is drawn as one ring of 96 points from EarthAreas.Circle; otherwise
            // every outline ring is drawn.
            var rings = area.Centre is { } centre && area.RadiusNm > 0
                ? new[] { EarthAreas.Circle(centre, area.RadiusNm, 96) }
                : area.Outlines ?? [];
            foreach (var ring in rings)
            {
                // along restarts at zero for each ring and grows by each chord's straight length,
                // so the dash pattern runs on unbroken across the pieces of one ring.
                double along = 0;
                // Consecutive points are joined, and the last point joins the first only when the
                // ring repeats it at the end.
                for (var p = 0; p + 1 < ring.Length; p++)
                {
                    var a = Earth.Unit(ring[p]);
                    var b = Earth.Unit(ring[p + 1]);
                    list.Add(new SegmentData
                    {
                        Ax = (float)a[0], Ay = (float)a[1], Az = (float)a[2],
                        Bx = (float)b[0], By = (float)b[1], Bz = (float)b[2],
                        Width = (float)width, R = cr, G = cg, B = cb, A = alpha,
                        Along = (float)along, DashOn = (float)dashOn, DashOff = (float)dashOff,
                    });
                    along += Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2) + Math.Pow(b[2] - a[2], 2));
                }
            }
        }
        return [.. list];

        // Route appends to list. steps sets how finely the arc is cut, lift raises its middle, and
        // soft, dashOn and dashOff are copied onto every piece.
        void Route(EarthLeg leg, int steps, double lift, uint argb, double width, bool soft = false, double dashOn = 0, double dashOff = 0)
        {
            var a0 = Earth.Unit(leg.From);
            var b0 = Earth.Unit(leg.To);
            // om is the arc angle between the two ends, clamped as in Angle, and Interval needs it
            // for every point.
            var om = Math.Acos(Math.Clamp(a0[0] * b0[0] + a0[1] * b0[1] + a0[2] * b0[2], -1, 1));
            // Premultiplied by the colour's own alpha.
            var (a, r0, r1, r2) = ((float)(argb >> 24) / 255, (float)(argb >> 16 & 0xFF) / 255, (float)(argb >> 8 & 0xFF) / 255, (float)(argb & 0xFF) / 255);
            // Each colour channel is scaled by the colour's alpha, in the same way as the area
            // fills.
            var (rr, gg, bb) = (r0 * a, r1 * a, r2 * a);
            var length = 0d;
            // Points run from t = 0 to t = 1 in equal steps, and each piece starts where the last
            // one ended, so the arc has no gaps.
            var last = Interval(0, a0, b0, om, lift);
            for (var i = 1; i <= steps; i++)
            {
                var next = Interval((double)i / steps, a0, b0, om, lift);
                list.Add(new SegmentData
                {
                    Ax = (float)last[0], Ay = (float)last[1], Az = (float)last[2],
                    Bx = (float)next[0], By = (float)next[1], Bz = (float)next[2],
                    Width = (float)width, R = rr, G = gg, B = bb, A = a, Soft = soft ? 1 : 0,
                    Along = (float)length, DashOn = (float)dashOn, DashOff = (float)dashOff,
                });
                // The straight length of the piece just added, summed into the next piece's Along.
                length += Math.Sqrt(Math.Pow(next[0] - last[0], 2) + Math.Pow(next[1] - last[1], 2) + Math.Pow(next[2] - last[2], 2));
                last = next;
            }
        }
    }

    // A point along the great-circle arc between two unit points, lifted off the globe by its share of the lift; the start point when the two coincide.
    private static double[] Interval(double t, double[] a, double[] b, double om, double lift)
    {
        // Ends closer than 1e-9 radians would divide by a near-zero sine below.
        if (om < 1e-9)
        {
            return a;
        }
        // These are spherical interpolation weights: 1 and 0 at t = 0, 0 and 1 at t = 1. In
        // between, the point stays at unit distance and moves through even angles.
        var sx = Math.Sin((1 - t) * om) / Math.Sin(om);
        var sy = Math.Sin(t * om) / Math.Sin(om);
        // The lift follows half a sine wave, zero at both ends and full at the middle. For
        // example, a lift of 0.0016 puts t = 0.5 at radius 1.0016.
        var height = 1 + lift * Math.Sin(Math.PI * t);
        return [(a[0] * sx + b[0] * sy) * height, (a[1] * sx + b[1] * sy) * height, (a[2] * sx + b[2] * sy) * height];
    }
}
