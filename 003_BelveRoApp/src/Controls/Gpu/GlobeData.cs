/*
 * Builds the globe's GPU inputs on one background task and hands them over as a single immutable
 * result. Warm starts the build once through a shared Lazy, TryGet polls it without blocking, and
 * Release drops it so the next request rebuilds. Lights are made by a count-then-fill pair of
 * passes and then sorted into 10° sky tiles. Coast and border lines are cut into short pieces on
 * the unit sphere. Roads are built separately, on demand, into a native block filled in chunks by
 * a writer that must be disposed before the block is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Serilog;

namespace BelveRo.App.Controls.Gpu;

/// <summary>What the map needs before it can put a globe on the screen: the shaders, the land
/// field, the night lights, the clouds and the coast and border lines. Everything here is built
/// one time, on a background task, and handed over as one <see cref="Made"/>.</summary>
internal static class GlobeData
{
    /// <summary>Size of the land/coast field texture, in texels.</summary>
    public const int FieldWidth = 2048, FieldHeight = 1024;

    private const int Band = 6;

    /// <summary>
    /// Scales every globe sprite radius computed in Lights and Clouds.
    /// </summary>
    public const double RadiiPerDip = 0.00012727272727272728;

    /// <summary>How long the last background build took.</summary>
    internal static TimeSpan LastMadeIn { get; private set; }

    /// <summary>Starts the background build and times it.</summary>
    private static Task<Made> Start()
    {
        return Task.Run(() =>
        {
            // The finally records the time even when Make throws, so LastMadeIn reflects failed
            // builds too.
            long t = Stopwatch.GetTimestamp();
            try
            {
                return Make();
            }
            finally
            {
                LastMadeIn = Stopwatch.GetElapsedTime(t);
            }
        });
    }

    private static Made Make()
    {
        _ = Earth.Roads;
        (SpriteData[] lights, (int Start, int MinorCount, double[] Centre)[] tiles) = Tiled(Lights(Earth.LightPoints, Earth.UrbanIndex));
        // Six arrays: far, near and state lines, each in night and day ink, in the order BorderSet
        // declares.
        BorderSet borders = new BorderSet(Borders(Earth.FarBorderLines, night: true, state: false), Borders(Earth.FarBorderLines, night: false, state: false), Borders(Earth.NearBorderLines, night: true, state: false), Borders(Earth.NearBorderLines, night: false, state: false), Borders(Earth.StateLines, night: true, state: true), Borders(Earth.StateLines, night: false, state: true));
        return new Made(Compile(), CoastField(Earth.LandRings), lights, tiles, Clouds(), Coast(Earth.LandRings, night: true), Coast(Earth.LandRings, night: false), borders);
    }

    /// <summary>The road ribbons of one class (major or minor), written straight into native
    /// memory. Each bend is split into short pieces, and each piece is brightened by the town
    /// weight at its middle.</summary>
    public static NativeSegments Roads(IReadOnlyList<Earth.Road> roads, bool major, Func<GeoPoint, double> town)
    {
        // First pass counts the pieces so the native block is allocated exactly once; the second
        // pass must use the same filter and the same Steps, or Put throws.
        int count = 0;
        foreach (Earth.Road r in roads)
        {
            if (r.Major != major)
            {
                continue;
            }

            for (int i = 0; i + 1 < r.Line.Length; i++)
            {
                count += Steps(r.Line[i], r.Line[i + 1], out _);
            }
        }

        NativeSegments list = new NativeSegments(count);
        try
        {
            // Only the top byte of each constant is used, giving about 0.17 for major and 0.09 for
            // minor roads.
            double grey = (uint)((major ? 0x2BFFBD73 : 0x17FFBD73) >> 24) / 255.0;
            double width = major ? 1.2 : 0.9;
            using (NativeSegments.Writing to = list.Writer())
            {
                foreach (Earth.Road r in roads)
                {
                    if (r.Major != major)
                    {
                        continue;
                    }
                    GeoPoint[] line = r.Line;
                    for (int i = 0; i + 1 < line.Length; ++i)
                    {
                        GeoPoint a = line[i], b = line[i + 1];
                        // dLon is the short-way step, so an edge across the date line can step
                        // past ±180; sine and cosine in UnitOf absorb that.
                        int n = Steps(a, b, out double dLon);
                        (double ax, double ay, double az) = UnitOf(a);
                        // Each piece runs from the previous end (a, b, c) to the point at k/n, so
                        // consecutive pieces share endpoints and the ribbon has no gaps.
                        for (int k = 1; k <= n; ++k)
                        {
                            // The town weight is sampled at the piece's midpoint, (k - 0.5)/n
                            // along the edge.
                            GeoPoint m = new GeoPoint(a.Lat + (b.Lat - a.Lat) * (k - 0.5) / n, a.Lon + dLon * (k - 0.5) / n);
                            (double bx, double by, double bz) = UnitOf(new GeoPoint(a.Lat + (b.Lat - a.Lat) * k / n, a.Lon + dLon * k / n));
                            // With weight 1 a major road gets 0.17 × 2.2 ≈ 0.37; the cap of 0.5
                            // bounds the brightest pieces.
                            double bright = Math.Min(0.5, grey * (1.0 + 1.2 * town(m)));
                            to.Put(new SegmentData
                            {
                                Ax = (float)ax, Ay = (float)ay, Az = (float)az,
                                Bx = (float)bx, By = (float)by, Bz = (float)bz,
                                Width = (float)width,
                                R = (float)bright, G = (float)(0.74 * bright), B = (float)(0.45 * bright), A = (float)bright,
                                Soft = 1f,
                            });
                            // Carries this piece's end forward as the next piece's start.
                            ax = bx; ay = by; az = bz;
                        }
                    }
                }
            }
            // The writer's using block has already flushed the last partial chunk, so every
            // counted segment is in the block here.
            return list;
        }
        catch
        {
            // Frees the native block on any failure so the caller never receives, or leaks, a
            // half-written block.
            list.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Degrees to a unit vector, with z towards the north pole; returns a tuple instead of the
    /// array that Unit gives.
    /// </summary>
    private static (double X, double Y, double Z) UnitOf(GeoPoint p)
    {
        double la = p.Lat * Math.PI / 180, lo = p.Lon * Math.PI / 180;
        return (Math.Cos(la) * Math.Cos(lo), Math.Cos(la) * Math.Sin(lo), Math.Sin(la));
    }

    /// <summary>Turns a field byte into a town weight between 0 and 1.</summary>
    public static double Town(byte field) => Math.Clamp((field - 64) / 191.0, 0, 1);

    /// <summary>Starts the build once and returns the pending result.</summary>
    public static Task<Made> Warm() => _made.Value;

    /// <summary>
    /// Gives the built data if the build has finished; rethrows its failure if it failed.
    /// </summary>
    public static bool TryGet(out Made? made)
    {
        // Reading Value here also starts the build if nothing has asked for it yet.
        Task<Made> t = _made.Value;
        made = t.IsCompletedSuccessfully ? t.Result : null;
        // A faulted build is rethrown on every call, not only the first; a cancelled task simply
        // reports false.
        if (t.IsFaulted)
        {
            // Unwraps the AggregateException so callers see the build's own exception type.
            throw t.Exception!.InnerException ?? t.Exception;
        }

        return t.IsCompletedSuccessfully;
    }

    /// <summary>
    /// Forgets the built data, so the next request builds it again.
    /// </summary>
    public static void Release()
    {
        // A build already running keeps going, and anyone holding its task or its Made keeps that
        // result; only later requests start a new build.
        _made = new Lazy<Task<Made>>(Start);
    }
    /// <summary>
    /// Lazy's default thread-safe mode means concurrent first calls to Warm or TryGet share one
    /// build task.
    /// </summary>
    private static Lazy<Task<Made>> _made = new Lazy<Task<Made>>(Start);

    /// <summary>Reads the compiled shaders out of the assembly's resources, by name.</summary>
    private static Dictionary<string, byte[]> Compile()
    {
        Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();
        // Every name must be embedded as a resource; one missing name fails the whole build
        // through the FileNotFoundException below.
        foreach (string n in new[] {"FullVS", "SpriteVS", "SegmentVS", "FillVS", "BasePS", "SpritePS", "SegmentPS", "FillPS", "BlurPS"})
        {
            using Stream src = typeof(GlobeData).Assembly.GetManifestResourceStream($"Earth.Globe.{n}.cso")
                               ?? throw new FileNotFoundException($"The globe's {n} shader isn't in the app");
            using MemoryStream into = new MemoryStream();
            src.CopyTo(into);
            data[n] = into.ToArray();
        }

        return data;
    }

    /// <summary>The coastlines as short segments on the unit sphere, in the night or day ink.
    /// Edges that jump across the date line are skipped.</summary>
    public static SegmentData[] Coast(IReadOnlyList<GeoPoint[]> rings, bool night)
    {
        // unchecked lets the hex ink constants, whose top bit is set, be stored in an int.
        int ink = night ? unchecked((int)0x803F6C9C) : unchecked((int)0xE6F3EFE2);
        List<SegmentData> list = new List<SegmentData>();
        // The unsigned shift keeps the alpha byte from sign-extending; r, g and b are
        // premultiplied by that alpha.
        float al = (uint)(ink >>> 24) / 255f;
        float r = (uint)((ink >> 16) & 0xFF) / 255f * al, g = (uint)((ink >> 8) & 0xFF) / 255f * al, b = (uint)(ink & 0xFF) / 255f * al;
        foreach (GeoPoint[] ring in rings)
        {
            for (int i = 0; i < ring.Length; ++i)
            {
                // The modulo closes the ring by joining its last point back to its first.
                GeoPoint a = ring[i], z = ring[(i + 1) % ring.Length];

                double dLon = z.Lon - a.Lon;
                // Coast edges that cross the date line are dropped instead of wrapped, unlike
                // Borders and Steps.
                if (Math.Abs(dLon) > 180)
                {
                    continue;
                }

                // Length is measured in flat degrees, so a 1° edge becomes 4 pieces; even a
                // zero-length edge gives one piece.
                int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Pow(z.Lat - a.Lat, 2) + dLon * dLon) / 0.25));
                double[] p = Unit(a);
                for (int k = 1; k <= n; ++k)
                {
                    double[] q = Unit(new GeoPoint(a.Lat + (z.Lat - a.Lat) * k / n, a.Lon + dLon * k / n));
                    list.Add(new SegmentData { Ax = (float)p[0], Ay = (float)p[1], Az = (float)p[2], Bx = (float)q[0], By = (float)q[1], Bz = (float)q[2], Width = 1f, R = r, G = g, B = b, A = al });
                    // Chains the pieces so each starts where the last ended.
                    p = q;
                }
            }
        }

        return list.ToArray();
    }

    /// <summary>Country or state border lines as short segments on the unit sphere. Disputed
    /// lines carry a dash pattern and the running length along the line.
    /// </summary>
    public static SegmentData[] Borders(IReadOnlyList<Earth.BorderLine> lines, bool night, bool state)
    {
        (long day, long dark) = Earth.BorderInk(night);
        // Country lines take the first ink BorderInk returns and state lines the second.
        long ink = state ? dark : day;
        double width = state ? 0.8 : 0.9;
        float al = (ink >> 24 & 0xFF) / 255f, r, g, b;
        List<SegmentData> list;
        r = (ink >> 16 & 0xFF) / 255f * al;
        
        g = (ink >> 8 & 0xFF) / 255f * al;
        b = (ink & 0xFF) / 255f * al;
        list = [];
        foreach (Earth.BorderLine l in lines)
        {
            // The running length restarts for each line, so dash patterns begin fresh at every
            // line's first point.
            double alongAll = 0;
            (double on, double off) = l.Disputed ? (4.0 * width, 4.0 * width) : (0.0, 0.0);
            for (int i = 0; i + 1 < l.Points.Length; ++i)
            {
                GeoPoint a = l.Points[i], z = l.Points[i + 1];
                double dLon = z.Lon - a.Lon;
                if (Math.Abs(dLon) > 180)
                {
                    // Unlike Coast, border edges across the date line are kept and drawn the short
                    // way round.
                    dLon -= Math.Sign(dLon) * 360;
                }
                int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Pow(z.Lat - a.Lat, 2) + dLon * dLon) / 0.25));
                double[] p = Unit(a);
                for (int k = 1; k <= n; ++k)
                {
                    double[] q = Unit(new GeoPoint(a.Lat + (z.Lat - a.Lat) * k / n, a.Lon + dLon * k / n));
                    list.Add(new SegmentData { Ax = (float)p[0], Ay = (float)p[1], Az = (float)p[2], Bx = (float)q[0], By = (float)q[1], Bz = (float)q[2], Width = (float)width, R = r, G = g, B = b, A = al, Along = (float)alongAll, DashOn = (float)on, DashOff = (float)off });
                    // Along accumulates chord lengths on the unit sphere, measured before this
                    // piece is added, so each piece carries its distance from the line's start.
                    alongAll += Math.Sqrt(Math.Pow(q[0] - p[0], 2d) + Math.Pow(q[1] - p[1], 2) + Math.Pow(q[2] - p[2], 2));
                    p = q;
                }
            }
        }

        return list.ToArray();
    }

    /// <summary>Orders the lights by the 10° by 10° tile each one stands over and returns, per
    /// tile, where its run starts, how long it is and the tile's centre on the unit sphere.
    /// </summary>
    private static (SpriteData[] Lights, (int Start, int MinorCount, double[] Centre)[] Tiles) Tiled(SpriteData[] lights)
    {
        // Tile key per light: latitude band × 36 + longitude band, giving 0 to 647.
        int[] tile = new int[lights.Length];
        for (int i = 0; i < lights.Length; ++i)
        {
            tile[i] = Tile(lights[i]);
        }

        // Sorts the keys and reorders the lights array in place alongside them; the caller's array
        // is the one returned.
        Array.Sort(tile, lights);
        SpriteData[] grouped = lights;
        List<(int, int, double[])> cloud = new List<(int, int, double[])>();
        // Walks runs of equal keys; only tiles holding at least one light get an entry.
        for (int at = 0; at < grouped.Length;)
        {
            int t = tile[at];
            int end = at;
            while (end < grouped.Length && tile[end] == t)
            {
                ++end;
            }

            // The centre is the middle of the 10° cell: tile 0 gives latitude -85 and longitude
            // -175.
            cloud.Add((at, end - at, Unit(new GeoPoint((t / 36) * 10 - 85, (t % 36) * 10 - 175))));
            at = end;
        }

        return (grouped, cloud.ToArray());

        static int Tile(SpriteData s)
        {
            // Recovers latitude and longitude from the sprite's unit-sphere position; the clamp
            // keeps Asin defined when float rounding pushes Z past ±1.
            double lat = Math.Asin(Math.Clamp(s.Z, -1f, 1f)) * 180 / Math.PI;
            double lon = Math.Atan2(s.Y, s.X) * 180 / Math.PI;
            // The clamps place latitude +90 into band 17 and longitude +180 into band 35 instead
            // of one past the end.
            int la = Math.Clamp((int)((lat + 90) / 10), 0, 17), lo = Math.Clamp((int)((lon + 180) / 10), 0, 35);
            return la * 36 + lo;
        }
    }

    /// <summary>The land/coast field: 255 on land and 0 at sea, blended towards 128 within a
    /// few texels of the coastline by the distance to it.</summary>
    public static byte[] CoastField(IReadOnlyList<GeoPoint[]> rings)
    {
        // Maps longitude -180..180 to texel x 0..2048.
        static double X(double lon) => (lon + 180) / 360 * 2048;

        // Maps latitude 90..-90 to texel y 0..1024, with north at the top.
        static double Y(double lat) => (90 - lat) / 180 * 1024;

        // 2048 × 1024 bytes, one per texel, all starting at sea.
        byte[] key = new byte[2_097_152];
        // For each texel row, the x positions where ring edges cross that row's centre line.
        List<float>[] meetings = new List<float>[1024];

        foreach (GeoPoint[] ring in rings)
        {
            for (int i = 0; i < ring.Length; ++i)
            {
                GeoPoint a = ring[i], b = ring[(i + 1) % ring.Length];
                // Edges across the date line are skipped in both passes.
                if (Math.Abs(b.Lon - a.Lon) > 180)
                {
                    continue;
                }

                double x0 = X(a.Lon), y0 = Y(a.Lat), x1 = X(b.Lon), y1 = Y(b.Lat);
                // Horizontal edges never cross a row's centre line at a single point, and t below
                // would divide by zero.
                if (y0 == y1)
                {
                    continue;
                }

                (double top, double bottom) = y0 <= y1 ? (y0, y1) : (y1, y0);
                // Rows are sampled at r + 0.5 with the top edge inclusive and the bottom
                // exclusive, so a vertex shared by two edges is counted once, keeping crossings in
                // pairs.
                for (int r = Math.Max(0, (int)Math.Ceiling(top - 0.5)); r < 1024 && r + 0.5 < bottom; ++r)
                {
                    // t is how far along the edge the row centre lies; the crossing x is
                    // interpolated with it.
                    double t = (r + 0.5 - y0) / (y1 - y0);
                    (meetings[r] ??= new List<float>()).Add((float)(x0 + ((X(b.Lon) - x0) * t)));
                }
            }
        }

        for (int row = 0; row < 1024; row++)
        {
            List<float>? xs = meetings[row];
            if (xs is null)
            {
                continue;
            }

            // Even-odd fill: after sorting, crossings pair up as enter-land and leave-land.
            xs.Sort();
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                // Only texels whose centres lie between the two crossings are filled; a crossing
                // at x = 10.3 starts the fill at texel 10.
                int x0 = Math.Max(0, (int)Math.Ceiling(xs[i] - 0.5)), x1 = Math.Min(2047, (int)Math.Floor(xs[i + 1] - 0.5));
                if (x1 >= x0)
                {
                    key.AsSpan(row * 2048 + x0, x1 - x0 + 1).Fill(255);
                }
            }
        }

        // Second pass: the distance to the nearest coast edge, scaled to 0..254 within 6 texels;
        // 255 means no edge was that close.
        byte[] dist = new byte[2_097_152];
        Array.Fill(dist, (byte)255);
        foreach (GeoPoint[] ring in rings)
        {
            for (int i = 0; i < ring.Length; ++i)
            {
                GeoPoint a = ring[i], b = ring[(i + 1) % ring.Length];
                if (Math.Abs(b.Lon - a.Lon) > 180)
                {
                    continue;
                }

                double ax = X(a.Lon), ay = Y(a.Lat), bx = X(b.Lon), by = Y(b.Lat), lat = (a.Lat + b.Lat) / 2;
                // Texel x is scaled by cos(latitude), floored at 0.05, so distances approximate
                // real ground distance; the x search margin widens to match, up to 120 texels near
                // the poles.
                double dFactor = Math.Max(0.05, Math.Cos(lat * Math.PI / 180)), mc = 6 / dFactor;
                int x0 = (int)Math.Floor(Math.Min(ax, bx) - mc), x1 = (int)Math.Ceiling(Math.Max(ax, bx) + mc);
                int y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, by) - 6)), y1 = Math.Min(1023, (int)Math.Ceiling(Math.Max(ay, by) + 6));
                // A box wider than the texture covers every column once instead.
                if (x1 - x0 > 2048)
                {
                    x0 = 0; x1 = 2047;
                }
                // Both endpoints and, below, each texel centre are scaled the same way, so the
                // point-to-segment distance is taken in the scaled space.
                double scaleX1 = ax * dFactor, scaleY1 = ay, scaleX2 = bx * dFactor;
                double dx = scaleX2 - scaleX1, dy = by - scaleY1, len2 = (dx * dx) + (dy * dy);
                for (int iy = y0; iy <= y1; ++iy)
                {
                    double fy = iy + 0.5;
                    for (int ix = x0; ix <= x1; ++ix)
                    {
                        double fx = (ix + 0.5) * dFactor;
                        // t is the projection onto the edge clamped to its ends; a zero-length
                        // edge uses its start point.
                        double t = len2 > 0 ? Math.Clamp((((fx - scaleX1) * dx) + ((fy - scaleY1) * dy)) / len2, 0.0, 1.0) : 0.0;
                        double cx = fx - (scaleX1 + (dx * t)), cy = fy - (scaleY1 + (dy * t));
                        double d = Math.Sqrt((cx * cx) + (cy * cy));
                        if (d >= 6)
                        {
                            continue;
                        }

                        // Columns past either side wrap around the texture horizontally; rows are
                        // clamped instead.
                        int wx = ((ix % 2048) + 2048) % 2048;
                        // Keeps the smallest distance seen from any edge; a texel 3 texels away
                        // stores 127.
                        byte stored = (byte)Math.Min(254, (int)(d / 6 * 254));
                        ref byte slot = ref dist[(iy * 2048) + wx];
                        if (stored < slot)
                        {
                            slot = stored;
                        }
                    }
                }
            }
        }

        // Blends near-coast texels towards 128: with stored 127, land becomes 192 and sea becomes
        // 64; texels far from any coast stay at 255 or 0.
        for (int i = 0; i < key.Length; i++)
        {
            if (dist[i] != 255)
            {
                double dd = dist[i] / 254.0;
                key[i] = (byte)Math.Round(key[i] == 255 ? 128 + dd * 127 : 128 - dd * 128);
            }
        }

        return key;
    }

    /// <summary>
    /// The night lights: a glow and scattered lamps for each populated place, a faint lamp for
    /// each unpopulated one, and a few lamps spread over each area that no place lights.
    /// </summary>
    public static SpriteData[] Lights(IReadOnlyList<(GeoPoint At, double People)> lights, Earth.AreaIndex? areas = null)
    {
        // With no area index, lit is empty, so both unlit-area loops below do nothing.
        bool[] lit = areas is not null ? areas.LitBy(lights) : [];
        int[] area = new int[lights.Count];
        int size = 0;
        Earth.AreaIndex? index = areas;
        for (int i = 0; i < lights.Count; i++)
        {
            (GeoPoint p, double n) = lights[i];
            // Only populated places are matched to an area; -1 means none.
            area[i] = n > 0 && index is not null && index.Containing(p) is { } k ? k : -1;
            // An unpopulated place costs exactly one sprite.
            if (n <= 0)
            {
                ++size;
                continue;
            }

            // Populations below 20 000 are treated as 20 000; 1 000 000 gives lg = 1.8.
            double lg = Math.Log10(Math.Max(n, 20_000)) - 4.2;
            // With lg = 1.8, cells = round(8 + 129.6) = 138 lamps.
            int cells = (int)Math.Round(8 + (lg * lg * 40));
            // One glow plus the lamps (×1.6 inside an area) plus a core when lg > 1.4: 140 sprites
            // for a million people outside any area; this must match the fill pass exactly or Done
            // warns.
            size += 1 + (area[i] >= 0 ? (int)(cells * 1.6) : cells) + (lg > 1.4 ? 1 : 0);
        }
        for (int k = 0; k < lit.Length; k++)
        {
            if (!lit[k])
            {
                // Unlit areas get one lamp per 30 of RoughKm2, between 2 and 40.
                size += Math.Clamp((int)(index!.RoughKm2(k) / 30), 2, 40);
            }
        }

        // Sprites is sized from the count above and grows if it was too small.
        Sprites list = new Sprites(size);
        for (int i = 0; i < lights.Count; i++)
        {
            (GeoPoint p, double n) = lights[i];
            // A seed made from the light's index, so each light's lamps land in the same places on
            // every build.
            Rng rng = new Rng(unchecked((uint)((i * -1640531535) + 7)));
            (double[] c, double[] east, double[] north) = Frame(p);
            if (n <= 0)
            {
                Add(list, c, -0.7, -0.7, 0, LightColor(0.15 + (rng.Next() * 0.3)), 0);
                continue;
            }

            // Same formula as the counting pass, so cells and the core condition agree with it.
            double m = Math.Log10(Math.Max(n, 20_000)) - 4.2;
            double r = (3 + m * 8) * RadiiPerDip;
            int cells = (int)Math.Round(8 + (m * m * 40));
            int land = area[i];
            if (land >= 0)
            {
                // Inside a known area: a soft glow, with the lamps spread over the area itself.
                Add(list, c, r * 1.1, r * 0.6, 0, Pm(0xFFB15C, Math.Min(0.22, 0.04 + (m * 0.06)) * 0.8), 1);
                // The (int) truncation matches the counting pass's (int)(cells * 1.6).
                Scatter(list, rng, areas!, land, (int)(cells * 1.6), 0.3, 0.7);
                if (m > 1.4)
                {
                    Add(list, c, r * 0.32 * 1.3, r * 0.18 * 1.3, 0, Pm(0xFFF3DC, 0.6), 1);
                }
            }
            else
            {
                // City glow..
                Add(list, c, r * 1.5, r * 0.8, 0, Pm(0xFFB15C, Math.Min(0.32, 0.06 + (m * 0.1)) * 0.85), 1);
                // ..with lamp points scattered around its centre.
                for (int k = 0; k < cells; ++k)
                {
                    // sqrt(-2 ln u) is the radial part of Box–Muller, giving a Gaussian-like
                    // spread around the centre; the 1e-9 keeps the log finite.
                    double rad = r * Math.Sqrt(-2 * Math.Log(rng.Next() + 1e-9)) * 0.55;
                    double ang = rng.Next() * 2 * Math.PI;
                    (double pxd, double pyd, double pzd) = Offset(c, east, north, rad * Math.Cos(ang), rad * Math.Sin(ang));
                    double grow = rng.Next() * 0.6;
                    Add(list, pxd, pyd, pzd, -0.35, -0.35, grow, LightColor(0.3 + (rng.Next() * 0.7)), 0);
                }

                if (m > 1.4)
                {
                    Add(list, c, r * 0.32 * 1.3, r * 0.18 * 1.3, 0, Pm(0xFFF3DC, 0.7), 1);
                }
            }
        }
        // Each unlit area gets its own seed from its index, and the same count formula as the
        // counting pass.
        if (areas is not null)
        {
            for (int k = 0; k < lit.Length; k++)
            {
                if (!lit[k])
                {
                    Scatter(list, new Rng(unchecked((uint)((k * -2048144777) + 3))), areas!, k, Math.Clamp((int)(areas!.RoughKm2(k) / 30.0), 2, 40), 0.15, 0.45);
                }
            }
        }
        return list.Done();
    }

    /// <summary>
    /// Puts count lamps at points inside area k, with alphas drawn from [from, from + span).
    /// </summary>
    private static void Scatter(Sprites list, Rng rnd, Earth.AreaIndex areas, int k, int count, double from, double span)
    {
        // Passes this generator to Somewhere, so any numbers it draws also advance the sequence
        // the lamps use.
        Func<double> a = rnd.Next;
        for (int j = 0; j < count; j++)
        {
            (double x, double y, double z) = UnitOf(areas.Somewhere(k, a) ?? areas.Ring(k)[0]);
            Add(list, x, y, z, -0.35, -0.35, rnd.Next() * 0.6, LightColor(from + (rnd.Next() * span)), 0);
        }
    }

    private static void Add(Sprites list, double[] p, double rx, double ry, double grow, (float R, float G, float B, float A) c, uint kind)
    {
        Add(list, p[0], p[1], p[2], rx, ry, grow, c, kind);
    }

    private static void Add(Sprites list, double x, double y, double z, double rx, double ry, double grow, (float R, float G, float B, float A) c, uint kind)
    {
        list.Add(new SpriteData { X = (float)x, Y = (float)y, Z = (float)z, Rx = (float)rx, Ry = (float)ry, Grow = (float)grow, R = c.R, G = c.G, B = c.B, A = c.A, Kind = kind });
    }

    /// <summary>Streaks of cloud puffs laid over the globe from a fixed seed, so they come out
    /// the same every time.
    /// </summary>
    public static SpriteData[] Clouds()
    {
        // Seed 11 makes the clouds identical on every build.
        List<SpriteData> list = new List<SpriteData>();
        Rng rng = new Rng(11);
        // Six 24° bands from -60 up to 60, by fourteen 26° columns, each cell holding 30 streaks
        // of 6 to 19 puffs.
        for (double la = -60; la < 70; la += 24)
        {
            for (double lo = -180; lo < 180; lo += 26)
            {
                for (int c = 0; c < 30; ++c)
                {
                    double a = la + (rng.Next() * 24), b = lo + (rng.Next() * 26);
                    for (int i = 0, n = 6 + (int)(rng.Next() * 14); i < n; ++i)
                    {
                        // Puffs step 0.35° east along the streak with a small jitter in both
                        // directions.
                        double lat = a + ((rng.Next() - 0.5) * 0.8), lon = b + (i * 0.35) + ((rng.Next() - 0.5) * 0.3);
                        double r = (6 + (rng.Next() * 16)) * RadiiPerDip, ry = r * (0.3 + (rng.Next() * 0.15));
                        Add(list, Unit(new GeoPoint(lat, lon)), r * 1.3 * 1.4, ry * 1.6, 0, Pm(0xFFFFFF, 0.1 + (rng.Next() * 0.2)), 1);
                    }
                }
            }
        }

        return list.ToArray();
    }

    /// <summary>The background stars, in screen space over the window plus a margin, from a
    /// fixed seed.</summary>
    public static SpriteData[] Stars(Size window, double margin)
    {
        // The margin is added on every side, so positions span the enlarged window.
        double w = window.Width + 2 * margin, h = window.Height + 2 * margin;
        Rng rng = new Rng(31);
        // Seed 31 and a fixed count of 190 mean the same window size always gives the same stars.
        SpriteData[] data = new SpriteData[190];
        for (int i = 0; i < data.Length; ++i)
        {
            double x = rng.Next() * w, y = rng.Next() * h;
            double radius = 0.4 + (rng.Next() * 0.7), br = 0.15 + (rng.Next() * 0.45);
            data[i] = new SpriteData { X = (float)x, Y = (float)y, Z = -2, Rx = (float)radius, Ry = (float)radius, R = (float)br, G = (float)br, B = (float)br, A = (float)br };
        }

        return data;
    }

    /// <summary>
    /// <c>(at, east, north)</c>: the point on the unit sphere and the local east and north
    /// directions there.
    /// </summary>
    private static (double[] C, double[] East, double[] North) Frame(GeoPoint at)
    {
        double[] c = Unit(at);
        double la = at.Lat * Math.PI / 180, lo = at.Lon * Math.PI / 180;
        // Local east is the derivative of the unit vector along longitude; at the poles it is
        // still defined.
        double[] east = { -Math.Sin(lo), Math.Cos(lo), 0 };
        // North is perpendicular to both the point and east, pointing towards increasing latitude.
        double[] north = { -Math.Sin(la) * Math.Cos(lo), -Math.Sin(la) * Math.Sin(lo), Math.Cos(la) };
        return (c, east, north);
    }

    /// <summary>Moves a point on the unit sphere by the given east and north amounts and puts
    /// it back on the sphere.</summary>
    private static (double X, double Y, double Z) Offset(double[] c, double[] east, double[] north, double e, double n)
    {
        // Steps off the sphere along the tangent plane and then normalises back; for small offsets
        // this is close to moving along the surface.
        double x = c[0] + (east[0] * e) + (north[0] * n), y = c[1] + (east[1] * e) + (north[1] * n), z = c[2] + (east[2] * e) + (north[2] * n);
        double hy, len = Math.Sqrt((x * x) + ((hy = y) * y) + (z * z));
        return (x / len, hy / len, z / len);
    }

    private static double[] Unit(GeoPoint p)
    {
        return Earth.Unit(p);
    }

    private static (float R, float G, float B, float A) LightColor(double a)
    {
        // Premultiplied warm amber: (255,217,163)/255.
        return ((float)(1.0 * a), (float)((217.0 / 255.0) * a), (float)((163.0 / 255.0) * a), (float)a);
    }

    /// <summary>An RGB colour premultiplied by the given alpha.</summary>
    private static (float R, float G, float B, float A) Pm(int rgb, double a)
    {
        // Splits 0xRRGGBB into channels and premultiplies each by a.
        return ((float)(((rgb >> 16) & 0xFF) / 255.0 * a), (float)(((rgb >> 8) & 0xFF) / 255.0 * a), (float)((rgb & 0xFF) / 255.0 * a), (float)a);
    }

    private static void Add(List<SpriteData> list, double[] p, double rx, double ry, double grow, (float R, float G, float B, float A) c, uint kind)
    {
        list.Add(new SpriteData { X = (float)p[0], Y = (float)p[1], Z = (float)p[2], Rx = (float)rx, Ry = (float)ry, Grow = (float)grow, R = c.R, G = c.G, B = c.B, A = c.A, Kind = kind });
    }

    /// <summary>How many quarter-degree pieces the edge from <paramref name="a"/> to
    /// <paramref name="z"/> is split into; also gives the longitude step, taken the short way
    /// round across the date line.</summary>
    internal static int Steps(GeoPoint a, GeoPoint z, out double dLon)
    {
        // The longitude step is taken the short way: 179 to -179 gives +2, not -358.
        dLon = z.Lon - a.Lon;
        if (Math.Abs(dLon) > 180)
        {
            dLon -= Math.Sign(dLon) * 360;
        }

        // Flat-degree length in quarter degrees, at least 1: the 2° example above gives 8 pieces.
        return Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Pow(z.Lat - a.Lat, 2) + dLon * dLon) / 0.25));
    }

    /// <summary>
    /// A sprite list sized up front from a count; warns if fewer or more were written.
    /// </summary>
    internal sealed class Sprites(int size)
    {
        /// <summary>
        /// Kept apart from the array length, which Add may grow, so Done can compare against the
        /// original count.
        /// </summary>
        private int _expected = size;

        private SpriteData[] _all = new SpriteData[size];
        private int _count;

        public void Add(in SpriteData sprite)
        {
            if (_count == _all.Length)
            {
                // Doubles on overflow (at least 16), so an undercount costs a resize and a
                // warning, never an exception.
                Array.Resize(ref _all, Math.Max(16, _all.Length * 2));
            }

            _all[_count++] = sprite;
        }

        public SpriteData[] Done()
        {
            // When the count matched, the array is returned without copying.
            if (_count == _expected)
            {
                return _all;
            }

            // A mismatch means the counting pass and the filling pass in Lights disagree.
            Log.ForContext(typeof(GlobeData)).Warning("{Written} sprites were written of the {Counted} counted for the card", _count, _expected);
            Array.Resize(ref _all, _count);
            return _all;
        }
    }

    /// <summary>
    /// A small xorshift generator, so the same seed always gives the same picture.
    /// </summary>
    private sealed class Rng
    {
        private uint _s;

        public Rng(uint seed)
        {
            // A zero state would stay zero forever under xorshift, so seed 0 becomes 1.
            this._s = seed == 0 ? 1 : seed;
        }

        public double Next()
        {
            // The 13/17/5 xorshift on 32 bits; a non-zero state never becomes zero.
            this._s ^= this._s << 13;
            this._s ^= this._s >> 17;
            this._s ^= this._s << 5;
            // Gives values in [0, 1): never 1, and never 0 since the state is never zero.
            return this._s / 4294967296.0; // 2^32
        }
    }

    /// <summary>Everything the globe needs, built once.</summary>
    internal sealed record Made(Dictionary<string, byte[]> Shaders, byte[] Field, SpriteData[] Lights, (int Start, int MinorCount, double[] Centre)[] LightTiles, SpriteData[] Clouds, SegmentData[] CoastNight, SegmentData[] CoastDay, GlobeData.BorderSet Borders);

    /// <summary>
    /// Six line sets: far, near and state lines, each in night and day ink.
    /// </summary>
    internal sealed record BorderSet(SegmentData[] FarNight, SegmentData[] FarDay, SegmentData[] NearNight, SegmentData[] NearDay, SegmentData[] StatesNight, SegmentData[] StatesDay);

    /// <summary>A counted run of segments in unmanaged memory, each <see cref="SegmentData.Stride"/>
    /// bytes long, ready to be copied to the GPU.</summary>
    internal sealed class NativeSegments : IDisposable
    {
        /// <summary>
        /// Zero once disposed, or when the count was zero.
        /// </summary>
        public nint Pointer { get; private set; }

        public int Count { get; }

        private int _written;

        public NativeSegments(int count)
        {
            this.Count = count;
            // A zero count allocates nothing, and Writer then throws on the first Put.
            this.Pointer = count == 0 ? 0 : Marshal.AllocHGlobal(count * SegmentData.Stride);
        }

        /// <summary>Starts writing segments into the block.</summary>
        public Writing Writer()
        {
            return new Writing(this);
        }

        public SegmentData this[int i]
        {
            get
            {
                // Only segments already flushed can be read; segments still held in an open writer
                // are out of range.
                if (i < 0 || i >= this._written)
                {
                    throw new ArgumentOutOfRangeException(nameof(i));
                }

                return Marshal.PtrToStructure<SegmentData>(this.Pointer + (i * SegmentData.Stride));
            }
        }

        public void Dispose()
        {
            // Safe to call twice: the second call sees a zero pointer and returns.
            if (this.Pointer == 0)
            {
                return;
            }

            Marshal.FreeHGlobal(this.Pointer);
            this.Pointer = 0;
        }

        /// <summary>Writes segments into the block through a managed buffer, copying it over
        /// whenever it fills and when disposed.</summary>
        public sealed class Writing(NativeSegments into) : IDisposable
        {
            /// <summary>
            /// Buffers 1024 segments (FieldHeight) before each copy into native memory.
            /// </summary>
            private readonly byte[] _chunk = new byte[FieldHeight * SegmentData.Stride];
            private int _held;

            /// <summary>Adds one segment; throws if more are written than were counted.</summary>
            /// <param name="segment">The segment to add.</param>
            public void Put(in SegmentData segment)
            {
                // Counts both flushed and buffered segments, so the block can never be overrun.
                if (into._written + this._held >= into.Count)
                {
                    throw new InvalidOperationException("More segments than were counted");
                }

                // Writes the struct's raw bytes into its slot in the managed buffer.
                MemoryMarshal.Write(this._chunk.AsSpan(this._held * SegmentData.Stride), in segment);
                // A full buffer is copied right away, so the buffer index never passes its end.
                if (++this._held == FieldHeight)
                {
                    this.Flush();
                }
            }

            /// <summary>
            /// Copies the buffered segments into the block.
            /// </summary>
            private void Flush()
            {
                if (this._held == 0)
                {
                    return;
                }

                // Appends the buffered segments right after those already written.
                Marshal.Copy(this._chunk, 0, into.Pointer + (into._written * SegmentData.Stride), this._held * SegmentData.Stride);
                into._written += this._held;
                this._held = 0;
            }

            /// <summary>Copies whatever is still buffered.</summary>
            public void Dispose() => this.Flush();
        }
    }
}
