/*
 * Draws the globe's overlays into a WPF DrawingContext, with an optional second bloom group for
 * soft glows and text halos. Pins and Labels wrap the bloom group in a Soft sink and hand off to
 * DrawPins and DrawLabels. Both project geographic points through the Camera and skip any point
 * that yields no screen position. LabelBoxes repeats the label layout so that hit tests line up
 * with the drawn text. Urban outlines and roads are parsed from bundled text assets into shared
 * arrays, then rebuilt each frame as frozen StreamGeometry near a target point, with opacity
 * ramped by zoom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls;

public static partial class Earth
{
    /// <summary>
    /// Draws every pin with no culling frame: Rect.Empty turns off the off-screen test in DrawPins.
    /// </summary>
    internal static void Pins(DrawingContext dc, DrawingGroup? bloom, Camera cam,
        IEnumerable<EarthPin> pins, bool night, bool upright = false, bool strong = false)
    {
        // The sink lives only for this call and is disposed when the method returns, after all
        // glows have been drawn into it.
        using var sink = new Soft(bloom);

        DrawPins(dc, sink, cam, pins, night, Rect.Empty, upright, strong);
    }

    /// <summary>
    /// Text-halo colour for the bloom layer; strong selects the denser variant in both night and
    /// day.
    /// </summary>
    internal static long HaloArgb(bool night, bool strong)

        => night ? (strong ? 0xE6_00_00_00 : 0xB0_00_00_00) : (strong ? 0xEE_FF_FF_FF : 0xD0_FF_FF_FF);

    internal static long DepartureArgb(bool night) => night ? 0xFFA6E25A : 0xFF4E8A0E;

    internal static long ArrivalArgb(bool night) => night ? 0xFFFF7A70 : 0xFFC62828;

    internal static long GoldArgb(bool night) => night ? 0xFFF6D48F : 0xFFA86D0E;

    internal static long CrewArgb(bool night) => night ? 0xFF7FD6A8 : 0xFF1F8A5A;

    internal static long RingArgb(bool night) => night ? 0xFF0A1424 : 0xFFFFFFFF;

    /// <summary>
    /// Waypoint-like kinds are drawn in the second pass and labelled in the lighter city style.
    /// </summary>
    private static bool Fixlike(EarthPinKind kind) => kind is EarthPinKind.Fix or EarthPinKind.Navaid

        or EarthPinKind.TopOfClimb or EarthPinKind.TopOfDescent;

    /// <summary>
    /// Draws each pin's marker and then its label, dropping any label whose padded box overlaps a
    /// label already placed. Non-fix pins go first, so their labels always win space over fixes,
    /// navaids and climb or descent points.
    /// </summary>
    private static void DrawPins(DrawingContext dc, Soft? bloom, Camera cam,
        IEnumerable<EarthPin> pins, bool night, Rect box, bool upright = false, bool strong = false)
    {
        var gold = Solid(GoldArgb(night));

        var ring = Solid(RingArgb(night));

        long ink = night ? 0xFFDFE6F0 : 0xFF2B4566;

        // The frame is the box widened by PinReach on every side, so markers straddling the edge
        // still draw; an empty box stays empty and disables culling.
        var frame = box.IsEmpty ? box : new Rect(box.X - PinReach, box.Y - PinReach, box.Width + 2 * PinReach, box.Height + 2 * PinReach);

        // Label rectangles already claimed in this call; the first label placed keeps its space.
        var taken = new List<Rect>();

        // The pins are materialised once, because the two passes below each enumerate them.
        var all = pins as IReadOnlyList<EarthPin> ?? [.. pins];

        for (int pass = 0; pass < 2; pass++)

            foreach (var pin in all)
            {
                // Pass 0 takes non-fix kinds and pass 1 takes fix kinds, so each pin is handled
                // exactly once.
                if (Fixlike(pin.Kind) != (pass == 1)) continue;

                if (cam.At(pin.At) is not Point p) continue;

                // Unlabelled pins outside the frame are skipped, but labelled pins are kept
                // because their text may still reach into view.
                if (!frame.IsEmpty && pin.Label is null && !frame.Contains(p)) continue;

                switch (pin.Kind)
                {
                    case EarthPinKind.Main:

                        // Glows go only to the bloom sink; with no bloom group the marker draws
                        // without them.
                        bloom?.Dc.DrawEllipse(Solid(night ? 0x66F5C46Cu : 0x80FFD88Eu), null, p, 14, 14);

                        dc.DrawEllipse(ring, Stroke(night ? 0xFFF6D48Fu : 0xFFA86D0Eu, 2),
                            p, 5.5, 5.5);

                        dc.DrawEllipse(gold, null, p, 2, 2);

                        break;

                    case EarthPinKind.End:

                        dc.DrawEllipse(ring, Stroke(night ? 0xFFF6D48Fu : 0xFFA86D0Eu, 1.8),
                            p, StatesFrom, StatesFrom);

                        break;

                    case EarthPinKind.Job:

                        dc.DrawEllipse(
                            Solid(ink), Stroke(night ? 0xFF0A1424u : 0xFFFFFFFFu, 1.4), p, 3.6, 3.6);

                        break;

                    case EarthPinKind.JobOn:

                        bloom?.Dc.DrawEllipse(Solid(night ? 0x80F5C46Cu : 0x99FFD88Eu), null, p, 16, 16);

                        dc.DrawEllipse(
                            gold, Stroke(night ? 0xFF0A1424u : 0xFFFFFFFFu, 2), p, 6, 6);

                        break;

                    case EarthPinKind.Traffic:
                        
                    case EarthPinKind.TrafficYours:
                        
                    case EarthPinKind.TrafficOther:

                        // All three traffic kinds share one plane shape and differ only in the
                        // fill chosen by TrafficTone.
                        long mark = TrafficTone(pin.Kind, night);

                        // Upright uses the raw heading; otherwise the camera's screen heading is
                        // used, falling back to the raw heading when it returns null. Every
                        // PushTransform here is paired with the Pop that follows the draw.
                        dc.PushTransform(new MatrixTransform(

                            Rotated(upright ? pin.Heading : cam.ScreenHeading(pin.At, pin.Heading)
                            ?? pin.Heading, PlaneScale, p)));

                        dc.DrawGeometry(Solid(mark), Stroke(night ? 0xCC0A1424u : 0xCCFFFFFFu, MajorRoadWidth), Plane);

                        dc.Pop();

                        break;

                    case EarthPinKind.Crew:

                        dc.DrawRectangle(Solid(CrewArgb(night)),
                            Stroke(RingArgb(night), MajorRoadWidth),
                            new Rect(p.X - 4, p.Y - 4, 8, 8));

                        break;

                    case EarthPinKind.Client:

                        dc.DrawEllipse(
                            Solid(night ? 0xFFC7B6EDu : 0xFF61498Au), Stroke(night ? 0xFF0A1424u : 0xFFFFFFFFu, 1.4), p, StatesFrom, StatesFrom);

                        break;

                    case EarthPinKind.Departure:

                        dc.DrawEllipse(Solid(DepartureArgb(night)), Stroke(RingArgb(night), 1.4),

                            p, 4, 4);

                        break;

                    case EarthPinKind.Arrival:

                        dc.DrawEllipse(Solid(ArrivalArgb(night)), Stroke(RingArgb(night), 1.4),

                            p, 4, 4);

                        break;

                    case EarthPinKind.DepartureArrival:

                        // Drawn in three steps: a full departure disc, then an arrival disc
                        // clipped to the strip from p.X rightwards, which gives a left half in
                        // departure colour and a right half in arrival colour, and finally the
                        // shared ring on top.
                        dc.DrawEllipse(Solid(DepartureArgb(night)), null, p, 4, 4);

                        dc.PushClip(new RectangleGeometry(new(p.X, p.Y - 4 - 1, 5, 10)));

                        dc.DrawEllipse(Solid(ArrivalArgb(night)), null, p, 4, 4);

                        dc.Pop();

                        dc.DrawEllipse(null, Stroke(RingArgb(night), 1.4), p, 4, 4);

                        break;

                    case EarthPinKind.FuelStop:

                        dc.DrawEllipse(Solid(night ? 0xFFB9C4D3u : 0xFF5E6E84u), Stroke(night ? 0xFF0A1424u : 0xFFFFFFFFu, MajorRoadWidth), p, 2.8, 2.8);

                        break;

                    case EarthPinKind.Found:

                        bloom?.Dc.DrawEllipse(Solid(night ? 0x8C9FD0FFu : 0x992B4566u), null, p, 14, 14);

                        dc.DrawEllipse(ring, Stroke(night ? 0xFF9FD0FFu : 0xFF2B4566u, 2), p, 6, 6);

                        break;

                    case EarthPinKind.Fix:

                        double reach = 3.2;

                        dc.DrawGeometry(ring, Stroke(night ? 0xCCE7D3A8u : 0xCC8A5A08u, MajorRoadWidth), Line([
                                new(p.X, p.Y - reach), new(p.X + reach, p.Y), new(p.X, p.Y + reach),
                                        new(p.X - reach, p.Y), ], closed: true));

                        break;

                    case EarthPinKind.Navaid:

                        dc.DrawEllipse(ring, Stroke(night ? 0xE69FD0FFu : 0xE62B4566u, 1.3), p, 4.2, 4.2);

                        dc.DrawEllipse(Solid(night ? 0xFF9FD0FFu : 0xFF2B4566u), null, p, 1.3, 1.3);

                        break;

                    case EarthPinKind.TopOfClimb:

                    case EarthPinKind.TopOfDescent:

                        // The flip sets the triangle's direction: -1 for top of climb puts the
                        // apex StatesFrom above the point and the base 3 below it, while descent
                        // mirrors this.
                        int flip = pin.Kind == EarthPinKind.TopOfClimb ? -1 : 1;

                        dc.DrawGeometry(gold, Stroke(night ? 0xFF0A1424u : 0xFFFFFFFFu, 1.0), Line([
                            new Point(p.X, p.Y + StatesFrom * flip), new Point(p.X + StatesFrom, p.Y - 3
                                * flip), new Point(
                                        p.X - StatesFrom, p.Y - 3 * flip), ], closed: true));

                        break;

                    case EarthPinKind.Ownship:

                        bloom?.Dc.DrawEllipse(Solid(night ? 0x80F5C46Cu : 0x99FFD88Eu), null, p, 18, 18);

                        dc.PushTransform(new MatrixTransform(Rotated(upright ? pin.Heading : cam.ScreenHeading(pin.At,
                            pin.Heading) ?? pin.Heading,
                                0.78, p)));

                        dc.DrawGeometry(gold, Stroke(night ? 0xFF0A1424u : 0xFFFFFFFFu, CityDot), Plane);

                        dc.Pop();

                        break;

                    case EarthPinKind.Aircraft:

                        dc.DrawEllipse(Solid(night ? 0xFF0B1526u : 0xFFFFFFFFu), Stroke(ink, 1.4),
                            p, 11, 11);

                        // The plane is scaled to 0.42 and moved onto the point, inside the
                        // 11-pixel disc drawn just above.
                        dc.PushTransform(new MatrixTransform(0.42, 0, 0, 0.42, p.X, p.Y));

                        dc.DrawGeometry(Solid(ink), null, Plane);

                        dc.Pop();

                        break;

                    default:

                        dc.DrawEllipse(ring, Stroke(night ? 0x99E7D3A8u : 0x99A86D0Eu, MajorRoadWidth),
                            p, 3, 3);

                        break;
                }

                // The marker has already been drawn, so a label rejected for overlap removes only
                // the text.
                if (pin.Label is { Length: > 0 } label)
                {
                    bool city = Fixlike(pin.Kind);

                    var line = Text(label,

                        Sans(city ? FontWeights.Normal : FontWeights.Medium), city ? CitySize : 11.5,
                        Solid(city ? night ? 0xFFC9D3E2u : 0xFF34475Du :

                            night ? 0xFFDFE6F0u : 0xFF1D3048u), 1, 0);

                    // Text starts 8 px right of fix-like markers, 22 px right of the ownship's
                    // larger glyph, and 14 px right of the rest. It is centred vertically on the
                    // point.
                    var at = new Point(p.X + (city ? 8 : pin.Kind == EarthPinKind.Ownship ? 22 : 14),
                        p.Y - line.Height / 2);

                    // The collision box is padded 4 px on each side and trimmed 1 px top and
                    // bottom, which lets neighbouring labels sit slightly closer.
                    var room = new Rect(at.X - 4, at.Y + 1, line.Width + 8, line.Height - 2);

                    // This continue only ends the current pin's iteration; the loop goes on with
                    // the next pin.
                    if (taken.Any(t => t.IntersectsWith(room))) continue;

                    taken.Add(room);

                    bloom?.Dc.DrawRectangle(Solid(HaloArgb(night, strong)), null, room);

                    dc.DrawText(line, at);
                }
            }
    }

    internal static void Labels(DrawingContext dc, DrawingGroup? bloom, Camera cam,
        IEnumerable<EarthLabel> labels, bool night, double dpiScale, bool strong = false)
    {
        using var sink = new Soft(bloom);

        DrawLabels(dc, sink, cam, labels, night, dpiScale, strong);
    }

    /// <summary>
    /// Draws each projected label's text rows from Layout, each with a halo rectangle in the bloom
    /// layer. Labels are not tested against each other, so they can overlap.
    /// </summary>
    private static void DrawLabels(DrawingContext dc, Soft? bloom, Camera cam,
        IEnumerable<EarthLabel> labels, bool night, double dpiScale, bool strong = false)
    {
        var gold = Solid(night ? 0xFFF1DFB6u : 0xFF8A5A08u);

        var ink = Solid(night ? 0xFFFFFFFFu : 0xFF0F1C2Bu);

        var sub = Solid(night ? 0xFFC9D3E2u : 0xFF34475Du);

        var halo = Solid(HaloArgb(night, strong));

        foreach (var label in labels)
        {
            if (cam.At(label.At) is not Point s) continue;

            foreach (var (glyph, at, measured) in Layout(label, s, gold, ink, sub, dpiScale))
            {
                // The halo is 6 px wider than the glyph on each side, starts 2 px below the row
                // top and is 4 px shorter than the row, but never less than 2 px tall.
                bloom?.Dc.DrawRectangle(halo, null, new Rect(at.X - 6, at.Y + 2, glyph.Width + 12, Math.Max(2,

                    glyph.Height - 4)));

                dc.DrawText(glyph, at);
            }
        }
    }

    /// <summary>The label's text rows with the point they draw at, top to bottom: code, name and
    /// then line; the name's row is the measured one.</summary>
    private static List<(FormattedText glyph, Point at, bool measured)> Layout(EarthLabel label,
        Point s,
        Brush gold, Brush ink, Brush sub, double dpiScale)
    {
        // Each entry holds a row's text, the extra gap added above it, and whether it is the name
        // row.
        var lines = new List<(FormattedText glyph, double gap, bool measured)>();

        if (label.Code.Length > 0) lines.Add((Text(label.Code,

            Sans(FontWeights.SemiBold), CodeSize, gold, dpiScale, 0.06), 0, false));

        // With a code row above it, the name moves up by 2 px so the two rows sit tighter.
        lines.Add((Text(label.Name, Serif(), 26, ink, dpiScale), label.Code.Length > 0 ? -2 : 0, true));

        if (label.Line.Length > 0)
            lines.Add((Text(label.Line, Sans(FontWeights.Normal), 11.5, sub, dpiScale), 1, false));

        // The block height is the sum of row heights and gaps, so that the stack can be centred on
        // the point.
        double block = lines.Sum(t => t.glyph.Height + t.gap);

        // The block is centred 6 px below the anchor. For example, with s.Y = 100 and a block of
        // 40, the first row starts at 86.
        double top = s.Y - block / 2 + 6;

        var rows = new List<(FormattedText glyph, Point at, bool measured)>();

        foreach (var (glyph, gap, measured) in lines)
        {
            top += gap;

            // Every row is right-aligned to 20 px left of the anchor; a row 100 px wide starts at
            // s.X - 120.
            rows.Add((glyph,

                new Point(s.X - 20 - glyph.Width, top), measured));

            top += glyph.Height;
        }

        return rows;
    }

    /// <summary>One label's drawn rectangles for the page's hit test: the code, name and line
    /// together, and the name's alone. Labels with no target to pick are left out.</summary>
    public static IReadOnlyList<(EarthLabel, Rect, Rect)> LabelBoxes(EarthView view, Size size)

    {
        // ReadFaces runs before Layout measures any text here, since this path can be called
        // without a draw having run first.
        ReadFaces();

        var cam = new Camera(view, size);

        var boxes = new List<(EarthLabel, Rect, Rect)>();

        foreach (var label in view.Labels)
        {
            if (label.Pick is null) continue;
            if (cam.At(label.At) is not Point s) continue;

            // Only sizes matter here, so any brush will do, and a scale of 1 measures in
            // device-independent pixels.
            var rows = Layout(label, s, Brushes.Black, Brushes.Black, Brushes.Black, 1);

            var rect = Rect.Empty;

            var name = Rect.Empty;

            foreach (var (glyph, at, measured) in rows)
            {
                // The union covers every row, each padded 4 px left and right.
                rect.Union(new Rect(at.X - 4, at.Y, glyph.Width + 8, glyph.Height));

                // The name box is a strip CityLater tall that starts 3 px below the name's
                // baseline, not the glyph rectangle itself.
                if (measured) name = new Rect(at.X, at.Y + glyph.Baseline + 3, glyph.Width, CityLater);
            }

            // A 20×16 box directly left of the anchor is added, so the gap between the point and
            // the right-aligned text is also clickable.
            rect.Union(new Rect(s.X - 20, s.Y - 8, 20, 16));

            boxes.Add((label, rect, name));
        }

        return boxes;
    }

    private static FormattedText Text(string s, Typeface face, double size, Brush brush, double dpiScale,

        double tracking = 0)

        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, brush, dpiScale);

    /// <summary>
    /// Keeps a feature if its projected centre lies within the frame, widened by its angular size
    /// in pixels plus 2. This lets large outlines whose centre lies off-screen still pass.
    /// </summary>
    private static bool InFrame(Camera cam, Rect frame, GeoPoint middle, double degrees, double pixelsPerDegree)
    {
        if (cam.At(middle) is not Point s) return false;

        double pad = (degrees * pixelsPerDegree) + 2;

        return s.X >= frame.Left - pad && s.X <= frame.Right + pad && s.Y >= frame.Top - pad && s.Y <= frame.Bottom + pad;
    }

    /// <summary>
    /// This is the Web Mercator scale of 256·2^zoom pixels per 360 degrees. At zoom 5 it gives 8192
    /// / 360 ≈ 22.76 px per degree.
    /// </summary>
    private static double PixelsPerDegree(double zoom) => 256 * Math.Pow(2, zoom) / 360;

    internal static IReadOnlyList<UrbanArea> UrbanAreas => UrbanData.Value;

    internal static IReadOnlyList<Road> Roads => RoadData.Value;

    internal static AreaIndex UrbanIndex => UrbanIndexData.Value;

    private static Brush UrbanBrush => UrbanBrushData.Value;

    /// <summary>
    /// Each value rises linearly from 0 to 1 across one unit of zoom. Strength starts at 4.8, just
    /// before ground at 4.9, and roads come later, from 6.2.
    /// </summary>
    internal static (double ground, double strength, double roads) GroundRamps(double zoom)
        => (Ramp(zoom, 4.9, 5.9), Ramp(zoom, 4.8, 5.8), Ramp(zoom, 6.2, 7.2));

    /// <summary>
    /// Gives 0 below from, 1 above to, and a linear value in between. For example, z = 5.4 on
    /// 4.9–5.9 gives 0.5.
    /// </summary>
    private static double Ramp(double z, double from, double to)

        => Math.Clamp((z - from) / (to - from), 0, 1);

    /// <summary>
    /// Parses the words from index from onward as "lon,lat" pairs and swaps them into GeoPoint's
    /// latitude-first order. A word with no comma or a bad number makes double.Parse throw.
    /// </summary>
    private static GeoPoint[] LonLats(string[] words, int from)
    {
        var outline = new GeoPoint[words.Length - from];

        for (int i = from; i < words.Length; i++)
        {
            var comma = words[i].IndexOf(',');

            outline[i - from] = new GeoPoint(
                double.Parse(words[i].AsSpan(comma + 1), CultureInfo.InvariantCulture),

                double.Parse(words[i].AsSpan(0, comma), CultureInfo.InvariantCulture));
        }

        return outline;
    }

    /// <summary>
    /// Each line is a number stored as the area's zoom, followed by at least three coordinate
    /// words. Shorter lines are skipped.
    /// </summary>
    private static UrbanArea[] ReadUrban()
    {
        var areas = new List<UrbanArea>();

        using var reader = new StreamReader(Asset("urban.txt"));
        
        for (string? line; (line = reader.ReadLine()) is not null;)

        {
            var words = line.Split(' ');

            if (words.Length < 4) continue;

            areas.Add(new(double.Parse(words[0], CultureInfo.InvariantCulture),

                LonLats(words, 1)));
        }

        return [.. areas];
    }

    /// <summary>
    /// Each line is a flag that marks a major road when it equals "M", then a number, then at least
    /// two coordinate words. Shorter lines are skipped.
    /// </summary>
    private static Road[] ReadRoads()
    {
        var roads = new List<Road>();

        using var reader = new StreamReader(Asset("roads.txt"));

        for (string? line; (line = reader.ReadLine()) is not null;)

        {
            var words = line.Split(' ');

            if (words.Length < 4) continue;

            roads.Add(new(words[0] == "M", double.Parse(words[1], CultureInfo.InvariantCulture),

                LonLats(words, 2)));
        }

        return [.. roads];
    }

    /// <summary>
    /// Builds a single frozen, filled geometry for all urban outlines near the target and inside
    /// the frame. Returns null when nothing qualifies, so callers can skip drawing entirely.
    /// </summary>
    private static StreamGeometry? UrbanGeometry(Camera cam, GeoPoint target, double zoom, Rect frame)
    {
        var geo = new StreamGeometry();

        bool any = false;

        // The search reach narrows from 70 to 25 at zoom 5.5 and above.
        int reach = zoom >= 5.5 ? 25 : 70;

        var data = UrbanData.Value;

        var index = UrbanIndex;

        var ppd = PixelsPerDegree(zoom);

        var pts = new List<Point>();

        using (var ctx = geo.Open())

            for (int a = 0; a < data.Length; a++)
            {
                var area = data[a];

                // Areas are kept up to two zoom levels ahead of their listed zoom; an area listed
                // at 7 already shows at zoom 5.
                if (area.Zoom > zoom + 2) continue;
                // UrbanIndex returns boxes in (w, s, e, n) order; the centre is then built
                // latitude first.
                var (w, s, e, n) = index.Box(a);
                var mid = new GeoPoint((s + n) / 2, (w + e) / 2);
                
                if (!Near(mid, target, reach)
                    || !InFrame(cam, frame, mid, Math.Max(n - s, e - w), ppd)) continue;

                pts.Clear();
                Point first = default;
                bool fine = true;
                
                // A single vertex with no screen position discards the whole outline, because a
                // partial ring would fill the wrong shape.
                for (int i = 0; i < area.Ring.Length && fine; i++)

                    if (cam.At(area.Ring[i]) is Point p)
                    {
                        if (i == 0) first = p;
                        else pts.Add(p);
                    }
                    else fine = false;

                // The first point starts the figure, so at least two more points are needed to
                // form a filled shape.
                if (!fine || pts.Count < 2) continue;

                ctx.BeginFigure(first, isFilled: true, isClosed: true);

                ctx.PolyLineTo(pts, isStroked: false, isSmoothJoin: false);

                any = true;
            }

        if (!any) return null;
        geo.Freeze();

        return geo;
    }

    /// <summary>
    /// Major roads fade in with the strength ramp and minor roads with the later roads ramp. Any
    /// class whose ramp is still 0 is skipped.
    /// </summary>
    private static void DrawRoads(DrawingContext dc, Camera cam, Rect box, GeoPoint target, double zoom)
    {
        var (_, strengthLow, roadsLow) = GroundRamps(zoom);

        foreach (var (major, fade, ink, width) in new[] { (true, strengthLow, MajorRoadInk, MajorRoadWidth),
            (false, roadsLow, MinorRoadInk, 0.9) })
        {
            if (fade <= 0) continue;

            // Only the alpha byte is scaled by the fade, and the colour bytes are kept. For
            // example, alpha 200 at fade 0.5 becomes 100.
            if (RoadGeometry(cam, box, target, major, zoom) is StreamGeometry geo)
                dc.DrawGeometry(null, Stroke(((uint)Math.Round((ink >> 24) * fade) << 24) | (ink & 0x00FFFFFF), width),
                    geo);
        }
    }

    /// <summary>
    /// Builds one frozen stroke-only geometry for one road class near the target. Each segment is
    /// split into short steps so that lines follow the projection's curvature. Returns null when no
    /// run was emitted.
    /// </summary>
    private static StreamGeometry? RoadGeometry(Camera cam, Rect box, GeoPoint target, bool major, double zoom)
    {
        var geo = new StreamGeometry();

        bool any = false;

        // The search reach narrows from 30 to 15 at zoom 6 and above.
        int reach = zoom >= 6 ? 15 : 30;

        var data = RoadData.Value;

        var boxes = RoadBoxes.Value;

        var ppd = PixelsPerDegree(zoom);

        var pts = new List<Point>();

        using (var ctx = geo.Open())

        {
            // Flushes the collected run through Cut when it has at least two points, then clears
            // it, so that a gap in projection splits the road into separate pieces.
            void End()
            {
                if (pts.Count > 1) any |= Cut(ctx, pts, box, 0);
                pts.Clear();
            }

            for (int r = 0; r < data.Length; r++)
            {
                var road = data[r];

                if (road.Major != major) continue;

                // RoadBoxes holds boxes in (s, n, w, e) order, unlike the urban index.
                var (s, n, w, e) = boxes[r];

                var at = new GeoPoint((s + n) / 2, (w + e) / 2);

                double span = Math.Max(n - s, e - w);

                // Half the road's span is added to the reach, so long roads whose centre lies far
                // away can still qualify.
                if (!Near(at, target, reach + span / 2)) continue;
                
                // The frame test applies only to roads spanning under 5 units; wider ones skip it.
                if (span < 5 && !InFrame(cam, box, at, span, ppd)) continue;

                pts.Clear();

                for (int i = 0; i + 1 < road.Line.Length; i++)
                {
                    var a = road.Line[i];
                    
                    var nextg = road.Line[i + 1];

                    // The longitude step goes through Wrap before interpolation, and the same
                    // wrapped step moves the points below.
                    double dLon = Wrap(nextg.Lon - a.Lon);

                    // The number of steps is the segment's length in degree units divided by 0.25,
                    // rounded up, with a minimum of 1. For example, a segment 1 degree long gives
                    // 4 steps and 5 points.
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Pow(nextg.Lat - a.Lat, 2) + dLon * dLon) / 0.25));

                    // Segments after the first start at t = 1, so the vertex shared with the
                    // previous segment is not added twice.
                    for (int t = i == 0 ? 0 : 1; t <= steps; t++)

                        if (cam.At(new GeoPoint(a.Lat + (nextg.Lat - a.Lat) * t / steps,
                                a.Lon + dLon * t / steps)) is Point p)

                            pts.Add(p);

                        else End();
                }

                // Closes the last run of each road, so runs never join across different roads.
                End();
            }
        }

        if (!any) return null;

        geo.Freeze();

        return geo;
    }
}
