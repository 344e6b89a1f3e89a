/*
 * Builds and draws map frames in layers. Paint assembles an EarthFrame from a base and soft layer,
 * either reused from an earlier frame or freshly built, plus general marks and city marks. Draw
 * and DrawSoft composite those layers with edge fades and an optional veil. Picture renders a
 * frame to a frozen bitmap and keeps a few in a shared cache. Brushes and pens are interned in
 * shared dictionaries and frozen, and Cut splits an outline into the runs inside a padded box
 * while carrying the dash phase across the dropped stretches.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelveRo.App.Themes;

namespace BelveRo.App.Controls;

public static partial class Earth
{
    /// <summary>Paint the frame: the base and the soft layer, taken from <paramref name="reuse"/> when
    /// its size, style, DPI, camera, sun and detail still match, then the marks. City marks are
    /// reused from <paramref name="reuse"/> while they still hold. <paramref name="sun"/> times the
    /// base layer's day-and-night split.</summary>
    public static EarthFrame Paint(EarthView view, Size size, bool night, double dpiScale = 1,
        bool draft = false, EarthFrame reuse = null, DateTime? sun = null, bool sunLook = false, EarthDetail detail = null,
        bool? marksNight = null, bool? fadesNight = null, double veil = 0)
    {
        // When no separate style is given for the marks or fades, they follow the base's night
        // flag.
        var marksNightNow = marksNight ?? night;
        var fadesNightNow = fadesNight ?? night;
        // The camera is offset by Margin and the drawing area grows by Margin on every side, so
        // layers are painted with a border beyond the visible size; MarginShift is pushed around
        // them when drawing.
        var camera = new Camera(view, size, new Vector(Margin, Margin));
        var area = new Size(size.Width + Margin * 2, size.Height + Margin * 2);
        var borders = detail?.Borders == true;
        var ground = (Urban: detail?.Urban == true, Roads: detail?.Roads == true);
        // A draft request may reuse a full-quality frame, but a full request never reuses a draft.
        // Sun times within five minutes count as equal, and DPI is compared with a small tolerance
        // to absorb floating-point noise.
        var reusable = reuse is not null
            && reuse.Size == size && reuse.Night == night
            && Math.Abs(reuse.Dpi - dpiScale) < 1e-6
            && (draft || !reuse.Draft) && SameCamera(reuse.View, view) && SameSun(reuse.Sun, sun) && reuse.SunLook == sunLook
            && reuse.Borders == borders && reuse.Ground == ground;
        var (under, ride) = reusable ? (reuse.Base, reuse.Soft)
            : Base(view, camera, area, night, dpiScale, draft, sun, sunLook, borders, ground.Urban, ground.Roads);
        // City marks are reused when the earlier frame has some with the same night style and
        // either this is a draft or SameCities says they still hold. Otherwise they are rebuilt,
        // and the subsolar point is passed only when sunLook is on and a sun time exists. Without
        // Cities in the detail the list is empty.
        var liveMarks = detail?.Cities == true
            ? (reuse is { Cities.Count: > 0 } cached && cached.MarksNight == marksNightNow
                && (draft || SameCities(cached, view, size, dpiScale, detail, sun, sunLook))
                ? cached.Cities
                : CityMarks(view, size, detail.KeepClear, marksNightNow, dpiScale, sunLook && sun is { } s ? Subsolar(s) : null))
            : [];
        // The last argument is true only when the fades' style differs from the marks' style.
        var marks = Marks(view, camera, area, marksNightNow, dpiScale, draft, liveMarks, fadesNightNow != marksNightNow);
        // On reuse the frame keeps the earlier sun time, so later SameSun checks compare against
        // the time the base was actually drawn for, and slow drift eventually forces a repaint.
        return new EarthFrame(view, size, night, dpiScale, draft, under, marks, ride)
        {
            Sun = reusable ? reuse.Sun : sun,
            SunLook = sunLook,
            Borders = borders,
            Ground = ground,
            Cities = liveMarks,
            MarksNight = marksNightNow,
            FadesNight = fadesNightNow,
            Veil = veil,
            Detail = detail,
        };
    }

    /// <summary>
    /// When both are present they match if under five minutes apart, so 12:00 and 12:04 match but
    /// 12:00 and 12:05 do not. Two nulls match, and a null never matches a time.
    /// </summary>
    private static bool SameSun(DateTime? a, DateTime? b) => a is { } s && b is { } t
        ? Math.Abs((s - t).TotalMinutes) < 5 : a is null && b is null;

    /// <summary>Lat/lon where the sun stands overhead at an instant, to about a degree.</summary>
    public static GeoPoint Subsolar(DateTime utc)
    {
        // Mod keeps results in [0, m) even for negative x, e.g. Mod(-30, 360) = 330, which happens
        // for instants before the reference day.
        static double Mod(double x, double m) => (x % m + m) % m;
        // Milliseconds since the Unix epoch become fractional days, and the two constants shift
        // the count so d is zero at the instant the formula's coefficients are measured from.
        var d = (utc - DateTime.UnixEpoch).TotalMilliseconds / 86400000 + 2440587.5 - 2451545.0;
        var meanLong = Mod(280.460 + 0.9856474 * d, 360);
        var meanAnomaly = Mod(357.528 + 0.9856003 * d, 360) * Rad;
        // The sun's ecliptic longitude is the mean longitude plus two correction terms in the
        // anomaly, converted to radians.
        var longitude = (meanLong + 1.915 * Math.Sin(meanAnomaly) + 0.02 * Math.Sin(2 * meanAnomaly)) * Rad;
        var tilt = (23.439 - 0.0000004 * d) * Rad;
        var rightAscension = Math.Atan2(Math.Cos(tilt) * Math.Sin(longitude), Math.Cos(longitude));
        var declination = Math.Asin(Math.Sin(tilt) * Math.Sin(longitude));
        // Sidereal time in hours is wrapped to one day and turned into degrees. Subtracting it
        // from the right ascension gives the longitude, which Turned brings back into range.
        var gmst = Mod(18.697374558 + 24.06570982441908 * d, 24) * 15;
        return new GeoPoint(declination / Rad, EarthView.Turned(rightAscension / Rad - gmst));
    }

    /// <summary>The direction of the subsolar point as a vector's three components.</summary>
    internal static (double X, double Y, double H) SunWay(GeoPoint subsolar)
    {
        var v = Vec(subsolar);
        return (v.X, v.Y, v.Z);
    }

    /// <summary>Local mean time of day (the hour on the clock the sun marks there), tagged as the sun's
    /// rather than a zone's.</summary>
    public static string LocalTimeLine(GeoPoint at, DateTime utc) =>
        string.Create(CultureInfo.InvariantCulture, $"Local time about {utc.AddHours(at.Lon / 15):HH:mm} (by the sun)");

    /// <summary>Draw the soft layer and the marks, then the veil if any, then the edge fades.</summary>
    public static void DrawSoft(DrawingContext dc, EarthFrame frame)
    {
        // Soft and Marks were drawn in margin-offset coordinates, so they go inside the shift; the
        // veil and fades use the frame's own rectangle.
        dc.PushTransform(MarginShift);
        dc.DrawDrawing(frame.Soft);
        dc.DrawDrawing(frame.Marks);
        dc.Pop();
        // A flat veil over the whole frame, in the fades' style.
        if (frame.Veil > 0)
            dc.DrawRectangle(Solid(((long)Math.Round(frame.Veil * 255) << 24)
                | (frame.FadesNight ? 0x00000814L : 0x00EEF3F8L)), null, new Rect(frame.Size));
        // The fades go after the veil so they overlay it. The veil's top byte is Veil times 255,
        // so a Veil of 0.5 rounds to 128 for about half cover.
        Fades(dc, new Rect(frame.Size), frame.FadesNight);
    }

    /// <summary>Draw the base and the marks, with the edge fades unless <paramref name="fades"/> is off;
    /// marks that go over the fades are drawn after them.</summary>
    public static void Draw(DrawingContext dc, EarthFrame frame, bool fades = true)
    {
        // When some marks belong above the fades, the order becomes base, fades, marks; otherwise
        // it is base, marks, fades. The fades are drawn without the margin shift, so the transform
        // is popped around them and pushed again.
        var frontMarks = fades && frame.MarksOverFades;
        dc.PushTransform(MarginShift);
        dc.DrawDrawing(frame.Base);
        if (frontMarks)
        {
            dc.Pop();
            Fades(dc, new Rect(frame.Size), frame.FadesNight);
            dc.PushTransform(MarginShift);
        }
        dc.DrawDrawing(frame.Marks);
        dc.Pop();
        if (fades && !frontMarks) Fades(dc, new Rect(frame.Size), frame.FadesNight);
    }

    /// <summary>The edge fades in one style's colours, over the given area.</summary>
    public static void Fades(DrawingContext dc, Rect area, bool night)
    {
        // Both rectangles fill the same area, and each brush's gradient decides where it shows.
        var (top, bottom) = DayFades;
        if (night)
            (top, bottom) = NightFades;
        dc.DrawRectangle(top, null, area);
        dc.DrawRectangle(bottom, null, area);
    }

    /// <summary>One style's pair of edge fades, built once and frozen.</summary>
    private static (Brush, Brush) FadeBrushes(bool night)
    {
        var fade = night ? C(0xFF000000) : C(0xFFEEF3F8);
        Color At(byte a) => Color.FromArgb(a, fade.R, fade.G, fade.B);

        // At angle 90 this gradient runs top to bottom: clear down to halfway, then up to alpha
        // 178 at night or 204 by day at the bottom edge.
        var left = new LinearGradientBrush(
        [
            new GradientStop(At(0), 0.5),
            new GradientStop(At((byte)(night ? 178 : 204)), 1),
        ], 90);
        // At angle 0 this one runs left to right: alpha 158 at night or 184 by day at the left
        // edge, and clear from 42% across.
        var right = new LinearGradientBrush(
        [
            new GradientStop(At((byte)(night ? 158 : 184)), 0),
            new GradientStop(At(0), 0.42),
        ], 0);
        return (Frozen(left), Frozen(right));
    }

    /// <summary>Render the frame to a frozen picture at this size and DPI, cached per size, DPI,
    /// style and camera.</summary>
    public static BitmapSource Picture(EarthView view, Size size, double dpiScale = 1)
    {
        ReadFaces();
        var night = Themes.ThemeLook.Current == "Midnight";
        var key = string.Create(CultureInfo.InvariantCulture, $"{size.Width:0}x{size.Height:0}@{dpiScale:0.##}|{night}|{view.Key}");
        // The lock covers only the lookup and the store, and painting runs outside it. Two callers
        // with the same missing key may both render, and the later store wins.
        lock (Cache) if (Cache.TryGetValue(key, out var found)) return found;
        var frame = Paint(view, size, night, dpiScale);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Drawing is scaled by dpiScale while the bitmap is declared at 96 DPI, so its pixel
            // size is the logical size times dpiScale, rounded up; 801 by 600 at 1.5 gives 1202 by
            // 900.
            dc.PushTransform(new ScaleTransform(dpiScale, dpiScale));
            Draw(dc, frame);
        }
        var image = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpiScale),
            (int)Math.Ceiling(size.Height * dpiScale), 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);
        image.Freeze();
        lock (Cache)
        {
            // The whole cache empties once it holds more than six entries, before the new one goes
            // in.
            if (Cache.Count > 6) Cache.Clear();   // a handful of views, not a library
            Cache[key] = image;
        }
        return image;
    }

    /// <summary>
    /// Splits a 0xAARRGGBB value into bytes; each cast keeps only the low eight bits of its shift.
    /// </summary>
    private static Color C(long argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private static SolidColorBrush Solid(long argb)
    {
        // Brushes are interned per colour, so repeated calls with the same value return one frozen
        // brush.
        lock (Solids) return Solids.TryGetValue(argb, out var c) ? c : Solids[argb] = Frozen(new SolidColorBrush(C(argb)));
    }

    private static Pen Stroke(long argb, double w, double on = 0, double off = 0)
    {
        lock (Strokes)
        {
            // Pens are keyed by colour, width and both dash lengths; when both dash lengths are
            // zero the pen stays solid.
            if (Strokes.TryGetValue((argb, w, on, off), out var p)) return p;
            var pen = new Pen(Solid(argb), w)
            {
                LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
            };
            // WPF measures dash lengths in multiples of the pen's width.
            if (on > 0 || off > 0) pen.DashStyle = new DashStyle([on, off], 0);
            return Strokes[(argb, w, on, off)] = Frozen(pen);
        }
    }

    private static List<Point> Points()
    {
        // One shared list is cleared on every call, so the next call overwrites an earlier result;
        // use it before calling again.
        var list = _points ??= new List<Point>(1024);
        list.Clear();
        return list;
    }

    private static List<Point> Rest(IReadOnlyList<Point> pts)
    {
        var list = _rest ??= new List<Point>(1024);
        list.Clear();
        for (var i = 1; i < pts.Count; i++) list.Add(pts[i]);
        return list;
    }

    /// <summary>
    /// With fewer than two points the geometry stays empty. A closed figure is both filled and
    /// closed.
    /// </summary>
    private static StreamGeometry Line(IReadOnlyList<Point> pts, bool closed = false)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
            if (pts.Count > 1)
            {
                ctx.BeginFigure(pts[0], closed, closed);
                ctx.PolyLineTo(Rest(pts), isStroked: true, isSmoothJoin: true);
            }
        return Frozen(g);
    }

    // The cutter's clip box: the picture's area with 32 points to spare on each side.
    private static Rect CutBox(Size all) => new(-32, -32, all.Width + 64, all.Height + 64);

    /// <summary>The parts of one ring's stroke inside the clip box, one figure per visible run; null
    /// when nothing of it is visible. <paramref name="period"/> is the dash pattern's length, so the
    /// dashes keep their phase across the parts culled away; 0 for a solid stroke.</summary>
    internal static StreamGeometry? Cut(IReadOnlyList<Point> pts, Rect box, double period = 0)
    {
        // A single point has no segment to stroke, so it yields null like an invisible ring.
        if (pts.Count < 2) return null;
        var g = new StreamGeometry();
        bool any;
        using (var ctx = g.Open()) any = Cut(ctx, pts, box, period, smooth: true);
        if (!any) return null;
        g.Freeze();
        return g;
    }

    private static bool Cut(StreamGeometryContext ctx, IReadOnlyList<Point> pts, Rect box,
        double period, bool smooth = true)
    {
        // Each run of the ring inside the box becomes one figure.
        bool any = false;
        // A shared scratch list is reused across calls and cleared before each ring.
        var run = _run ??= new List<Point>(1024);
        run.Clear();
        var open = false;
        var start = new Point();
        // Flush emits a figure only when a run was gathered, and it always resets the open flag
        // and the run.
        void Flush()
        {
            if (open && run.Count > 0)
            {
                ctx.BeginFigure(start, isFilled: false, isClosed: false);
                ctx.PolyLineTo(run, isStroked: true, isSmoothJoin: smooth);
                any = true;
            }
            open = false;
            run.Clear();
        }

        var walked = 0D;   // arc length of the ring from its start to the segment about to be cut
        for (var i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1];
            var b = pts[i];
            var (dx, dy) = (b.X - a.X, b.Y - a.Y);
            var len = Math.Sqrt(dx * dx + dy * dy);
            // u0 and u1 are the fractions of the segment inside the box; 0 and 1 mean it lies
            // wholly inside.
            if (Clip(a, b, box, out var u0, out var u1))
            {
                // A new figure starts at the first visible segment or where the ring re-enters the box.
                if (!open || u0 > 0)
                {
                    Flush();
                    var enter = u0 > 0 ? new Point(a.X + dx * u0, a.Y + dy * u0) : a;
                    start = enter;
                    // Move the figure's start back by the dash phase reached so far, so the dashes
                    // line up with those of the uncut ring.
                    if (period > 0 && (i > 1 || u0 > 0) && len > 0)
                    {
                        // For example, with a period of 10, 23 units walked before this segment
                        // and entry halfway along a segment of length 4, the sweep is 25 and the
                        // phase 5. The figure then starts 5 units back along the segment, so the
                        // dashes resume where the uncut ring has them. The entry point is added
                        // after the start so the lead-in is straight.
                        var sweep = walked + u0 * len;
                        var phase = sweep % period;
                        if (phase > 1e-9)
                        {
                            start = enter - new Vector(dx, dy) / len * phase;
                            run.Add(enter);
                        }
                    }
                    open = true;
                }
                // The run ends at the exit point when the segment leaves the box, and otherwise at
                // b.
                run.Add(u1 < 1 ? new Point(a.X + dx * u1, a.Y + dy * u1) : b);
                if (u1 < 1) Flush();   // left the box: this run is done
            }
            else Flush();              // wholly outside: this run is done too
            // Whole segment lengths are counted, visible or not, so the phase stays true across
            // culled stretches.
            walked += len;
        }
        // Closes the last run when the ring ends inside the box.
        Flush();
        return any;
    }

    // Liang-Barsky: the part [t0, t1] of the segment a-b inside the box; false when there is none.
    private static bool Clip(Point a, Point b, Rect box, out double t0, out double t1)
    {
        // The walls are taken left, right, top, bottom, and each can only narrow [t0, t1].
        t0 = 0; t1 = 1;
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Edge(-dx, a.X - box.Left, ref t0, ref t1) && Edge(dx, box.Right - a.X, ref t0, ref t1)
            && Edge(-dy, a.Y - box.Top, ref t0, ref t1) && Edge(dy, box.Bottom - a.Y, ref t0, ref t1);
    }

    // One wall, p·t ≤ q: narrows [t0, t1], false when the interval empties.
    private static bool Edge(double p, double q, ref double t0, ref double t1)
    {
        if (p == 0) return q >= 0;          // parallel to this wall: inside it or not
        var t = q / p;
        // A negative p means the segment enters across this wall, so t can raise t0; a positive p
        // means it leaves, so t can lower t1. For example, a segment from x=-10 to x=10 against a
        // left wall at 0 gives p=-20, q=-10 and t=0.5, which becomes t0.
        if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
        else { if (t < t0) return false; if (t < t1) t1 = t; }
        return true;
    }

    #region The faces the paint reads, resolved once

    public static void ReadFaces()
    {
        // Nothing is done once both families are found. Without a running application they stay
        // null and the fixed family names below stand in.
        if (_uiFace is not null && _serifFace is not null) return;
        if (Application.Current is not { } app) return;
        try
        {
            // ??= keeps any family already found and retries only the missing one.
            _uiFace ??= app.TryFindResource("UiFont") as FontFamily;
            _serifFace ??= app.TryFindResource("DisplaySerif") as FontFamily;
        }
        catch (InvalidOperationException) { }   // not on the UI thread: the families fall back below
    }

    private static Typeface Sans(FontWeight weight) =>
        new(_uiFace ?? new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);

    private static Typeface Serif() =>
        new(_serifFace ?? new FontFamily("Georgia"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    #endregion
}
