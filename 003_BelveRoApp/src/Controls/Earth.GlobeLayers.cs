/*
 * Renders the layers of a globe view: land rings clipped to the visible cap of the sphere, a
 * latitude and longitude grid, city light specks rasterised into a bitmap, cloud puffs, shaded
 * areas, flight legs and the colours of traffic pins. Land and grid are added to StreamGeometry
 * figures, and lights and clouds go into bitmaps with their screen rectangles. Areas and legs are
 * stroked directly into a DrawingContext, some with a second pass into a bloom layer. Every
 * projection goes through the Camera, and a point it cannot place is skipped or ends the current
 * run. The light pass reuses two static buffers between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelveRo.App.Controls
{
    public static partial class Earth
    {
        /// <summary>
        /// Adds one land ring to ctx as zero or more closed figures clipped to the visible cap.
        /// samples and pts are caller-owned scratch lists that are cleared here. box is widened by
        /// every densified point the camera can place, but it is written back only when the ring
        /// yields at least three samples.
        /// </summary>
        private static void LandRing(
            StreamGeometryContext ctx, Camera cam, GeoPoint[] ring,
            List<V3> samples, List<Point> pts, ref Rect box)
        {
            var b = box;
            samples.Clear();
            for (int i = 0; i < ring.Length; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Length];
                // Densifies each edge to steps of at most 0.25 degrees. For example, an edge one
                // degree north with no change in longitude gives four steps, at 0, .25, .5 and .75
                // of the way. The end point is added as the start of the next edge.
                int steps = Math.Max(1, (int)Math.Ceiling(
                    Math.Sqrt(Math.Pow(q.Lat - p.Lat, 2) + Math.Pow(Wrap(q.Lon - p.Lon), 2)) / 0.25));
                for (int k = 0; k < steps; k++)
                {
                    var a = new GeoPoint(p.Lat + (q.Lat - p.Lat) * k / steps,
                                         p.Lon + Wrap(q.Lon - p.Lon) * k / steps);
                    samples.Add(Vec(a));
                    // Only points that OnOrBefore returns grow the bounding box.
                    if (cam.OnOrBefore(a) is { } at) b.Union(at);
                }
            }
            int m = samples.Count;
            // Fewer than three samples cannot enclose anything, so nothing is drawn and box keeps
            // its old value.
            if (m < 3) return;

            var nadir = cam.Nadir;
            // The visible cap, a hair inside the horizon.
            double reach = cam.Rho * 0.9995;
            // A unit vector lies in the cap exactly when its dot product with nadir exceeds
            // cosReach. For example, if Rho were π/2 then cosReach would be about 0.0008, so
            // points on the horizon itself are left out.
            double cosReach = Math.Cos(reach), sinReach = Math.Sin(reach);
            // e1 and e2 form a basis of the plane at right angles to nadir. The z axis is crossed
            // unless nadir lies close to it, where that cross product would be near zero. Turn
            // measures a point's angle around nadir in this basis.
            var e1 = Norm(Math.Abs(nadir.Z) < 0.9 ? Cross(nadir, new V3(0, 0, 1)) : Cross(nadir, new V3(1, 0, 0)));
            var e2 = Cross(nadir, e1);

            // Winding — shoelace in lon so a ring that crosses the antimeridian
            // (Fiji, Chukotka) isn't read as a globe-spanning rectangle
            double area = 0;
            { double prev = ring[0].Lon;
              for (int i = 0; i < ring.Length; i++)
              {
                  var pa = ring[i]; var pb = ring[(i + 1) % ring.Length];
                  // prev holds an unwrapped running longitude, so each step adds the wrapped
                  // difference rather than jumping by 360 degrees.
                  double w = prev + Wrap(pb.Lon - pa.Lon);
                  area += prev * pb.Lat - w * pa.Lat;
                  prev = w;
              } }
            // sign gives the ring's winding. Arc walks the rim in this direction and the stitching
            // below measures gaps with it, so the rim pieces turn the same way as the ring.
            double sign = area > 0 ? 1 : -1;

            bool Seen(in V3 v) => Dot(v, nadir) > cosReach;
            double Turn(in V3 v) => Math.Atan2(Dot(v, e2), Dot(v, e1));
            void Put(in V3 v) => pts.Add(cam.OnOrBeforeOrFar(v));

            // Where a segment crosses the cap's rim.
            V3 Crossing(in V3 from, in V3 to)
            {
                double ds = Dot(from, nadir), de = Dot(to, nadir);
                // Finds the fraction along the chord where the dot with nadir reaches cosReach,
                // then pushes that point back to unit length. For example, ds = -0.1, de = 0.3 and
                // cosReach = 0 give 0.25. Equal dots fall back to the midpoint, and the clamp
                // keeps the point on the segment.
                double sp = Math.Abs(de - ds) < 1e-12 ? 0.5 : (cosReach - ds) / (de - ds);
                return Norm(Add(from, Mul(Sub(to, from), Math.Clamp(sp, 0, 1))));
            }

            // Along the cap's rim.
            void Arc(double from, double span)
            {
                // Two-degree steps that exclude both ends, so a span of two degrees or less adds
                // no points. The ends come from the crossing points of the runs themselves.
                const double step = 2 * Math.PI / 180;
                for (double a = step; a < span; a += step)
                {
                    double ca = Math.Cos(from + sign * a), sa = Math.Sin(from + sign * a);
                    // Each point is nadir·cos(reach) plus a unit direction in the e1–e2 plane
                    // scaled by sin(reach), which places it on the rim circle.
                    Put(Add(Mul(nadir, cosReach), Mul(Add(Mul(e1, ca), Mul(e2, sa)), sinReach)));
                }
            }

            void Figure()
            {
                // A filled figure needs at least three points. The figure is closed and filled.
                if (pts.Count < 3) return;
                ctx.BeginFigure(pts[0], true, true);
                ctx.PolyLineTo(Rest(pts), true, true);
            }

            // The rim begins at the first sample that crossed in from the far side.
            pts.Clear();
            int start = -1;
            // Starting at an entering sample means the walk below meets an entry before any
            // visible sample, so open is always set before it is used.
            for (int i = 0; i < m; i++)
                if (!Seen(samples[(i + m - 1) % m]) && Seen(samples[i])) { start = i; break; }

            if (start < 0)
            {
                // No sample crossed the rim: the ring is wholly visible, or
                // wholly hidden — and then it may still enclose the whole cap.
                if (Seen(samples[0]))
                {
                    foreach (var v in samples) Put(v);
                    Figure();
                    box = b;
                    return;
                }

                // The ring is wholly hidden, so this sums the turning of its samples around nadir,
                // with each step folded into the range ±π. The rounded result is the number of
                // times the ring winds around the view centre.
                double swept = 0;
                for (int i = 0; i < m; i++)
                {
                    double d = Turn(samples[(i + 1) % m]) - Turn(samples[i]);
                    swept += d > Math.PI ? d - 2 * Math.PI : d < -Math.PI ? d + 2 * Math.PI : d;
                }
                // If the ring winds around nadir in the same direction as its own orientation, the
                // hidden land surrounds the whole visible cap, and the entire rim is drawn as one
                // figure.
                if (Math.Round(swept / (2 * Math.PI)) * sign > 0)
                {
                    Arc(0, 2 * Math.PI);
                    Figure();
                }
                box = b;
                return;
            }

            // Each cut is one visible run: its rim angle on entry, its rim angle on exit, and its
            // points, which begin and end with the rim crossings.
            var cuts = new List<(double entry, double exit, List<V3> inside)>();
            List<V3>? open = null;
            for (int off = 0; off < m; off++)
            {
                int i = (start + off) % m;
                var far = samples[(i + m - 1) % m];
                var near = samples[i];
                var after = samples[(i + 1) % m];
                bool preF = Seen(far), preN = Seen(near), preA = Seen(after);
                if (!preN) continue;
                // A hidden predecessor means the run starts here, so it opens with the crossing
                // point on the rim.
                if (!preF) open = new List<V3> { Crossing(far, near) };
                open!.Add(near);
                // A hidden successor ends the run. The run is stored with the angles of its first
                // and last points.
                if (!preA)
                {
                    var last = Crossing(near, after);
                    open.Add(last);
                    cuts.Add((Turn(open[0]), Turn(last), open));
                    open = null;
                }
            }

            var used = new bool[cuts.Count];
            for (int s = 0; s < cuts.Count; s++)
            {
                if (used[s]) continue;
                pts.Clear();
                int cur = s;
                for (; ; )
                {
                    used[cur] = true;
                    foreach (var p in cuts[cur].inside) Put(p);
                    int next = -1; double best = double.MaxValue;
                    for (int i = 0; i < cuts.Count; i++)
                    {
                        // This is the rim distance from the current exit forward to each entry in
                        // the direction of sign, reduced to [0, 2π). For example, with sign 1 and
                        // an exit at 0.5, entries at 1.0 and 2.0 give gaps of 0.5 and 1.5, so the
                        // first is chosen. The current cut is also a candidate, so a lone run
                        // closes through the rim back to its own entry.
                        double at = ((cuts[i].entry - cuts[cur].exit) * sign % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                        // A zero gap is raised to 1e-9, which still lets it win as the nearest.
                        if (at < 1e-9) at = 1e-9;
                        if (at < best) { best = at; next = i; }
                    }
                    Arc(cuts[cur].exit, best);
                    // The loop stops when it returns to the cut it started from, or reaches one
                    // already placed in another figure.
                    if (next == s || used[next]) break;
                    cur = next;
                }
                Figure();
            }
            box = b;
        }

        // ─── The graticule ─────────────────────────────────────────────────
        private static StreamGeometry? Graticule(Camera cam, Rect box)
        {
            // Builds the grid of meridians every five degrees, sampled each degree from 80°S to
            // 80°N, and parallels every five degrees from 75°S to 75°N, sampled each degree of
            // longitude. It returns null when no piece was added.
            var g = new StreamGeometry();
            bool any = false;
            var pts = Points();
            using (var ctx = g.Open())
            {
                void Along(GeoPoint p)
                {
                    // A point the camera cannot place ends the current polyline, so lines break at
                    // the horizon instead of joining across it.
                    if (cam.At(p) is { } v) pts.Add(v);
                    else End();
                }
                // Cut reports whether it added anything to ctx, and any collects those results.
                // pts is cleared in either case, ready for the next run.
                void End() { if (pts.Count > 1) any |= Cut(ctx, pts, box, 0, false); pts.Clear(); }
                for (int lon = -180; lon < 180; lon += 5)
                {
                    for (int lat = -80; lat <= 80; lat++) Along(new GeoPoint(lat, lon));
                    End();
                }
                for (int lat = -75; lat <= 75; lat += 5)
                {
                    for (int lon = -180; lon <= 180; lon++) Along(new GeoPoint(lat, lon));
                    End();
                }
            }
            if (!any) return null;
            g.Freeze();
            return g;
        }

        // ─── City light ─────────────────────────────────────────────────────
        private static (BitmapSource? dots, Rect box) Lights(
            Camera cam, GeoPoint target, Size size, double scale, Soft? haze, Soft? cores, Func<GeoPoint, double>? lit = null,
            AreaIndex? areas = null)
        {
            // Constant seed. The unlit branch below spends draws to keep this one sequence aligned
            // across cities.
            var rng = new Rng(7);
            // coverage has one flag per area. It is read only when areas is non-null, and then it
            // is non-null too.
            bool[]? coverage = areas?.LitBy(LightsData.Value);

            // Every speck is rasterised into one reusable coverage buffer; only
            // the touched rectangle is copied out as a bitmap.
            int fieldWidth = (int)Math.Ceiling(size.Width * scale);
            int fieldHeight = (int)Math.Ceiling(size.Height * scale);
            // _lightBuffer is shared between calls and only ever grows. It stays all zero between
            // calls because every cell that gets plotted lies inside the touched rectangle, and
            // that rectangle is zeroed as it is copied out.
            var field = _lightBuffer;
            if (field == null || field.Length < fieldWidth * fieldHeight)
                field = _lightBuffer = new float[fieldWidth * fieldHeight];
            var dots = field;
            int x0 = fieldWidth, y0 = fieldHeight, x1 = -1, y1 = -1;
            // Plot adds an anti-aliased disc in device pixels. Coverage is radius + 0.5 minus the
            // distance, clamped to [0, 1]. For example, radius 1 at distance 1.2 gives 0.3. Values
            // add up across specks, and the disc's box is merged into x0..x1 and y0..y1.
            void Plot(double x, double y, double radius, double strength)
            {
                x = x * scale;
                y = y * scale;
                // Radius is at least half a device pixel, so tiny specks still reach a full pixel
                // at their centre.
                radius = Math.Max(0.5, radius * scale);
                int pad = (int)Math.Ceiling(radius + 0.5);
                int cx = (int)Math.Round(x), cy = (int)Math.Round(y);
                int ix0 = cx - pad, ix1 = cx + pad, iy0 = cy - pad, iy1 = cy + pad;
                if (ix0 < 0) ix0 = 0;
                if (ix1 >= fieldWidth) ix1 = fieldWidth - 1;
                if (iy0 < 0) iy0 = 0;
                if (iy1 >= fieldHeight) iy1 = fieldHeight - 1;
                // Skips a disc that lies wholly outside the field, so it does not enlarge the
                // touched rectangle.
                if (ix0 > ix1 || iy0 > iy1) return;
                for (int py = iy0; py <= iy1; py++)
                {
                    int row = py * fieldWidth;
                    for (int px = ix0; px <= ix1; px++)
                    {
                        double dd = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                        double cov = Math.Clamp(radius + 0.5 - dd, 0, 1);
                        if (cov > 0) dots[row + px] += (float)(cov * strength);
                    }
                }
                int px0 = Math.Min(x0, ix0), px1 = Math.Max(x1, ix1);
                int py0 = Math.Min(y0, iy0), py1 = Math.Max(y1, iy1);
                x0 = px0; x1 = px1; y0 = py0; y1 = py1;
            }
            try
            {
                var data = LightsData.Value;
                for (int idx = 0; idx < data.Length; idx++)
                {
                    var s = data[idx];
                    var pt = s.Item1; double pop = s.Item2;
                    if (!Near(pt, target, 28)) continue;
                    if (cam.At(pt) is not { } p) continue;
                    // Keeps a margin of 20 above and 40 to the left, and PinReach to the right and
                    // below.
                    if (p.Y < -20 || p.Y > size.Height + PinReach ||
                        p.X < -40 || p.X > size.Width + PinReach) continue;
                    double l = lit != null ? lit(pt) : 1;
                    if (pop <= 0)
                    {
                        // no population — one faint dot
                        double a = .15 + rng.Next() * .3;
                        if (l > 0) Plot(p.X, p.Y, .7, a * l);
                        continue;
                    }
                    double n = cam.Nearness(pt);
                    // tier grows with the log of population, with a floor at 20,000. For example,
                    // 1,000,000 gives tier 1.8, a spread of 17.4·n and 138 specks, while the floor
                    // gives tier about 0.1 and 8 specks. Above tier 1.4, about 400,000 people, a
                    // bright core is added.
                    double tier = (Math.Log10(Math.Max(pop, 2e4)) - 4.2) * 1;
                    double bset   = (3 + tier * 8) * n;
                    int    specks  = (int)Math.Round(8 + tier * tier * 40);

                    int? areaId = areas?.AreaOfLight(idx, pt);
                    if (l <= 0)
                    {
                        // Unlit: a city outside any area still spends its draws,
                        // so the cities after it keep theirs.
                        if (areaId == null) for (int k = 0; k < specks * 4; k++) rng.Next();
                        continue;
                    }

                    if (areaId is { } ai)
                    {
                        haze?.Dc.DrawEllipse(Faint(0xFFB15C, Math.Min(.22, .04 + tier * .06) * .8 * l),
                            null, p, bset * 1.1, bset * .6);
                        // A city inside an area scatters its specks over the
                        // area's own points.
                        var decoRng = new Rng((uint)(idx * unchecked((int)0x85EBCA77) + 9));
                        foreach (var arm in areas!.CityPoints(idx, ai, (int)(specks * 1.6)))
                        {
                            double u = decoRng.Next(), v = decoRng.Next();
                            if (cam.At(arm) is { } q)
                                Plot(q.X, q.Y, .35 + u * .6 * n, (.3 + v * .7) * l);
                        }
                        if (tier > 1.4) cores?.Dc.DrawEllipse(
                            Faint(0xFFF3DC, .6 * l), null, p, bset * .32, bset * .18);
                        continue;
                    }

                    haze?.Dc.DrawEllipse(
                        Faint(0xFFB15C, Math.Min(.32, .06 + tier * .1) * .85 * l),
                        null, p, bset * 1.5, bset * .8);
                    for (int k = 0; k < specks; k++)
                    {
                        // A Box–Muller radius gives a Gaussian spread around the city. The 1e-9
                        // keeps the log away from zero, and scaling the y offset by .55 flattens
                        // the cluster.
                        double r2 = bset * Math.Sqrt(-2 * Math.Log(rng.Next() + 1e-9)) * .55;
                        double th2 = rng.Next() * 2 * Math.PI;
                        Plot(p.X + r2 * Math.Cos(th2), p.Y + r2 * Math.Sin(th2) * .55,
                            .35 + rng.Next() * .6 * n, (.3 + rng.Next() * .7) * l);
                    }
                    if (tier > 1.4) cores?.Dc.DrawEllipse(Faint(0xFFF3DC, .7 * l), null, p, bset * .32, bset * .18);
                }
                // Areas that no light covered get faint specks on their own dim points. Their
                // anchor is the area's first ring point.
                if (areas != null)
                    for (int ai = 0; ai < areas.Count; ai++)
                    {
                        var anchor = areas.Ring(ai)[0];
                        if (coverage![ai] || !Near(anchor, target, 28)) continue;
                        if (cam.At(anchor) is not { } p ||
                            p.Y < -40 || p.Y > size.Height + PinReach ||
                            p.X < -40 || p.X > size.Width + PinReach)
                            continue;
                        var adecoRng = new Rng((uint)(ai * unchecked((int)0x85EBCA77) + 7));
                        foreach (var arm in areas.DimPoints(ai))
                        {
                            double u = adecoRng.Next();
                            if (cam.At(arm) is not { } q) continue;
                            double stageBinding = lit != null ? lit(arm) : 1;
                            if (stageBinding > 0)
                                Plot(q.X, q.Y, .35, (.15 + u * .3) * stageBinding);
                        }
                    }
                // If nothing was plotted, the rectangle is still inverted and there is no bitmap.
                if (x1 < x0) return (NoDots, Rect.Empty);

                int w = x1 - x0 + 1, h = y1 - y0 + 1;
                var pxs = _pixelBuffer;
                if (pxs == null || pxs.Length < w * h * 4)
                    pxs = _pixelBuffer = new byte[Math.Max(w * h, fieldWidth * fieldHeight) * 4];
                var px = pxs;
                for (int iy = y0; iy <= y1; iy++)
                {
                    int i = iy * fieldWidth;
                    int o = (iy - y0) * w * 4;
                    for (int ix = x0; ix <= x1; ix++)
                    {
                        // Overlapping specks saturate at full coverage. Each cell is zeroed as it
                        // is read, which keeps the shared buffer clean for the next call.
                        float cov = Math.Min(1f, dots[i + ix]);
                        dots[i + ix] = 0f;
                        // Premultiplied pixels — what WriteableBitmap(Pbgra32) stores,
                        // and what the GPU expects: colour is already coverage-scaled.
                        if (cov <= 0) { px[o] = px[o + 1] = px[o + 2] = px[o + 3] = 0; }
                        else
                        {
                            px[o]     = (byte)(0xA3f * cov);
                            px[o + 1] = (byte)(0xD9f * cov);
                            px[o + 2] = (byte)(0xFFf * cov);
                            px[o + 3] = (byte)(0xFFf * cov);
                        }
                        o += 4;
                    }
                }
                // A DPI of 96·scale makes the bitmap's logical size w/scale by h/scale, which
                // matches the returned rectangle.
                var bmp = BitmapSource.Create(w, h, 96 * scale, 96 * scale,
                    PixelFormats.Pbgra32, null, px, w * 4);
                bmp.Freeze();
                return (bmp, new Rect(x0 / scale, y0 / scale, w / scale, h / scale));
            }
            catch
            {
                // An exception can leave cells non-zero, so the shared buffer is dropped rather
                // than reused.
                _lightBuffer = null;
                throw;
            }
        }

        // ─── The weather ───────────────────────────────────────────────────
        // Soft cloud puffs scattered around the target.
        private static BitmapSource? Clouds(Camera cam, GeoPoint target, Size size,
            Func<GeoPoint, double>? share = null)
        {
            // Scatters 30 puffs with centres from 14° south to 10° north of the target and from
            // 26° west of it up to the target's longitude. Each puff is a string of 6 to 19 cells
            // spaced .35° eastward with jitter, sized by nearness capped at 2, and faded by share.
            var rng = new Rng(11);
            using var soft = new Soft(size, .125);
            var dc = soft.Dc;
            for (int puff = 0; puff < 30; puff++)
            {
                double cLat = target.Lat - 14 + rng.Next() * 24;
                double cLon = target.Lon - 26 + rng.Next() * 26;
                int cells = 6 + (int)(rng.Next() * 14);
                for (int c = 0; c < cells; c++)
                {
                    var pt = new GeoPoint(cLat + (rng.Next() - .5) * .8,
                                          cLon + c * .35 + (rng.Next() - .5) * .3);
                    if (cam.At(pt) is not { } p) continue;
                    if (p.Y < 0 || p.Y > size.Height) continue;
                    double n = Math.Min(2, cam.Nearness(pt));
                    double w = (6 + rng.Next() * 16) * n;
                    double shade = .1 + rng.Next() * .2;
                    double h = w * (.3 + rng.Next() * .15);
                    double se = share != null ? share(pt) : 1;
                    if (se > 0) dc.DrawEllipse(Faint(0xFFFFFF, shade * se), null, p, w * 1.3, h);
                }
            }
            return soft.Render();
        }

        // ─── Areas ─────────────────────────────────────────────────────────
        internal static (long fill, long stroke, double width, double on, double off) AreaLook(string kind, bool night)
        {
            // Returns fill, stroke, width and dash lengths on and off per area kind, with separate
            // day and night constants for some kinds. A fill of 0 means no fill, and Areas relies
            // on that. A dash of zero means a solid line.
            switch (kind)
            {
                case "chosen":
                    return (night ? 0x1AF3C97BL : 0x1AA86D0EL, (long)(night ? 0xE6F3C97Bul : 0xE6A86D0Eul), 1.8, 0, 0);
                case "closed":
                    return (0x33E05A4FL, 0xE6E05A4FL, 1.6, 0, 0);
                case "minimums":
                    return (0x26E3A93BL, 0xCCE3A93BL, 1.4, 0, 0);
                case "crowd":
                    return (0x1FB57BE0L, 0xCCB57BE0L, 1.4, 0, 0);
                case "busy4":
                    return (0x40F3C97BL, 0x80F3C97BL, 1, 0, 0);
                case "busy3":
                    return (0x26F3C97BL, 0x66F3C97BL, 1, 0, 0);
                case "busy2":
                    return (0x0DFFFFFFL, 0x40FFFFFFL, 1, 0, 0);
                case "busy1":
                case "busy0":
                    return (0x1A8090A0L, 0x408090A0L, 1, 0, 0);
                case "region":
                    // Region outlines are dashed 4 on and 3 off unless SolidRingsForTests is set.
                    return (0, night ? 0x669FC4FFL : 0x802B4566L, 1, SolidRingsForTests ? 0 :  4, SolidRingsForTests ? 0 :  3);
                default:
                    return (night ? 0x0F9FC4FFL : 0x0F2B4566L, night ? 0x599FC4FFL : 0x662B4566L, 1, 0, 0);
            }
        }

        private static void Areas(
            DrawingContext dc, Camera cam,
            IReadOnlyList<EarthArea>? areas, bool night, Rect box)
        {
            if (areas == null) return;
            var pts = Points();
            foreach (var a in areas)
            {
                var (fill, stroke, width, on, off) = AreaLook(a.Kind, night);
                var pen = Stroke(stroke, width, on, off);   // one pen per area
                var brush = fill == 0 ? null : Solid(fill);  // regions paint no skin
                // Appends projected points. A point the camera cannot place flushes the run
                // gathered so far and starts a new one.
                void Take(GeoPoint q)
                {
                    if (cam.At(q) is { } v)
                    {
                        pts.Add(v);
                        return;
                    }

                    if (pts.Count > 1)
                    {
                        Draw();
                        pts.Clear();
                    }
                }

                void Draw()
                {
                    if (pts.Count < 2) return;
                    if (brush == null)
                    {
                        // Unfilled outlines go through Cut, which is given the dash period times
                        // the pen width.
                        var cut = Cut(pts, box, (on + off) * width);
                        if (cut != null) dc.DrawGeometry(null, pen, cut);
                    }
                    else dc.DrawGeometry(brush, pen, Line(pts, true));
                }

                if (a.Centre is { } c)
                {
                    if (a.RadiusNm > 0)
                    {
                        var (clat1, clon1, brg) = EarthAreas.CircleOf(c, a.RadiusNm);
                        pts.Clear();
                        // Uses 97 points, from 0 to 96 out of 96, so the last point repeats the
                        // first and closes the circle.
                        for (int i = 0; i <= 96; i++) Take(EarthAreas.CirclePoint(clat1, clon1, brg, i, 96));
                        Draw();
                        continue;
                    }
                }
                // A centre with a radius of zero or less falls through to the outlines. A null
                // Outlines draws nothing.
                foreach (var ring in a.Outlines ?? Array.Empty<GeoPoint[]>())
                {
                    pts.Clear();
                    foreach (var p in ring) Take(p);
                    Draw();
                }
            }
        }

        // ─── The legs: route under flown ───────────────────────────────────
        private static void Legs(
            DrawingContext dc, Soft? bloom, Camera cam,
            IEnumerable<EarthLeg> legs, bool night, Rect box)
        {
            // One enumeration: the legs are read once per chain and again below.
            var arr = legs as IReadOnlyList<EarthLeg>
                   ?? new List<EarthLeg>(legs);

            // The chains are one geometry per kind.
            var route = Path(cam, arr, EarthLegKind.Route);
            // The route is drawn as three strokes: a wide glow into bloom, a halo of width
            // StatesFrom, and a 2.2 core.
            if (route != null)
            {
                bloom?.Dc.DrawGeometry(null, Stroke(night ? 0x38F5C46C : 0x59FFD88E, 8, 0, 0), route);
                dc.DrawGeometry(null, Stroke(night ? 0x59F5C46C : 0x59FFD88E, StatesFrom, 0, 0), route);
                dc.DrawGeometry(null, Stroke(night ? 0xFFF3C97Bu : 0xFFB77A14u, 2.2, 0, 0), route);
            }

            // Flown legs are drawn after the route, so they sit on top of it as a 4.6 outline
            // under a 2.4 core.
            var flown = Path(cam, arr, EarthLegKind.Flown);
            if (flown != null)
            {
                dc.DrawGeometry(null, Stroke(night ? 0x99000000u : 0x8CFFFFFFu, 4.6, 0, 0), flown);
                dc.DrawGeometry(null, Stroke(night ? 0xFFEAF2FFu : 0xFF1D3048u, 2.4, 0, 0), flown);
            }

            // scratch is reused for every leg, so each Cut is taken before the next Arc call
            // writes to it again.
            var scratch = Points();
            foreach (var l in arr)
            {
                switch (l.Kind)
                {
                    case EarthLegKind.Gold:
                        // The gold leg is traced twice: at height 0 for the shadow in bloom, and
                        // raised by 0.0016 for the visible line.
                        cam.Arc(scratch, l.From, l.To, 80, 0);        // flat: the shadow
                        var gflat = Cut(scratch, box);
                        cam.Arc(scratch, l.From, l.To, 80, 0.0016);   // raised: the gold
                        var graised = Cut(scratch, box);
                        if (gflat != null) bloom?.Dc.DrawGeometry(null, Stroke(night ? 0x80000000u : 0x40000000u, 3, 0, 0), gflat);
                        if (graised != null)
                        {
                            bloom?.Dc.DrawGeometry(null, Stroke(night ? 0x38F5C46C : 0x59FFD88E, 9, 0, 0), graised);
                            dc.DrawGeometry(null, Stroke(night ? 0x66F5C46C : 0x66FFD88E, 5, 0, 0), graised);
                            dc.DrawGeometry(null, Stroke(night ? 0xFFF3C97Bu : 0xFFB77A14u, 2.6, 0, 0), graised);
                        }
                        break;
                    case EarthLegKind.Empty:
                        cam.Arc(scratch, l.From, l.To, 50, 0.0008);
                        // The Cut argument is the dash period times the width: (3 + 3) · 1.6 =
                        // 9.6.
                        var em = Cut(scratch, box, (3 + 3) * 1.6);
                        if (em != null) dc.DrawGeometry(null, Stroke(night ? 0xB3A9B8CFu : 0xB33C5677u, 1.6, 3, 3), em);
                        break;
                    case EarthLegKind.Pick:
                        cam.Arc(scratch, l.From, l.To, 50, 0.0012);
                        var pk = Cut(scratch, box);
                        if (pk != null) dc.DrawGeometry(null, Stroke(night ? 0xE6F3C97Bu : 0xE6A86D0Eu, 2, 0, 0), pk);
                        break;
                    // Route and flown legs were already drawn as chains above.
                    case EarthLegKind.Route:
                    case EarthLegKind.Flown:
                        break;
                    default:
                        cam.Arc(scratch, l.From, l.To, 60, 0.0008);
                        // Other legs get a very short dash followed by a 4.6 gap. The Cut argument
                        // is (.01 + 4.6) · 1.3.
                        var fl = Cut(scratch, box, (.01 + 4.6) * 1.3);
                        if (fl != null) dc.DrawGeometry(null, Stroke(night ? 0x61E7D3A8 : 0x735A4A2A, 1.3, .01, 4.6), fl);
                        break;
                }
            }
        }

        /// <summary>
        /// Chains all legs of one kind into open, unfilled figures.
        /// </summary>
        private static StreamGeometry? Path(Camera cam, IReadOnlyList<EarthLeg> legs, EarthLegKind kind)
        {
            var g = new StreamGeometry();
            bool any = false;
            var pts = Points();
            using (var ctx = g.Open())
            {
                GeoPoint? prevTo = null; bool open = false;
                foreach (var l in legs)
                {
                    if (l.Kind != kind) continue;
                    // Uses about three samples per degree, clamped to between 1 and 80. For
                    // example, 10 degrees gives 30 and 40 degrees gives 80.
                    int n = Math.Clamp((int)Math.Ceiling(Degrees(l.From, l.To) * 3), 1, 80);
                    cam.Arc(pts, l.From, l.To, n, 0);
                    // A leg the camera cannot trace with two points breaks the chain, so the next
                    // leg starts a new figure.
                    if (pts.Count < 2) { open = false; prevTo = null; continue; }
                    // A new figure starts unless this leg begins within 1e-6 degrees of where the
                    // previous drawn leg ended.
                    if (!open || prevTo == null || Degrees(prevTo.Value, l.From) > 1e-6)
                        ctx.BeginFigure(pts[0], false, false);
                    open = true;
                    ctx.PolyLineTo(Rest(pts), true, true);
                    prevTo = l.To; any = true;
                }
            }
            if (!any) return null;
            g.Freeze();
            return g;
        }

        // ─── Traffic ───────────────────────────────────────────────────────
        internal static long TrafficTone(EarthPinKind kind, bool night)
        {
            // Returns one pin colour per traffic kind, for day or night. Kinds not listed share
            // the default pair.
            switch (kind)
            {
                case EarthPinKind.TrafficYours:
                    return (long)(night ? 0xFFF3C97Bul : 0xFFB77A14ul);
                case EarthPinKind.TrafficOther:
                    return (long)(night ? 0xFFE6ADCDul : 0xFF8A3F72ul);
                default:
                    return (long)(night ? 0xFFDFE6F0ul : 0xFF2B4566ul);
            }
        }

        private static Matrix Rotated(double headingDeg, double scale, Point at)
        {
            // Scaling and rotating come before the translation, so the shape turns about its own
            // origin and is then moved to at.
            var m = Matrix.Identity;
            m.Scale(scale, scale);
            m.Rotate(headingDeg);
            m.Translate(at.X, at.Y);
            return m;
        }
    }
}
