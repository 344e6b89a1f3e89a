/*
 * Builds frozen WPF drawings of an earth view. Base paints three drawing groups: ground (sky, sea
 * and land), lights (stars, grid, borders, roads and city lights) and a limb graphic. It returns
 * them in two combinations, one with the lights group and one without. When a sun time is given
 * and the sun is to be placed, SunSides splits the view into day and night, and SunGround draws
 * the night scene over the day one through the masks TwilightMasks builds from NightBlend.
 * Otherwise one whole scene is drawn, optionally shaded by sun caps from SunShade. Marks draws
 * areas, cities, legs, pins and labels clipped to the cut box, and Faint caches its brushes under
 * a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BelveRo.Online;

namespace BelveRo.App.Controls;

/// <summary>
/// Draws a <see cref="EarthView" /> onto a plain 2D drawing surface: the sky, the land and
/// sea lit by the sun or in the dark, the stars, city lights, graticule, borders and roads,
/// the limb, and the marks and labels over them.
/// </summary>
public static partial class Earth
{
    /// <summary>
    /// Lit holds ground, lights and graphic; Graph holds the same ground and graphic instances
    /// without the lights group.
    /// </summary>
    static (Drawing Lit, Drawing Graph) Base(EarthView view, Camera cam, Size all, bool night,
        double dpiScale, bool draft, DateTime? sun = null, bool sunLook = false,
        bool borders = false, bool urban = false, bool roads = false)
    {
        // The map zoom is worked out only when borders, urban fill or roads are asked for, on the
        // size less Margin on each side, so a 1000-wide area gives 1000 - 2 * Margin.
        double mapZoom = borders || urban || roads
            ? MapZoom(view, new Size(all.Width - 2 * Margin, all.Height - 2 * Margin))
            : 0;
        // The urban index is taken before draft clears the urban flag below, so city lights still
        // use it in draft mode.
        AreaIndex? places = urban ? UrbanIndex : null;
        roads = roads && !draft;
        urban = urban && !draft;
        double w = all.Width, h = all.Height;
        var bounds = new Rect(all);

        (List<Point> Silhouette, List<Point> Apparent) outline = cam.Outline();
        // The silhouette becomes the stroked limb, while the apparent outline becomes the clip for
        // everything drawn on the globe.
        List<Point> ring = outline.Silhouette, cut = outline.Apparent;

        StreamGeometry seam = cut.Count <= 2
            ? Frozen(new StreamGeometry()) // the window fully contains the globe
            : Line(cut, true);

        // No soft layer exists in draft mode, and every later use checks for null.
        using var soft = draft ? null : new Soft(all, 1.0 / 6);

        SunSides? sides = sunLook && sun.HasValue ? new SunSides(cam, Subsolar(sun.Value), bounds) : null;
        // With a sun split, darkness follows whether the night side is in view rather than the
        // night flag.
        bool dark = sides is null ? night : sides.Night;
        // This second soft layer is made only for a dark, non-draft scene, and it is drawn later
        // only if Lights used it.
        using var groundSoft = draft || !dark ? null : new Soft(all, 0.5);

        StreamGeometry limb = Line(ring, false);

        var ground = new DrawingGroup();
        using (DrawingContext dc = ground.Open())
        {
            // Urban fill is passed only when the day side is in view, and borders only as the map
            // zoom or null.
            if (sides is not null)
                SunGround(dc, view, cam, all, bounds, seam, sides, draft,
                    borders ? mapZoom : null,
                    urban && sides.Day
                        ? UrbanGeometry(cam, view.Target, mapZoom, bounds)
                        : null);
            else
            {
                // No sun to place: one whole scene, day or night.
                dc.DrawRectangle(night ? NightSky : DaySky, null, bounds);
                // The sky and dawn cover the whole area, while the sea below is clipped to the
                // globe outline.
                dc.DrawRectangle(night ? NightDawn : DayDawn, null, bounds);
                dc.PushClip(seam);
                dc.DrawRectangle(night ? NightSea : DaySea, null, bounds);

                (StreamGeometry landGeometry, Rect landBounds) = LandGeometry(cam, view.Target);
                // Over refits gradient brushes to the land bounds so the gradient spans the land,
                // not the whole area.
                dc.DrawGeometry(Over(night ? NightLand : DayLand, landBounds),
                    Stroke(night ? 0x803F6C9Cu : 0xE6F3EFE2u, 1, 0, 0), landGeometry);
                if (!night) dc.DrawGeometry(Over(DayGreen, landBounds), null, landGeometry);
                if (!night && urban && UrbanGeometry(cam, view.Target, mapZoom, bounds) is { } towns)
                    dc.DrawGeometry(UrbanBrush, null, towns);
                // Clouds get no day-side function here, since the whole scene is day.
                if (!night && !draft) dc.DrawImage(Clouds(cam, view.Target, all, null), bounds);
                // A sun time without the sun split only shades caps over the single scene.
                if (sun.HasValue) SunShade(dc, cam, Subsolar(sun.Value), night, bounds);
                dc.Pop();
            }
        }

        var lights = new DrawingGroup();
        using (DrawingContext dc = lights.Open())
        {
            // Stars from a fixed seed, off the globe only, as strong as the sky is dark.
            double dot = sides?.Sky ?? (night ? 1 : 0);
            // The star strength comes from the sky's darkness under a sun split, or is 1 at night
            // and 0 by day; zero draws no stars.
            if (dot > 0)
            {
                var rng = new Rng(31);
                for (int n = 0; n < 190; n++)
                {
                    double x = rng.Next() * w, y = rng.Next() * h, r = .4 + rng.Next() * .7, a = .15 + rng.Next() * .45;
                    // A star is kept only if both its point and the point 30 units below it miss
                    // the globe, which keeps stars back from the globe's upper edge.
                    if (cam.Unproject(new(x, y)) is null && cam.Unproject(new(x, y + 30)) is null)
                        dc.DrawEllipse(Faint(0xFFFFFF, a * dot), null, new(x, y), r, r);
                }
            }

            // Everything up to the matching Pop is clipped to the globe outline.
            dc.PushClip(seam);
            // With a sun split, the graticule and borders are drawn per side inside SunGround
            // instead.
            if (sides is null && Graticule(cam, CutBox(all)) is { } grids)
                dc.DrawGeometry(null, Stroke(night ? 0x0D9CC1FFu : 0x29FFFFFFu, 1, 0, 0), grids);

            if (borders && sides is null) DrawBorders(dc, cam, CutBox(all), view.Target, mapZoom, night, draft);
            if (roads && dark)
            {
                // With both sides in view, roads go through the night mask so they show only on
                // the dark side.
                bool two = sides is { Day: true, Night: true };
                if (two) dc.PushOpacityMask(sides!.Mask(true));
                DrawRoads(dc, cam, CutBox(all), view.Target, mapZoom);
                if (two) dc.Pop();
            }

            if (dark)
            {
                // No sun split passes null, so the lights are not weighted per point.
                Func<GeoPoint, double>? nightAt = sides is null ? null : sides.NightAt;
                (BitmapSource dots, Rect fits) = Lights(cam, view.Target, all,
                    draft ? Math.Min(dpiScale, 1) * CityFade : dpiScale, soft, groundSoft,
                    nightAt, places);

                // An empty fit rectangle means there are no lights to draw.
                if (!fits.IsEmpty) dc.DrawImage(dots, fits);
            }

            dc.Pop();
        }

        var graphic = new DrawingGroup();
        using (DrawingContext dc = graphic.Open())
        {
            // Without a split the night flag picks the pen; with one, the night pen is used only
            // when no day side is in view.
            bool line = sides is null ? night : !sides.Day;

            // The limb: with both sides in view, each half of it takes its own side's pen.
            (Geometry Day, Geometry Night)? between = sides is { Day: true, Night: true }
                ? NightSide(cam, sides.Subsolar, bounds)
                : null;
            // The wide strokes (34 for day, 22 for night) go into the soft layer, whose image is
            // drawn under the 1-unit limb stroked afterwards.
            if (soft is not null)
            {
                // Each wide stroke is drawn through its side's mask: Mask(false) for the day pen,
                // Mask(true) for the night pen.
                if (sides is { Day: true, Night: true })
                {
                    soft.Dc.PushOpacityMask(sides.Mask(false));
                    soft.Dc.DrawGeometry(null, Stroke(0xB3FFFFFFu, 34, 0, 0), limb);
                    soft.Dc.Pop();
                    soft.Dc.PushOpacityMask(sides.Mask(true));
                    soft.Dc.DrawGeometry(null, Stroke(0x595AA8FFu, 22, 0, 0), limb);
                    soft.Dc.Pop();
                }
                else
                    Limb(soft.Dc, limb, null, line, l => Stroke(l ? 0x595AA8FFu : 0xB3FFFFFFu, l ? 22 : 34, 0, 0));

                dc.DrawImage(soft.Render(), bounds);
                if (groundSoft is not null && groundSoft.Used) dc.DrawImage(groundSoft.Render(), bounds);
            }

            // The split is null unless both sides are in view and the antisolar cap reaches the
            // view.
            Limb(dc, limb, between, line, l => Stroke(l ? 0x595AA8FFu : 0xB3FFFFFFu, 1, 0, 0));
        }

        // The children are frozen before being added to two parent groups, which share the same
        // instances.
        ground.Freeze();
        lights.Freeze();
        graphic.Freeze();

        var lit = new DrawingGroup();
        lit.Children.Add(ground);
        lit.Children.Add(lights);
        lit.Children.Add(graphic);

        var graph = new DrawingGroup();
        graph.Children.Add(ground);
        graph.Children.Add(graphic);

        lit.Freeze();
        graph.Freeze();
        return (lit, graph);
    }

    /// <summary>
    /// Shades the scene by the sun: on a night scene a veil over the caps around the
    /// subsolar point, on a day scene a shade over the caps around the antisolar point.
    /// </summary>
    static void SunShade(DrawingContext dc, Camera cam, GeoPoint subsolar, bool night, Rect area)
    {
        // A night scene shades around the subsolar point, and a day scene around its antipode:
        // latitude negated and longitude plus 180 passed through Turned, so (10, 30) gives (-10,
        // Turned(210)).
        GeoPoint centre = night ? subsolar : new(-subsolar.Lat, EarthView.Turned(subsolar.Lon + 180));
        Brush shade = night ? DayVeil : NightShade;
        // Caps around one centre nest, so where several cover a point the brush is applied once
        // per cap.
        foreach (double radius in CapRadii)
        {
            if (Cap(cam, centre, radius, area) is { } cap)
                dc.DrawGeometry(shade, null, cap);
        }
    }

    /// <summary>
    /// The opacity from 0 to 1 becomes the alpha byte, so 0.5 gives Math.Round(127.5) = 128; the
    /// byte casts keep the low eight bits of each shifted channel.
    /// </summary>
    static Brush Shade(int rgb, double opacity) =>
        Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(opacity * 255), (byte)(rgb >> 16),
            (byte)(rgb >> 8), (byte)rgb)));

    /// <summary>
    /// Reads back the alpha of the very brush SunShade uses for that scene.
    /// </summary>
    internal static double ShadeOpacity(bool night) =>
        ((SolidColorBrush)(night ? DayVeil : NightShade)).Color.A / 255.0;

    /// <summary>
    /// Returns the on-screen outline of a spherical cap, the whole area when the cap covers the
    /// view, or null when it misses.
    /// </summary>
    static Geometry? Cap(Camera cam, GeoPoint centre, double radiusDeg, Rect area)
    {
        V3 c = Vec(centre);
        // d is the angle between the camera nadir and the cap centre, with the dot product clamped
        // so rounding cannot push Acos out of range.
        double cosR = Math.Cos(radiusDeg * Rad),
            sinR = Math.Sin(radiusDeg * Rad),
            d = Math.Acos(Math.Clamp(Dot(cam.Nadir, c), -1, 1));

        // The rim lies wholly outside what the camera sees: the cap either covers the view or misses it.
        if (Math.Abs(d - radiusDeg * Rad) > cam.Rho + 1e-9)
            return d < radiusDeg * Rad ? Frozen(new RectangleGeometry(area)) : null;

        // u and v span the plane at right angles to c; the x axis is crossed instead of z near the
        // poles, where crossing with z would give a near-zero vector.
        V3 u = Norm(Math.Abs(c.Z) < 0.9 ? Cross(c, new(0, 0, 1)) : Cross(c, new(1, 0, 0))), v = Cross(c, u);
        const int rim = 180;
        var pts = new List<Point>(rim);
        var any = false;

        for (int i = 0; i < rim; i++)
        {
            double t = i * 2 * Math.PI / rim;
            // c·cosR + (u·cos t + v·sin t)·sinR is a unit vector at exactly the cap radius from c,
            // swept around the rim.
            V3 p = Add(Mul(c, cosR), Mul(Add(Mul(u, Math.Cos(t)), Mul(v, Math.Sin(t))), sinR));
            if (cam.Visible(p)) any = true;
            // The rim point is turned back into latitude and longitude in degrees and projected
            // even when hidden, so the ring stays closed.
            pts.Add(cam.OnOrBeforeOrFar(new GeoPoint(Math.Asin(Math.Clamp(p.Z, -1, 1)) / Rad, Math.Atan2(p.Y, p.X) / Rad)));
        }

        // No rim point is visible: the cap either holds the whole view or lies behind the globe.
        if (!any)
            return Dot(cam.Nadir, c) > cosR ? Frozen(new RectangleGeometry(area)) : null;

        return Line(pts, true);
    }

    /// <summary>The blend through the twilight band, clamped: 0 day, 1 night, eased.</summary>
    internal static double NightBlend(double sinHeight)
    {
        // Smoothstep over the twilight band: sinHeight at -SinTwilight/2 gives x = 0.5 and a blend
        // of 0.5, while any positive height gives 0.
        double x = Math.Clamp(-sinHeight / SinTwilight, 0, 1);
        return x * x * (3 - 2 * x);
    }

    /// <summary>How many times the twilight masks have been computed on this thread.</summary>
    internal static int TwilightsMade => _twilightsMade;

    /// <summary>
    /// Strokes the limb with the pen for <paramref name="night" />, or, when it is split,
    /// each part of it with its own pen.
    /// </summary>
    static void Limb(DrawingContext dc, Geometry limb, (Geometry Day, Geometry Night)? split,
        bool night, Func<bool, Pen> pen)
    {
        if (!split.HasValue)
        {
            dc.DrawGeometry(null, pen(night), limb);
            return;
        }

        (Geometry Day, Geometry Night) s = split.GetValueOrDefault();
        // In a split, the second geometry is stroked with pen(false) and the first with pen(true).
        dc.PushClip(s.Night);
        dc.DrawGeometry(null, pen(false), limb);
        dc.Pop();
        dc.PushClip(s.Day);
        dc.DrawGeometry(null, pen(true), limb);
        dc.Pop();
    }

    /// <summary>
    /// The split of the area at the terminator: an 84-degree cap around the antisolar
    /// point, and the rest of the area.
    /// </summary>
    static (Geometry Day, Geometry Night)? NightSide(Camera cam, GeoPoint subsolar, Rect area)
    {
        // The first element is the 84-degree cap around the antisolar point, so it takes the night
        // pen in Limb; a null cap leaves no split at all.
        Geometry? cap = Cap(cam, new(-subsolar.Lat, EarthView.Turned(subsolar.Lon + 180)), 84, area);
        return cap is null ? null : (cap,
            Frozen(new CombinedGeometry(GeometryCombineMode.Exclude, Frozen(new RectangleGeometry(area)), cap)));
    }

    /// <summary>
    /// The whole scene coloured by day and night: the lit sky, sea and land, with the night
    /// scene drawn over it through the twilight mask where both sides are in view.
    /// </summary>
    static void SunGround(DrawingContext dc, EarthView view, Camera cam, Size all,
        Rect area, Geometry earthClip, SunSides sides, bool draft, double? borders,
        Geometry? towns = null)
    {
        // Sky: the day sky, with the night sky over it as strong as the sky is dark.
        dc.DrawRectangle(DaySky, null, area);
        dc.DrawRectangle(DayDawn, null, area);
        // The night sky is laid over the day sky at the sky's darkness, and the opacity is pushed
        // only for a partial fade.
        if (sides.Sky > 0)
        {
            bool fade = sides.Sky < 1;
            if (fade) dc.PushOpacity(sides.Sky);
            dc.DrawRectangle(NightSky, null, area);
            dc.DrawRectangle(NightDawn, null, area);
            if (fade) dc.Pop();
        }

        dc.PushClip(earthClip);
        (StreamGeometry land, Rect bounds) = LandGeometry(cam, view.Target);

        // The graticule is computed once and stroked with the day pen and then the night pen.
        StreamGeometry? grids = Graticule(cam, CutBox(all));

        if (sides.Day)
        {
            dc.DrawRectangle(DaySea, null, area);

            dc.DrawGeometry(Over(DayLand, bounds), Stroke(0xE6F3EFE2u, 1, 0, 0), land);
            dc.DrawGeometry(Over(DayGreen, bounds), null, land);
            if (towns is not null) dc.DrawGeometry(UrbanBrush, null, towns);
            // Clouds get the day-side function so they follow the lit side.
            if (!draft) dc.DrawImage(Clouds(cam, view.Target, all, sides.DayAt), area);

            if (grids is not null) dc.DrawGeometry(null, Stroke(0x29FFFFFFu, 1, 0, 0), grids);
            if (borders.HasValue)
                DrawBorders(dc, cam, CutBox(all), view.Target, borders.GetValueOrDefault(),
                    false, draft);
        }

        if (sides.Night)
        {
            // The night layer is masked only when the day side is also in view; otherwise it is
            // drawn in full.
            if (sides.Day) dc.PushOpacityMask(sides.Mask(true));
            dc.DrawRectangle(NightSea, null, area);
            dc.DrawGeometry(Over(NightLand, bounds), Stroke(0x803F6C9Cu, 1, 0, 0), land);
            if (grids is not null) dc.DrawGeometry(null, Stroke(0x0D9CC1FFu, 1, 0, 0), grids);
            if (borders.HasValue)
                DrawBorders(dc, cam, CutBox(all), view.Target, borders.GetValueOrDefault(),
                    true, draft);
            if (sides.Day) dc.Pop();
        }

        dc.Pop();
    }

    /// <summary>
    /// The two opacity masks of a twilight rendering: one toward the day side, one toward
    /// night, sampled over the area through <see cref="NightBlend" />.
    /// </summary>
    static (Brush? Day, Brush? Night) TwilightMasks(Camera cam, V3 sun, Rect area)
    {
        _twilightsMade++;
        const int cell = 8; // device units per mask pixel

        // The mask has one pixel per 8 units and is at least 2 by 2, so a 1000 by 600 area gives
        // 125 by 75 pixels.
        int w = Math.Max(2, (int)Math.Ceiling(area.Width / cell)),
            h = Math.Max(2, (int)Math.Ceiling(area.Height / cell));
        // The shared buffer is reused when it is large enough; only its first w*h*4 bytes are read
        // through the w*4 stride.
        byte[] pixels = _maskBuffer is { } reused && reused.Length >= w * h * 4
            ? reused
            : _maskBuffer = new byte[w * h * 4];

        Brush Mask()
        {
            var map = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, pixels, w * 4);
            map.Freeze();
            var brush = new ImageBrush(map) { ViewportUnits = BrushMappingMode.Absolute, Viewport = area, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.Linear);
            return Frozen(brush);
        }

        double sx = area.Width / w, sy = area.Height / h;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // Every mask pixel centre maps to a unit vector, off-globe pixels included, so the
            // mask has no holes.
            V3 via = cam.UnderOrNearest(new(area.X + (x + 0.5) * sx, area.Y + (y + 0.5) * sy));
            // The dot product with the sun vector is the sine of the sun's height there.
            double night = NightBlend(Dot(via, sun));
            // Only alpha bytes are written, and an opacity mask reads only alpha.
            pixels[(y * w + x) * 4 + 3] = (byte)Math.Round(night * 255);
        }

        Brush onDay = Mask();
        // The alpha bytes are inverted in place after the first mask is built, so the second mask
        // is its complement.
        for (int i = 3; i < w * h * 4; i += 4) pixels[i] = (byte)(255 - pixels[i]);

        return (onDay, Mask());
    }

    /// <summary>
    /// The night mask of a view at the given time, for a test; null unless both day and
    /// night are in view.
    /// </summary>
    internal static Brush? TwilightMaskForTest(EarthView view, Size size, DateTime utc)
    {
        // Adds Margin on each side and offsets the camera by it, matching the sizes Base is given.
        Size all = new(size.Width + 2 * Margin, size.Height + 2 * Margin);
        var sides = new SunSides(new Camera(view, size, new Vector(Margin, Margin)), Subsolar(utc), new Rect(all));
        return sides is not null && sides.Day && sides.Night ? sides.Mask(true) : null;
    }

    static Drawing Marks(EarthView view, Camera cam, Size all, bool night, double dpiScale,
        bool draft, IReadOnlyList<CityMark>? cities = null, bool strong = false)
    {
        // Wide strokes from legs, pins and labels collect in the soft layer, whose image is drawn
        // under the sharp marks.
        using var soft = draft ? null : new Soft(all, 1.0 / 6);
        Rect area = CutBox(all);

        var group = new DrawingGroup();

        using (DrawingContext dc = group.Open())
        {
            // Areas first, then cities, legs, pins and the labels on top.
            Areas(dc, cam, view.Areas, night, area);

            if (cities is { Count: > 0 }) DrawCities(dc, cam, cities);
            Legs(dc, soft, cam, view.Legs, night, area);
            DrawPins(dc, soft, cam, view.Pins, night, area, false, strong);
            DrawLabels(dc, soft, cam, view.Labels, night, dpiScale, strong);
        }

        // Both the soft image and the marks are clipped to the cut box.
        var clip = new DrawingGroup { ClipGeometry = Frozen(new RectangleGeometry(area)) };

        using (DrawingContext dc = clip.Open())
        {
            if (soft is not null && soft.Used) dc.DrawImage(soft.Render(), new(all));
            dc.DrawDrawing(group);
        }

        clip.Freeze();
        return clip;
    }

    static SolidColorBrush Faint(int rgb, double opacity)
    {
        // Opacity is snapped to thirteen steps, so 0.3 gives step 4 and alpha 4 * 255 / 12 = 85;
        // this bounds the cache to thirteen brushes per colour.
        int step = (int)Math.Round(Math.Clamp(opacity, 0, 1) * 12);
        // The lock guards the shared cache across threads.
        lock (Faints)
            return Faints.TryGetValue((rgb, step), out SolidColorBrush? cached)
                ? cached
                : Faints[(rgb, step)] = Frozen(new SolidColorBrush(Color.FromArgb(
                    (byte)(step * 255 / 12), (byte)(rgb >> 16), (byte)(rgb >> 8),
                    (byte)rgb)));
    }

    /// <summary>Is the point within <paramref name="deg" /> of latitude, and 1.6 times that of longitude, of the target?</summary>
    static bool Near(GeoPoint p, GeoPoint target, double deg) =>
        Math.Abs(p.Lat - target.Lat) < deg && Math.Abs(Wrap(p.Lon - target.Lon)) < deg * 1.6;

    /// <summary>
    /// Wraps once, so a difference of 350 becomes -10; it assumes the difference lies within one
    /// extra turn.
    /// </summary>
    static double Wrap(double d) => d > 180 ? d - 360 : d < -180 ? d + 360 : d;

    /// <summary>
    /// Uses a camera with no offset, unlike the margined test camera above.
    /// </summary>
    internal static Geometry LandForTest(EarthView view, Size size) =>
        LandGeometry(new Camera(view, size, default(Vector)), view.Target).Item1;

    /// <summary>Fits a linear gradient to the box in absolute units; any other brush, or an empty box, is left as it is.</summary>
    static Brush Over(Brush brush, Rect box)
    {
        Point At(Point relative) => new(box.X + relative.X * box.Width, box.Y + relative.Y * box.Height);

        // An empty Rect also fails the width test, so the brush comes back unchanged.
        if (brush is not LinearGradientBrush linear || box.IsEmpty || box.Width <= 0 || box.Height <= 0)
            return brush;

        // Works on a copy so the shared brush keeps its relative mapping.
        LinearGradientBrush fitted = linear.Clone();
        fitted.MappingMode = BrushMappingMode.Absolute;
        fitted.StartPoint = At(linear.StartPoint);
        fitted.EndPoint = At(linear.EndPoint);
        return Frozen(fitted);
    }

    /// <summary>The land rings near the target, projected, with the bounds they cover.</summary>
    static (StreamGeometry Land, Rect Bounds) LandGeometry(Camera cam, GeoPoint target)
    {
        // Nonzero filling keeps overlapping rings filled rather than punching holes where they
        // cross.
        var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
        List<Point> points = Points();
        var vectors = new List<V3>();
        Rect bounds = Rect.Empty;

        using (StreamGeometryContext ctx = geometry.Open())
        {
            foreach (GeoPoint[] ring in Land())
            {
                // A ring is drawn whole once any one of its points is near the target.
                if (ring.Any(p => Near(p, target, CutSlack)))
                    LandRing(ctx, cam, ring, vectors, points, ref bounds);
            }
        }

        // LandRing widens the bounds through the ref argument, so they stay Rect.Empty when no
        // ring is drawn.
        return (Frozen(geometry), bounds);
    }
}
