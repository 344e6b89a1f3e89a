/*
 * Loads the earth's embedded land, night lights, borders and cities once and shares them, then
 * draws borders and places city names on a globe view through the camera. Each dataset sits in a
 * Lazy that is built on first read, and Warm and WarmLayers force those reads early. MapZoom turns
 * the ground under a short screen stretch into a map zoom level. That level picks the border set
 * in DrawBorders and decides which cities CityMarks lays out. CityMarks builds each city's art
 * through the shared CityMarksMade cache, and DrawCities later places those marks at their
 * projected points. The small vector helpers at the end do all the angle and midpoint math on unit
 * vectors.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls;

public static partial class Earth
{
    const double NearBordersFrom = 5.0;   // zoom where the finer national borders take over
    const double StatesFrom      = 4.5;   // zoom where state and province lines show
    internal const double CountryWidth = 0.9;   // the national border's stroke
    internal const double StateWidth   = 0.8;   // and the states' — a touch finer
    internal const double DisputedOn   = 4.0;   // the disputed ink's dash and…
    internal const double DisputedOff  = 4.0;   // …its gap: 4 by 4

    // A city shows once the map zoom is this far past its own.
    const double CityLater = 1.5;
    const double CityFade  = 0.6;   // clicks over which a city's ink fades in

    // The name's size, the dot's radius, and the gap between dot and name.
    const double CitySize = 10.5, CityDot = 1.6, CityGap = 5;
    /// <summary>
    /// CityMarks stops placing cities once this many have been accepted.
    /// </summary>
    const int    MostCities = 120;
    // Each city's dot and name drawn once and reused, keyed on the name, night, scale and fade step.
    static readonly System.Collections.Generic.Dictionary<(string Name, bool Night, double Dpi, int Fade), (Drawing Art, Size Type)> CityMarksMade = new();

    /// <summary>
    /// These lists come from lazily read assets, so the first access on any thread parses the file.
    /// </summary>
    internal static IReadOnlyList<BorderLine> FarBorderLines  => FarBorders.Value;
    internal static IReadOnlyList<BorderLine> NearBorderLines => NearBorders.Value;
    internal static IReadOnlyList<BorderLine> StateLines      => StateBorders.Value;

    /// <summary>The cities, in the order of the zoom they show from.</summary>
    internal static IReadOnlyList<City> Cities => CityData.Value;

    /// <summary>Loads the borders, cities, urban areas and roads ahead of their first use.</summary>
    static void WarmLayers()
    {
        // Each read only forces its Lazy to build, so a later draw does not pay the parsing cost.
        _ = FarBorders.Value;
        _ = NearBorders.Value;
        _ = StateBorders.Value;
        _ = CityData.Value;
        _ = UrbanIndex;
        _ = Roads;
    }

    /// <summary>
    /// Lazy's default mode builds each array at most once, even when several threads ask at the
    /// same time.
    /// </summary>
    static readonly Lazy<BorderLine[]> FarBorders   = new(() => ReadBorders("borders.txt"));
    static readonly Lazy<BorderLine[]> NearBorders  = new(() => ReadBorders("borders10.txt"));
    static readonly Lazy<BorderLine[]> StateBorders = new(() => ReadBorders("states.txt"));
    static readonly Lazy<City[]> CityData = new(() => ReadCities());

    /// <summary>Reads one border file: a line per border, a 'D' in front for a disputed one, then its
    /// longitude,latitude points.</summary>
    static BorderLine[] ReadBorders(string name)
    {
        var list = new List<BorderLine>();
        using var sr = new StreamReader(Asset(name));
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // The first character is the disputed flag and the second a separator, so points start
            // at index 2 and shorter lines cannot hold any.
            if (line.Length < 3) continue;
            // The file gives longitude,latitude, so the two fields are swapped into GeoPoint's
            // latitude-first order.
            var points = line[2..].Split(' ').Select(p => p.Split(','))
                                  .Select(p => new GeoPoint(
                                      double.Parse(p[1], CultureInfo.InvariantCulture),
                                      double.Parse(p[0], CultureInfo.InvariantCulture))).ToArray();
            // Lines with one point are dropped, because a border needs at least one segment.
            if (points.Length > 1) list.Add(new BorderLine(points, line[0] == 'D'));
        }
        return list.ToArray();
    }

    /// <summary>Reads the cities: latitude, longitude, the zoom they show from, and the name.</summary>
    static City[] ReadCities()
    {
        var list = new List<City>();
        using var sr = new StreamReader(Asset("cities.txt"));
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // Splitting into at most four parts keeps spaces inside the name, and lines with fewer
            // fields are skipped.
            var parts = line.Split(' ', 4);
            if (parts.Length >= 4)
                list.Add(new City(new GeoPoint(
                    double.Parse(parts[0], CultureInfo.InvariantCulture),
                    double.Parse(parts[1], CultureInfo.InvariantCulture)),
                    double.Parse(parts[2], CultureInfo.InvariantCulture), parts[3]));
        }
        // The array keeps the file's order, and CityMarks relies on that order rising by zoom.
        return list.ToArray();
    }

    /// <summary>The map zoom level the view shows at its focus, from the ground a short stretch of screen covers there.
    /// </summary>
    internal static double MapZoom(EarthView view, Size size)
    {
        // An empty or collapsed view has no ground to measure, so it reads as zoom 1.
        if (size.Width < 1 || size.Height < 1) return 1;

        return MapZoom(new Camera(view, size), view, size);
    }

    /// <summary>The same reading against a camera already built — a caller that asks it other questions shouldn't build
    /// it twice over.</summary>
    internal static double MapZoom(Camera cam, EarthView view, Size size)
    {
        // This overload can be called directly, so it repeats the size guard.
        if (size.Width < 1 || size.Height < 1) return 1;

        // AtX and AtY are fractions of the view, so the focus is measured there rather than at the
        // screen centre.
        var middle = new Point(size.Width * view.AtX, size.Height * view.AtY);
        // Both the focus and a point PinReach pixels to its right must land on the globe; if
        // either misses, the zoom falls back to 1.
        if (cam.Unproject(middle) is not { } mid || cam.Unproject(middle + new Vector(PinReach, 0)) is not { } east)
            return 1;

        // The angle between the two ground points, in radians and scaled by the earth's radius in
        // metres, is spread over PinReach pixels; the 0.001 floor keeps the logarithm finite.
        var ground = Math.Max(Degrees(mid, east) * Rad * 6_371_000 / PinReach, 0.001);  // metres of ground per pixel
        // The cosine floor of 0.05 keeps the value bounded near the poles; halving the ground per
        // pixel adds exactly one to the zoom.
        return Math.Log2(156543.03 * Math.Max(0.05, Math.Cos(mid.Lat * Rad)) / ground);
    }

    /// <summary>Whether the spot under the camera is past dusk at <paramref name="utc"/>, by the same blend the night
    /// shading uses.</summary>
    internal static bool SkyIsNight(EarthView view, Size size, DateTime utc)
    {
        // The point under the camera is compared with the subsolar direction, and a blend above
        // 0.5 counts as night.
        return NightBlend(Dot(new Camera(view, size).Nadir, Vec(Subsolar(utc)))) > 0.5;
    }

    /// <summary>Whether the zoom takes the finer national borders, and whether it shows the states.</summary>
    internal static (bool Near, bool States) BorderBand(double zoom) =>
        (zoom >= NearBordersFrom, zoom >= StatesFrom);

    /// <summary>The national and state border colours, by day or by night.</summary>
    internal static (long Nation, long State) BorderInk(bool night) =>
        night ? (0x669CC1FF, 0x479CC1FF) : (0x663D3427, 0x473D3427);

    /// <summary>The state, national and disputed borders near the target, the finer national set once zoomed in.</summary>
    static void DrawBorders(DrawingContext dc, Camera cam, Rect box, GeoPoint target, double zoom, bool night, bool draft = false)
    {
        // At zoom 4.7 the states show but the coarser national set is still used, since StatesFrom
        // is below NearBordersFrom.
        var (nationY, stateY) = BorderBand(zoom);
        var (nationColor, stateColor) = BorderInk(night);
        // The finer set is limited to lines near the target (40), while 180 turns the nearness
        // filter off entirely.
        int around = nationY ? 40 : 180;

        // States are drawn first, so the national ink lands on top where the two overlap.
        if (stateY && !draft)
        {
            // States only in the final frame, not the draft.
            var states = BorderGeometry(cam, box, target, around, StateBorders.Value, false);
            if (states is not null) dc.DrawGeometry(null, Stroke(stateColor, StateWidth), states);
        }

        var lines = (nationY ? NearBorders : FarBorders).Value;
        if (BorderGeometry(cam, box, target, around, lines, false) is { } nation)
            dc.DrawGeometry(null, Stroke(nationColor, CountryWidth), nation);
        // Disputed lines come from the same set in a second pass, drawn with the dashed pen.
        if (BorderGeometry(cam, box, target, around, lines, true) is { } disputed)
            dc.DrawGeometry(null, Stroke(nationColor, CountryWidth, DisputedOn, DisputedOff), disputed);
    }

    /// <summary>One set of border lines near the target, filled in every quarter degree across the dateline, broken where
    /// they pass behind the globe and cut to the box; null when none of it shows.
    /// </summary>
    static StreamGeometry? BorderGeometry(Camera cam, Rect box, GeoPoint target, double around,
                                          IReadOnlyList<BorderLine> lines, bool disputed)
    {
        var g = new StreamGeometry();
        bool any = false;

        // The one point list is reused for every run, and End empties it after each cut.
        var pts = Points();
        using (var ctx = g.Open())
        {
            // A run is handed to Cut only with two or more points, and any turns true once a Cut
            // call reports true.
            void End() {
                if (pts.Count > 1) any |= Cut(ctx, pts, box, 0, false);
                pts.Clear();
            }

            foreach (var bl in lines)
            {
                if (bl.Disputed != disputed) continue;
                // A line is kept when any one of its points passes Near; at 180 every line is
                // kept.
                if (around < 180)
                {
                    bool near = false;
                    foreach (var p in bl.Points)
                        if (Near(p, target, around)) { near = true; break; }
                    if (!near) continue;
                }
                pts.Clear();
                for (int i = 0; i + 1 < bl.Points.Length; i++)
                {
                    var p = bl.Points[i];
                    // Interpolation starts from p and adds fractions of the wrapped difference l,
                    // so a filled-in longitude can run past ±180.
                    var l = Wrap(bl.Points[i + 1].Lon - p.Lon);

                    // A step is at most a quarter degree: a segment moving 0.6° in latitude and
                    // 0.8° in longitude is 1.0° long, giving 4 steps.
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(
                        Math.Pow(bl.Points[i + 1].Lat - p.Lat, 2) + l * l) / 0.25));
                    // After the first segment, s starts at 1 so the vertex shared with the
                    // previous segment is not added twice.
                    for (int s = i != 0 ? 1 : 0; s <= steps; s++)
                    {
                        var f = new GeoPoint(p.Lat + (bl.Points[i + 1].Lat - p.Lat) * s / steps,
                                             p.Lon + l * s / steps);
                        if (cam.At(f) is { } q) pts.Add(q);
                        else End();  // behind the limb: the run so far ends here
                    }
                }
                // Each border line ends its own run, so separate lines are never joined.
                End();
            }
        }

        // A geometry that drew nothing is discarded, and DrawBorders then skips that stroke.
        if (!any) return null;
        g.Freeze();
        return g;
    }

    /// <summary>The cities to name in <paramref name="view"/>: a dot, and the name set off to its right, each kept clear
    /// of the view's labels and pins, of <paramref name="keepClear"/>, and of the cities placed before it.</summary>
    internal static IReadOnlyList<CityMark> CityMarks(EarthView view, Size size,
            IReadOnlyList<Rect> keepClear, bool night, double dpiScale, GeoPoint? sun = null)
    {
        if (size.Width < 1 || size.Height < 1) return Array.Empty<CityMark>();

        ReadFaces();
        var cam  = new Camera(view, size);
        // Cities show 1.5 zoom levels after their own value: at map zoom 8 the band is 6.5.
        var band = MapZoom(view, size) - CityLater;

        var clear = new List<Rect>(keepClear);
        foreach (var l in view.Labels)
            if (cam.At(l.At) is { } lp)
            {
                // A label's block starts as a 20 by 16 box left of its point and grows to cover
                // each laid-out line, padded 4 px on each side.
                var block = new Rect(lp.X - 20, lp.Y - 8, 20, 16);
                foreach (var (line, at, _) in Layout(l, lp, Brushes.Black, Brushes.Black, Brushes.Black, 1.0))
                    block.Union(new Rect(at.X - 4, at.Y, line.Width + 8, line.Height));
                clear.Add(block);
            }

        foreach (var pn in view.Pins)
            if (cam.At(pn.At) is { } lp)
                clear.Add(new Rect(lp.X - 10, lp.Y - 10, 20, 20));
        var box = new Rect(size);

        var nightInk = (Brush: (Brush)Solid(0xFFD6DEEA), Pen: Stroke(0xB00B1626, MajorRoadWidth),
                        Halo: Stroke(0xB00B1626, MajorRoadWidth + 1.2));
        var dayInk   = (Brush: (Brush)Solid(0xFF263547), Pen: Stroke(0xB0F3EFE2, MajorRoadWidth),
                        Halo: Stroke(0xB0F3EFE2, MajorRoadWidth + 1.2));
        var sunDir = sun is { } s ? Vec(s) : default;
        var face = Sans(FontWeights.Normal);
        var marks = new List<CityMark>();

        foreach (var c in CityData.Value)
        {
            // Because cities are ordered by zoom, the first one past the band ends the loop.
            if (c.Zoom > band) break;   // ordered by zoom
            if (cam.At(c.At) is not { } at) continue;
            if (!box.Contains(at)) continue;
            // This cheap test on the dot area alone drops a city before its text is built.
            var dot = new Rect(at.X - CityDot - 1, at.Y - 4, 5.2, 8);
            if (clear.Exists(r => r.IntersectsWith(dot))) continue;

            Brush ink; Pen pen, halo;
            // With a sun given, each city picks its ink by its own side of the terminator; without
            // one, the caller's night flag holds for all.
            bool lit = sun is null ? night : NightBlend(Dot(Vec(c.At), sunDir)) > 0.5;
            (ink, pen, halo) = lit ? nightInk : dayInk;

            // Fade runs from 0 to 20 over CityFade zoom: at band 6.5, a city of zoom 6 gets
            // round(0.5/0.6 × 20) = 17.
            int fade = (int)Math.Round(Math.Clamp((band - c.Zoom) / CityFade, 0, 1) * 20);
            var (art, Type) = CityMarkOf(c.Name, lit, dpiScale, fade, face, ink, pen, halo);
            // The name starts CityDot+CityGap = 6.6 px right of the point and the box starts 2.6
            // px left of it, so the width is 9.2 plus the text.
            var room = new Rect(at.X - CityDot - 1, at.Y - Type.Height / 2, 9.2 + Type.Width, Type.Height);
            if (!box.Contains(room)) continue;

            // The 3 by 1 padding is kept between neighbours, and the accepted area then blocks
            // every later city.
            var whole = Rect.Inflate(room, 3, 1);
            if (clear.Exists(r => r.IntersectsWith(whole))) continue;

            clear.Add(whole);
            // The box is stored relative to the city point, which makes it match DrawCities'
            // translated drawing.
            marks.Add(new CityMark(c.At, art, new Rect(room.X - at.X, room.Y - at.Y, room.Width, room.Height)));
            if (marks.Count >= MostCities) break;
        }

        return marks;
    }

    /// <summary>Whether the cities laid out for <paramref name="last"/> still hold for this view, size, scale, sun and
    /// keep-clear areas.</summary>
    static bool SameCities(EarthFrame last, EarthView view, Size size, double dpiScale,
                           EarthDetail detail, DateTime? sun, bool sunLook)
        => last.Size == size
        && Math.Abs(last.Dpi - dpiScale) < 1e-6
        && SameCamera(last.View, view)
        && last.SunLook == sunLook
        && (!sunLook || SameSun(last.Sun, sun))
        && (ReferenceEquals(last.View.Labels, view.Labels) || last.View.Labels.SequenceEqual(view.Labels))
        && last.Detail is { } lastDetail
        && lastDetail.KeepClear.SequenceEqual(detail.KeepClear);

    /// <summary>One city's dot and name, drawn once and kept (<see cref="CityMarksMade"/>).</summary>
    static (Drawing Art, Size Type) CityMarkOf(string name, bool night, double dpiScale,
        int fade, Typeface face, Brush ink, Pen ring, Pen halo)
    {
        // The scale is rounded to two places, so scales that differ only beyond that share one
        // cached drawing.
        var key = (name, night, Math.Round(dpiScale, 2), fade);
        lock (CityMarksMade)
        if (CityMarksMade.TryGetValue(key, out var made)) return made;

        var type = Text(name, face, CitySize, ink, dpiScale);
        // Opacity rises with fade: by day, fade 17 gives 0.66 × (0.35 + 0.65 × 17/20) ≈ 0.596.
        var group = new DrawingGroup { Opacity = (night ? CityFade : .66) * (.35 + .65 * fade / 20.0) };
        using (var dc = group.Open())
        {
            // The dot sits at the origin, and the name is vertically centred on it.
            dc.DrawEllipse(ink, ring, new Point(0, 0), CityDot, CityDot);
            var off = new Point(CityDot + CityGap, -type.Height / 2);
            // The halo outline of the text is drawn before the text, so the letters sit on top of
            // it.
            dc.DrawGeometry(null, halo, type.BuildGeometry(off));
            dc.DrawText(type, off);
        }
        group.Freeze();
        var result = (Art: (Drawing)group, Type: new Size(type.Width, type.Height));
        lock (CityMarksMade)
        {
            // The cache is emptied whole once it reaches 4000 entries, which keeps its size
            // bounded.
            if (CityMarksMade.Count >= 4000) CityMarksMade.Clear();
            CityMarksMade[key] = result;
        }
        return result;
    }

    static void DrawCities(DrawingContext dc, Camera cam, IReadOnlyList<CityMark> marks)
    {
        // Marks are projected again with the current camera, and any that now fall behind the
        // globe are skipped.
        foreach (var mark in marks)
            if (cam.At(mark.At) is { } p)
            {
                dc.PushTransform(new TranslateTransform(p.X, p.Y));
                dc.DrawDrawing(mark.Mark);
                dc.Pop();
            }
    }

    // ---- small math ----

    const double Rad = Math.PI / 180;

    /// <summary>The angle between two points, seen from the earth's centre, in degrees.</summary>
    public static double Degrees(GeoPoint a, GeoPoint b) =>
        Math.Acos(Math.Clamp(Dot(Vec(a), Vec(b)), -1.0, 1.0)) / Rad;

    /// <summary>The place halfway between two: along the arc between them, not between their numbers.</summary>
    public static GeoPoint Middle(GeoPoint a, GeoPoint b)
    {
        // The normalised sum of the unit vectors bisects the arc: (0,0) and (0,90) give
        // (1,1,0)/√2, which is latitude 0, longitude 45.
        var s = Norm(Add(Vec(a), Vec(b)));
        return new GeoPoint(Math.Asin(s.Z) / Rad, Math.Atan2(s.Y, s.X) / Rad);
    }

    /// <summary>
    /// X points to latitude 0, longitude 0, Y to longitude 90 on the equator, and Z to the north
    /// pole.
    /// </summary>
    static V3 Vec(GeoPoint p)
    {
        var lat = p.Lat * Rad;
        return new V3(Math.Cos(lat) * Math.Cos(p.Lon * Rad), Math.Cos(lat) * Math.Sin(p.Lon * Rad), Math.Sin(lat));
    }

    static V3 Add(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    static V3 Sub(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    static V3 Mul(V3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);

    static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    static V3 Cross(V3 a, V3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    static V3 Norm(V3 a) => Mul(a, 1 / Math.Sqrt(Dot(a, a)));

    /// <summary>
    /// Assets are embedded resources named with an "Earth." prefix, and a missing one throws rather
    /// than returning null.
    /// </summary>
    static Stream Asset(string name)
        => typeof(Earth).Assembly.GetManifestResourceStream("Earth." + name)
           ?? throw new FileNotFoundException($"The earth's {name} isn't in the app");

    /// <summary>Loads the land, the lights, the borders, the cities and the roads ahead of their first use.</summary>
    public static void Warm()
    {
        _ = LandData.Value;
        _ = LightsData.Value;
        WarmLayers();
    }

    static readonly Lazy<List<GeoPoint[]>> LandData = new(ReadLand);

    static List<GeoPoint[]> Land() => LandData.Value;

    /// <summary>The land outlines, as rings of points.</summary>
    internal static IReadOnlyList<GeoPoint[]> LandRings => LandData.Value;
    internal static IReadOnlyList<(GeoPoint At, double Pop)> LightPoints => LightsData.Value;

    /// <summary>A point as a unit vector from the earth's centre.</summary>
    internal static double[] Unit(GeoPoint p) => Vec(p).ToArray();

    // The file gives longitude,latitude; a GeoPoint takes latitude first.
    static List<GeoPoint[]> ReadLand()
    {
        var rings = new List<GeoPoint[]>();
        using var sr = new StreamReader(Asset("land.txt"));
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // Blank lines are skipped, and every other line becomes one ring with no minimum point
            // count.
            if (line.Length == 0) continue;
            rings.Add(line.Split(' ').Select(p => p.Split(','))
                          .Select(p => new GeoPoint(
                              double.Parse(p[1], CultureInfo.InvariantCulture),
                              double.Parse(p[0], CultureInfo.InvariantCulture))).ToArray());
        }
        return rings;
    }

    static readonly Lazy<(GeoPoint At, double Pop)[]> LightsData = new(ReadLights);

    static (GeoPoint At, double Pop)[] ReadLights()
    {
        var pts = new List<(GeoPoint, double)>();
        using var sr = new StreamReader(Asset("lights.txt"));
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // Unlike land and borders, lights rows give latitude first, then longitude, then the
            // weight stored as Pop.
            var row = line.Split(' ');
            if (row.Length >= 3)
                pts.Add((new GeoPoint(
                    double.Parse(row[0], CultureInfo.InvariantCulture),
                    double.Parse(row[1], CultureInfo.InvariantCulture)),
                    double.Parse(row[2], CultureInfo.InvariantCulture)));
        }
        return pts.ToArray();
    }

    /// <summary>Whether two views look from the same place, at the same point, the same way.</summary>
    public static bool SameCamera(EarthView a, EarthView b) =>
        Same(a.Camera, b.Camera) && Same(a.Target, b.Target)
        && Math.Abs(a.Altitude - b.Altitude) < 1e-9
        && Math.Abs(a.AtX - b.AtX) < 1e-9 && Math.Abs(a.AtY - b.AtY) < 1e-9
        && Math.Abs(a.Heading - b.Heading) < 1e-9 && Math.Abs(a.Bank - b.Bank) < 1e-9;

    /// <summary>
    /// Both coordinates must match within 1e-9 degrees.
    /// </summary>
    static bool Same(GeoPoint a, GeoPoint b) =>
        Math.Abs(a.Lat - b.Lat) < 1e-9 && Math.Abs(a.Lon - b.Lon) < 1e-9;
}
