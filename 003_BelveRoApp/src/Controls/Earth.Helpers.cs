/*
 * Draws a sun-lit globe map. Camera projects great-circle arcs and closes them round a margin box
 * so they can be filled. SunSides compares the camera's nadir with the subsolar point to tell
 * whether night or day is in view, and builds twilight masks on first request. Soft hands out one
 * drawing context that either renders to its own scaled bitmap or appends into a shared group.
 * GroundTexture loads BC4 blocks into native memory and decodes single texels. AreaIndex buckets
 * urban rings into half-degree cells to answer containment and lit-area queries, and seeds its
 * random points per area or light so repeated calls return the same cached points.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelveRo.App.Controls;

/// <summary>A world map drawn on the sphere and lit by the sun: arcs between places, the day and
///  night sides, the urban areas and the ground texture.</summary>
public static partial class Earth
{
    public sealed partial class Camera
    {
        /// <summary>Fills <paramref name="pts"/> with the projected great-circle arc from
        ///  <paramref name="a"/> to <paramref name="b"/> in <paramref name="n"/> steps, lifted off the
        ///  sphere by up to <paramref name="lift"/> at its middle. Points that don't project are
        ///  left out.</summary>
        internal void Arc(List<System.Windows.Point> pts, GeoPoint a, GeoPoint b, int n = 80, double lift = 0)
        {
            // The list is reused by the caller, so it is emptied first and only this arc's points
            // remain.
            pts.Clear();
            var A = Vec(a); var B = Vec(b);
            // The clamp keeps rounding in the dot product from pushing Acos outside its domain,
            // which would give NaN.
            var w = Math.Acos(Math.Clamp(Dot(A, B), -1, 1));
            for (int i = 0; i <= n; i++)
            {
                // n must be at least 1; with n of 0 this is 0/0 and every sample becomes NaN.
                double t = (double)i / n;
                // Spherical interpolation between A and B; when the angle is almost zero every
                // sample is A, avoiding division by sin(0).
                var p = w < 1e-9 ? A : Add(Mul(A, Math.Sin((1 - t) * w) / Math.Sin(w)),
                    Mul(B, Math.Sin(t * w) / Math.Sin(w)));
                // The radius scale 1 + lift·sin(πt) is 1 at both ends and peaks mid-arc, e.g. lift
                // 0.1 gives 1.1 at t = 0.5; samples Project returns null for are dropped, so the
                // list can hold fewer than n + 1 points.
                if (Project(Mul(p, 1 + lift * Math.Sin(Math.PI * t))) is { } q) pts.Add(q);
            }
        }

        /// <summary>True where the point exists and lies within 600 pixels of the view.</summary>
        internal static bool Visible([NotNullWhen(true)] System.Windows.Point? p, ref Frame a) =>
            p is { } q && q.X > -600 && q.X < a.w + 600 && q.Y > -600 && q.Y < a.h + 600;

        /// <summary>Where a point lies along the clockwise loop round the view's 600-pixel margin,
        ///  as a parameter in <c>[0,4]</c>: top, right, bottom, left, one unit each, on the side
        ///  the point is nearest.</summary>
        internal static double AlongMargin(System.Windows.Point q, ref Frame a)
        {
            // Distances from q to the top, right, bottom and left edges of the view grown by 600
            // pixels on every side.
            var d = new[] { q.Y + 600, a.w + 600 - q.X, a.h + 600 - q.Y, q.X + 600 };
            // The nearest edge picks the side; on a tie the earlier side in top, right, bottom,
            // left order wins.
            int side = Array.IndexOf(d, Enumerable.Min(d));
            // Each side maps to one unit of the loop, e.g. w = 800 and q = (200, −600) lie on the
            // top at (200 + 600) / 2000 = 0.4; the clamp keeps points beyond an edge on their
            // side.
            double t = side switch
            {
                0 => Math.Clamp((q.X + 600) / (a.w + 1200), 0, 1),
                1 => 1 + Math.Clamp((q.Y + 600) / (a.h + 1200), 0, 1),
                2 => 2 + Math.Clamp((a.w + 600 - q.X) / (a.w + 1200), 0, 1),
                _ => 3 + Math.Clamp((a.h + 600 - q.Y) / (a.h + 1200), 0, 1),
            };
            return t;
        }

        /// <summary>The arc closed round the margin from its end back to its start, clockwise or
        ///  not, taking in the box corners passed on the way.</summary>
        internal static List<System.Windows.Point> Around(bool clockwise, ref Frame a)
        {
            // A copy, so the frame's own arc is left unchanged.
            var loop = new List<System.Windows.Point>(a.arc);
            // Loop positions of the arc's end and start; the closing path runs from the end back
            // to the start.
            var moon = AlongMargin(a.arc[^1], ref a);
            double heading = AlongMargin(a.arc[0], ref a);
            // The distance round the loop from end to start in the chosen direction, in [0,4).
            double turn = clockwise ? (heading - moon + 4) % 4 : (moon - heading + 4) % 4;
            for (int k = 1; k <= 4; k++)
            {
                // Candidate corners are the whole-number positions after the end going the chosen
                // way; box[i] must be the corner at loop position i, so box[0] is top-left and
                // box[1] top-right. Clockwise, end 0.5 and start 2.5 give turn 2 and steps 0.5,
                // 1.5, 2.5, 3.5, so box[1] and box[2] are added.
                double c = clockwise ? Math.Floor(moon) + k : Math.Ceiling(moon) - k;
                double step = clockwise ? c - moon : moon - c;
                // A step of 0 leaves out a corner the end already sits on; the double modulo wraps
                // negative counterclockwise positions into 0..3.
                if (step > 0 && step < turn) loop.Add(a.box[((int)c % 4 + 4) % 4]);
            }
            return loop;
        }

        /// <summary>
        /// View width and height, the projected arc, and the four margin corners in loop order;
        /// passed by ref to the margin helpers.
        /// </summary>
        internal struct Frame
        {
            public double w, h;
            public List<System.Windows.Point> arc;
            public System.Windows.Point[] box;
        }
    }

    /// <summary>A small linear congruential generator, so the same seed puts the same points at
    /// exactly the same places.</summary>
    private sealed class Rng
    {
        private uint _s;
        public Rng(uint seed) => _s = seed;
        /// <summary>
        /// The uint arithmetic wraps modulo 2³², and dividing by 2³² gives a value in [0,1); each
        /// call advances the state.
        /// </summary>
        public double Next() => (_s = _s * 1_664_525u + 1_013_904_223u) / 4_294_967_296.0;
    }

    /// <summary>
    /// Opens its drawing context on first use and closes it at most once.
    /// </summary>
    private sealed class Soft : IDisposable
    {
        private readonly Size _size;
        private readonly double _scale;
        // Set when drawing is appended into a shared drawing instead of a visual of its own.
        private readonly DrawingGroup? _group;
        private DrawingVisual? _visual;
        private DrawingContext? _dc;
        private bool _closed;

        public Soft(System.Windows.Size size, double scale) => (_size, _scale) = (size, scale);

        /// <summary>Draws into <paramref name="group"/> rather than a bitmap of its own.</summary>
        public Soft(DrawingGroup group) => _group = group;

        public DrawingContext Dc => _dc ??= Open();
        /// <summary>True once <see cref="Dc"/> has been opened.</summary>
        public bool Used => _dc is not null;

        private DrawingContext Open()
        {
            if (_group is not null) return _group.Append();
            _visual = new DrawingVisual();
            var dc = _visual.RenderOpen();
            // The scale lets callers draw in unscaled units while the bitmap holds size × scale
            // pixels.
            dc.PushTransform(new ScaleTransform(_scale, _scale));
            return dc;
        }
        private void Close()
        {
            // Does nothing when the context was never opened or is already closed.
            if (_closed || _dc == null) return;
            _closed = true;
            _dc.Close();
        }
        public BitmapSource Render()
        {
            // Touching Dc makes sure a visual exists, so nothing drawn still gives a blank bitmap.
            var _ = Dc;
            Close();
            // Rounded up and at least one pixel, e.g. width 100.2 at scale 2 gives 201.
            int w = Math.Max(1, (int)Math.Ceiling(_size.Width * _scale));
            int h = Math.Max(1, (int)Math.Ceiling(_size.Height * _scale));
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(_visual!);
            // Frozen, so the bitmap is immutable and can be used from other threads.
            bmp.Freeze();
            return bmp;
        }
        public void Dispose() => Close();
    }

    private sealed class SunSides
    {
        private readonly V3 _sun;
        private readonly Camera _cam;
        private readonly System.Windows.Rect _area;
        private (Brush Night, Brush Day)? _masks;

        public SunSides(Camera cam, GeoPoint subsolar, System.Windows.Rect area)
        {
            _cam = cam; _area = area; Subsolar = subsolar; _sun = Vec(subsolar);
            // The cosine of the angle between the camera's nadir and the sun.
            double nadirToSun = Dot(cam.Nadir, _sun);
            double half = Math.Acos(Math.Clamp(nadirToSun, -1, 1));
            // c is used as an angle in radians on both sides of the nadir's angle from the sun.
            double c = cam.Axes.Rest.Item1;
            // The farthest point in view passes 90° from the sun, e.g. 80° + 15° = 95° sets Night.
            Night = half + c > Math.PI / 2;
            Day = half - c < 102.0 * Math.PI / 180.0;
            Sky = NightBlend(nadirToSun);
            // These closures capture the sun vector and blend afresh on every call.
            NightAt = p => NightBlend(Dot(Vec(p), _sun));
            DayAt = p => 1 - NightBlend(Dot(Vec(p), _sun));
        }

        public GeoPoint Subsolar { get; }
        /// <summary>True when part of the view lies more than 90° from the sun.</summary>
        public bool Night { get; }
        /// <summary>True when part of the view lies within 102° of the sun.</summary>
        public bool Day { get; }
        /// <summary>How dark it is at the camera's nadir (<see cref="Earth.NightBlend"/>).</summary>
        public double Sky { get; }
        /// <summary>How far past the terminator a place is.</summary>
        public Func<GeoPoint, double> NightAt { get; }
        /// <summary>The opposite of <see cref="NightAt"/>.</summary>
        public Func<GeoPoint, double> DayAt { get; }
        public Brush Mask(bool night)
        {
            // The masks are built on the first call and kept for later ones.
            var masks = _masks ??= TwilightMasks(_cam, _sun, _area);
            return night ? masks.Night : masks.Day;
        }
    }

    /// <summary>
    /// Ring is a lon/lat outline; Inside treats the last point as joined back to the first.
    /// </summary>
    internal sealed record UrbanArea(double Zoom, GeoPoint[] Ring);

    internal sealed record Road(bool Major, double Zoom, GeoPoint[] Line);

    // A height per texel, stored as BC4 blocks: row 0 is the top, latitude 0 halfway.
    internal sealed class GroundTexture : IDisposable
    {
        public int Width { get; }
        public int Height { get; }
        /// <summary>Where each halved level begins in <see cref="Blocks"/>, and its row length in
        /// bytes.</summary>
        public IReadOnlyList<(int Offset, int Columns)> Levels { get; }
        /// <summary>Native memory holding the BC4 blocks, freed by <see cref="Dispose"/>.</summary>
        public IntPtr Blocks { get; private set; }
        public int Length { get; }

        private GroundTexture(int width, int height, (int Offset, int Columns)[] levels,
            IntPtr blocks, int length) =>
            (Width, Height, Levels, Blocks, Length) = (width, height, levels, blocks, length);

        /// <summary>Reads a BC4 texture: a 16-byte header (magic, width, height, level count), then
        /// zlib-compressed 8-byte blocks, one per 4×4 texels, level by level. Throws with what's
        /// wrong with it.</summary>
        public static GroundTexture Read(string asset)
        {
            using var stream = Earth.Asset(asset);
            Span<byte> h = stackalloc byte[16];
            stream.ReadExactly(h);
            if (!h[..4].SequenceEqual("BC4 "u8))
                throw new System.IO.InvalidDataException(
                    $"The earth's {asset} isn't a BC4 texture");
            // Width, height and level count follow the four magic bytes as little-endian ints.
            int width = BinaryPrimitives.ReadInt32LittleEndian(h[4..]);
            int height = BinaryPrimitives.ReadInt32LittleEndian(h[8..]);
            int count = BinaryPrimitives.ReadInt32LittleEndian(h[12..]);
            // These limits keep the block total below 2³¹: level 0 at 16384 × 16384 is 134,217,728
            // bytes and all levels together about a third more.
            if (width is < 4 or > 16384 || height is < 4 or > 16384 || width % 4 != 0 || height % 4 != 0
                || count is < 1 or > 15)
                throw new System.IO.InvalidDataException(
                    $"The earth's {asset} has a size of {width} × {height} in {count} levels");
            var levels = new (int, int)[count];
            int length = 0;
            for (int level = 0; level < count; level++)
            {
                // Each level halves the size, never below 1, and is counted in 4×4 blocks; e.g.
                // width 1024 at level 2 gives 64 columns and 512-byte rows.
                int columns = (Math.Max(1, width >> level) + 3) / 4, offset = length;
                length += columns * ((Math.Max(1, height >> level) + 3) / 4) * 8;
                levels[level] = (offset, columns * 8);
            }
            // The texture owns this memory: Dispose frees it, and the catch frees it when reading
            // fails.
            var blocks = Marshal.AllocHGlobal(length);
            try
            {
                // The compressed data starts right after the 16-byte header, where the stream now
                // stands.
                using var zlib = new ZLibStream(stream, CompressionMode.Decompress);
                var buffer = new byte[65536];
                for (int off = 0; off < length;)
                {
                    // Reads only as much as is still missing, so compressed data beyond the last
                    // level is never read.
                    int got = zlib.Read(buffer, 0, Math.Min(buffer.Length, length - off));
                    if (got == 0)
                        throw new System.IO.EndOfStreamException(
                            $"The earth's {asset} ends {length - off} bytes short");
                    Marshal.Copy(buffer, 0, blocks + off, got);
                    off += got;
                }
                return new GroundTexture(width, height, levels, blocks, length);
            }
            catch
            {
                Marshal.FreeHGlobal(blocks);
                throw;
            }
        }

        /// <summary>The texel value, 0..255, at a place.</summary>
        public byte At(GeoPoint p)
        {
            // Longitude is wrapped into [0,360), e.g. −190 becomes 350; the final modulo folds a
            // result that rounds up to Width back to 0.
            int x = (int)((((p.Lon + 180) % 360 + 360) % 360) / 360 * Width) % Width;
            // Latitude 90 maps to row 0, and −90 is clamped to the last row.
            int y = Math.Clamp((int)((90 - p.Lat) / 180 * Height), 0, Height - 1);
            return Texel(x, y);
        }

        public byte Texel(int x, int y)
        {
            // Blocks is zero after Dispose.
            if (Blocks == 0) throw new ObjectDisposedException(nameof(GroundTexture));
            // Only level 0 is read: block row y/4 times that row's bytes plus 8 per block column,
            // e.g. x 9, y 6 is one row in plus 16 bytes.
            ulong bits = (ulong)Marshal.ReadInt64(
                Blocks, y / 4 * Levels[0].Columns + x / 4 * 8);
            // The two endpoints are the block's first two bytes.
            int i = (int)(bits & 0xFF), j = (int)((bits >> 8) & 0xFF);
            // Each texel has a 3-bit code after the 16 endpoint bits, in row-major order inside
            // its block, e.g. texel (1,2) uses bits 43 to 45.
            int code = (int)((bits >> (16 + 3 * ((y % 4 * 4) + x % 4))) & 7);
            (int a, int b) = (i, j);
            // With a > b every code from 2 up blends between the endpoints in sevenths, e.g. 200
            // and 100 with code 2 give 1303 / 7 = 186; otherwise codes 2 to 5 blend in fifths and
            // 6 and 7 give 0 and 255. The +3 and +2 round to nearest.
            int v = code switch
            {
                0 => a,
                1 => b,
                _ when a > b => ((8 - code) * a + (code - 1) * b + 3) / 7,
                6 => 0,
                7 => 255,
                _ => ((6 - code) * a + (code - 1) * b + 2) / 5,
            };
            return (byte)v;
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (Blocks == 0) return;
            Marshal.FreeHGlobal(Blocks);
            Blocks = 0;
        }
    }

    /// <summary>The urban areas, indexed on a half-degree grid over every ring's box: which area a
    ///  place is <b>in</b> (<see cref="Containing"/>), which areas lights fall in
    ///  (<see cref="LitBy"/>), and random points inside an area (<see cref="DimPoints"/>,
    ///  <see cref="CityPoints"/>, <see cref="Somewhere"/>).</summary>
    internal sealed partial class AreaIndex
    {
        private readonly IReadOnlyList<Earth.UrbanArea> _areas;
        /// <summary>
        /// Key is (floor(lon·2), floor(lat·2)); each cell lists every area whose box touches it, in
        /// index order.
        /// </summary>
        private readonly Dictionary<(int, int), List<int>> _cells = new();
        private readonly GeoPoint[][] _dimPoints;
        // Each light's area and each light's points are looked up once and kept.
        private readonly ConcurrentDictionary<int, int> _lightAreas = new();
        private readonly ConcurrentDictionary<int, GeoPoint[]> _cityPoints = new();
        /// <summary>
        /// One counter per thread, so counts on one thread don't include searches on another.
        /// </summary>
        [ThreadStatic] private static int _searchesHere;
        /// <summary>How many times <see cref="Somewhere"/> has run on this thread.</summary>
        internal static int SearchesHere => _searchesHere;

        public AreaIndex(IReadOnlyList<Earth.UrbanArea> areas)
        {
            _areas = areas;
            _dimPoints = new GeoPoint[areas.Count][];
            // Every area gets a box, including those kept out of the grid, so Box, RoughKm2 and
            // the random points still work for them.
            _boxes = new (double, double, double, double)[areas.Count];
            for (int k = 0; k < areas.Count; k++)
            {
                var ring = areas[k].Ring;
                double minLon = ring.Min(p => p.Lon), minLat = ring.Min(p => p.Lat);
                double maxLon = ring.Max(p => p.Lon), maxLat = ring.Max(p => p.Lat);
                _boxes[k] = (minLon, minLat, maxLon, maxLat);
                // A box wider than half the globe stays out of the grid.
                if (maxLon - minLon > 180) continue;
                // A box from lon 10.2 to 10.9 covers columns 20 and 21.
                for (int x = (int)Math.Floor(minLon * 2); x <= (int)Math.Floor(maxLon * 2); x++)
                    for (int y = (int)Math.Floor(minLat * 2); y <= (int)Math.Floor(maxLat * 2); y++)
                    {
                        if (!_cells.TryGetValue((x, y), out var cell)) _cells[(x, y)] = cell = new List<int>();
                        cell.Add(k);
                    }
            }
        }

        public int Count => _areas.Count;
        public GeoPoint[] Ring(int k) => _areas[k].Ring;
        public (double MinLon, double MinLat, double MaxLon, double MaxLat) Box(int k) => _boxes[k];
        private readonly (double MinLon, double MinLat, double MaxLon, double MaxLat)[] _boxes;

        /// <summary>The index of the urban area a point is inside, or null if there's no urban area
        /// there.</summary>
        public int? Containing(GeoPoint p)
        {
            // Only the point's own cell is searched; where rings overlap the lowest index wins.
            if (!_cells.TryGetValue(((int)Math.Floor(p.Lon * 2), (int)Math.Floor(p.Lat * 2)), out var near)) return null;
            foreach (int k in near)
                if (Inside(_areas[k].Ring, p)) return k;
            return null;
        }

        /// <summary>An area's rough size in km², from its box at the middle latitude's 111 km per
        /// degree, halved.</summary>
        public double RoughKm2(int k)
        {
            // A 1° × 1° box centred at latitude 60 gives 111 · 0.5 · 111 · 0.5 = 3080.25.
            var (minLon, minLat, maxLon, maxLat) = _boxes[k];
            return (maxLon - minLon) * 111 * Math.Cos((minLat + maxLat) / 2 * Math.PI / 180)
                * (maxLat - minLat) * 111 * 0.5;
        }

        /// <summary>Which areas hold a light with a level above zero. The answer for the last list
        /// is kept and returned again when the same list comes back.</summary>
        public bool[] LitBy(IReadOnlyList<(GeoPoint P, double Level)> lights)
        {
            var last = _lit;
            // Lists are compared by reference, and a match returns the same array as before.
            if (last is not null && last.For == lights) return last.Lit;
            var now = new bool[_areas.Count];
            foreach (var light in lights)
                if (light.Level > 0 && Containing(light.P) is int k) now[k] = true;
            _lit = new LitAreas(lights, now);
            return now;
        }
        private LitAreas? _lit;

        /// <summary>Which urban area a light is in, memoised; null if none.</summary>
        public int? AreaOfLight(int light, GeoPoint at)
        {
            if (!_lightAreas.TryGetValue(light, out int area))
                _lightAreas[light] = area = Containing(at) ?? -1;
            return area >= 0 ? area : null;
        }

        /// <summary>Up to <paramref name="count"/> points inside an area for a light, drawn once
        /// and kept.</summary>
        public GeoPoint[] CityPoints(int light, int area, int count)
        {
            if (!_cityPoints.TryGetValue(light, out var points))
                _cityPoints[light] = points = Draw(area, count, new Rng((uint)(light * -1640531535 + 5)));
            return points;
        }

        /// <summary>Between 2 and 40 points inside an area, one per 30 km², drawn once and kept.</summary>
        public GeoPoint[] DimPoints(int k) =>
            _dimPoints[k] ??= Draw(k, Math.Clamp((int)(RoughKm2(k) / 30), 2, 40),
                new Rng((uint)(k * -2048144777 + 3)));

        /// <summary>
        /// Returns fewer than count points when some searches find nothing inside.
        /// </summary>
        private GeoPoint[] Draw(int k, int count, Rng rnd)
        {
            var points = new List<GeoPoint>(count);
            Func<double> next = rnd.Next;
            for (int i = 0; i < count; i++)
                if (Somewhere(k, next) is { } p) points.Add(p);
            return points.ToArray();
        }

        /// <summary>A random point inside an area, tried twelve times within its box; null if none
        /// fell inside.</summary>
        public GeoPoint? Somewhere(int k, Func<double> next)
        {
            // Counted on every call, whether or not a point is found.
            _searchesHere++;
            var (minLon, minLat, maxLon, maxLat) = _boxes[k];
            for (int i = 0; i < 12; i++)
            {
                // Each try draws latitude then longitude, so a given sequence always gives the
                // same point.
                var p = new GeoPoint(minLat + next() * (maxLat - minLat), minLon + next() * (maxLon - minLon));
                if (Inside(_areas[k].Ring, p)) return p;
            }
            return null;
        }

        /// <summary>Whether a point lies inside a ring, by the even-odd rule.</summary>
        public static bool Inside(GeoPoint[] ring, GeoPoint p)
        {
            bool inside = false;
            // j trails i and starts at the last vertex, so the last-to-first edge closes the ring.
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                GeoPoint a = ring[i], b = ring[j];
                // Only edges that straddle the point's latitude count, half-open so a vertex at
                // that latitude counts once, which also keeps b.Lat − a.Lat from being zero; each
                // crossing east of the point flips the answer.
                if (a.Lat > p.Lat != b.Lat > p.Lat
                    && p.Lon < (b.Lon - a.Lon) * (p.Lat - a.Lat) / (b.Lat - a.Lat) + a.Lon)
                    inside = !inside;
            }
            return inside;
        }

        private sealed partial record LitAreas(IReadOnlyList<(GeoPoint P, double Level)> For, bool[] Lit);
    }
}
