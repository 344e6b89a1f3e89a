/*
 * Paints the backdrop into a DrawingContext in layers: a three-stop angled gradient, two radial
 * lights, a globe limb ring, the globe's meridian and coast paths when asked, and a final limb
 * stroke. Read gathers the colours from theme resources reachable from an element, and Draw takes
 * that record with the target size. Positions and radii are set in a 1440x900 art space and scaled
 * per axis. The globe paths are parsed from an embedded resource on first use and cached. Every
 * brush, pen and transform is frozen before drawing.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>
/// The application's ground: an ink gradient, a gold and a blue light, and
/// an optional globe of meridians and coastlines with its limb.
/// </summary>
internal static class Ground
{
    /// <summary>Ground colours, read from whichever theme is applied, with
    /// fallbacks for a theme that lacks the keys.</summary>
    internal sealed record Colors(
        Color Top,
        Color Mid,
        Color Bottom,
        double MidAt,
        Color Gold,
        Color Blue,
        Color Line,
        Color Coast,
        Color Limb);

    internal static Colors Read(FrameworkElement at)
    {
        // Only a resource that is a Color counts; a missing key or one holding anything else falls
        // back.
        Color C(string key, Color fallback)
        {
            return at.TryFindResource(key) is Color found ? found : fallback;
        }

        // The ink stops have real fallbacks, but the lights, lines, coasts and limb fall back to
        // transparent, which Light skips outright.
        return new Colors(
            C("Glass.GroundTop", Color.FromRgb(13, 35, 73)),
            C("Glass.GroundMid", Color.FromRgb(8, 23, 51)),
            C("Glass.GroundBottom", Color.FromRgb(4, 10, 24)),
            at.TryFindResource("Glass.GroundMidAt") is double mid ? mid : 0.44,
            C("Glass.LightGold", System.Windows.Media.Colors.Transparent),
            C("Glass.LightBlue", System.Windows.Media.Colors.Transparent),
            C("Glass.GlobeLine", System.Windows.Media.Colors.Transparent),
            C("Glass.GlobeCoast", System.Windows.Media.Colors.Transparent),
            C("Glass.Limb", System.Windows.Media.Colors.Transparent));
    }

    /// <summary>
    /// The globe's two paths, the meridians and the continent outlines, read
    /// once from the resource and frozen.
    /// </summary>
    private static (Geometry Lines, Geometry Coasts)? _globe;

    private static (Geometry Lines, Geometry Coasts) Globe()
    {
        // Parsed once, and later calls return the cached frozen pair.
        if (_globe is { } cached)
        {
            return cached;
        }

        using var stream = Application.GetResourceStream(
                new Uri("pack://application:,,,/BelveRo;component/Assets/Globe.txt"))!.Stream;
        using var reader = new StreamReader(stream);
        // The first line of the resource is the meridian path markup and the second is the coasts.
        var lines = Geometry.Parse(reader.ReadLine() ?? "");
        var coasts = Geometry.Parse(reader.ReadLine() ?? "");
        lines.Freeze();
        coasts.Freeze();
        _globe = (lines, coasts);
        return _globe.Value;
    }

    /// <summary>
    /// Keeps the hue at zero alpha, so fades don't drift toward another colour.
    /// </summary>
    private static Color Clear(Color c) => Color.FromArgb(0, c.R, c.G, c.B);

    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Draw the ground into dc, filling size from the top-left corner. The
    /// geometry is scaled from a 1440x900 art space. A positive bleed reaches
    /// past the drawn area.
    /// </summary>
    internal static void Draw(DrawingContext dc, Size s, Colors c, bool lines,
        double bleed = 0, bool feathered = false)
    {
        // An empty or negative size draws nothing.
        if (s.Width <= 0 || s.Height <= 0)
        {
            return;
        }

        // Separate horizontal and vertical factors: 2880x900 gives scale 2 and span 1, so the
        // lights stretch with the aspect.
        var scale = s.Width / 1440.0;
        var span = s.Height / 900.0;

        // Grown by bleed on every side; bleed 10 on 100x50 gives the rect (-10,-10,120,70).
        var area = new Rect(-bleed, -bleed, s.Width + 2 * bleed, s.Height + 2 * bleed);

        const double angle = 2.705260340591211;
        // fall is a unit vector along the gradient, and reach is the size projected onto it, so
        // endpoints at centre plus or minus half of reach put offsets 0 and 1 on opposite corners
        // for any aspect.
        var fall = new Vector(Math.Sin(angle), -Math.Cos(angle));
        var reach = Math.Abs(s.Width * Math.Sin(angle)) + Math.Abs(s.Height * Math.Cos(angle));
        var centre = new Point(s.Width / 2, s.Height / 2);
        var ground = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(c.Top, 0),
                new(c.Mid, c.MidAt),
                new(c.Bottom, 1),
            },
            centre - (fall * reach / 2),
            centre + (fall * reach / 2))
        {
            // Absolute, so the endpoints are in drawn units, not fractions of the area.
            MappingMode = BrushMappingMode.Absolute,
        };
        dc.DrawRectangle(Frozen(ground), null, area);

        // Both centres sit partly off the canvas; on 1440x900 the gold light is at (1324.8,-90)
        // with radii 980 by 560, and gone is the offset where it reaches zero alpha.
        Light(dc, area, c.Gold, new Point(s.Width * 0.92, s.Height * -0.10),
            980 * scale, 560 * span, gone: 0.64);
        Light(dc, area, c.Blue, new Point(s.Width * -0.04, s.Height * 1.08),
            900 * scale, 700 * span, gone: 0.62);

        // Using the smaller factor keeps the globe round; on 2880x900 the radius is 900, centred
        // at (2640,980) below the bottom edge.
        var scaled = Math.Min(scale, span);
        var globeEdge = 900 * scaled;
        var globeX = 1320 * scale;
        var globeY = 980 * span;
        var limb = new Point(globeX, globeY);
        // The rim takes alpha 92 whatever alpha Limb has.
        var rim = Color.FromArgb(92, c.Limb.R, c.Limb.G, c.Limb.B);
        // Feathered: the peak stop at 1/1.14 falls on the globe edge within a 1.14x ellipse and
        // fades both ways, at alpha 73 (92 times 0.8, truncated).
        if (feathered)
        {
            dc.DrawEllipse(Frozen(new RadialGradientBrush(new GradientStopCollection
            {
                new(Clear(c.Limb), 0.8),
                new(Color.FromArgb((byte)(rim.A * 0.8), rim.R, rim.G, rim.B), 1 / 1.14),
                new(Clear(c.Limb), 1.0),
            })), null, limb, globeEdge * 1.14, globeEdge * 1.14);
        }
        else
        {
            dc.DrawEllipse(Frozen(new RadialGradientBrush(new GradientStopCollection
            {
                new(Clear(c.Limb), 0.88),
                new(rim, 1.0),
            })), null, limb, globeEdge, globeEdge);
        }

        if (lines)
        {
            var (globeLines, globeCoasts) = Globe();
            // Scales path units by radius/1000 and shifts by centre minus radius, so the path
            // point (1000,1000) lands on the limb centre.
            var xf = new MatrixTransform(globeEdge / 1000, 0, 0, globeEdge / 1000,
                limb.X - globeEdge, limb.Y - globeEdge);
            xf.Freeze();
            dc.PushTransform(xf);
            // Pen widths are divided by the same factor, so strokes stay 1 and 1.1 units wide
            // after the transform.
            dc.DrawGeometry(null, Pen(c.Line, 1 / (globeEdge / 1000)), globeLines);
            dc.DrawGeometry(null, Pen(c.Coast, 1.1 / (globeEdge / 1000)), globeCoasts);
            dc.Pop();
        }

        if (!feathered)
        {
            // A radius of one less keeps the 1.5-wide stroke inside the ellipse edge.
            dc.DrawEllipse(null, Pen(c.Limb, 1.5), limb, globeEdge - 1, globeEdge - 1);
        }
    }

    private static Pen Pen(Color c, double width)
    {
        var p = new Pen(new SolidColorBrush(c), width) { LineJoin = PenLineJoin.Round };
        p.Freeze();
        return p;
    }

    private static void Light(DrawingContext dc, Rect area, Color color,
        Point at, double rx, double ry, double gone)
    {
        // Fully transparent lights, such as the defaults, are skipped entirely.
        if (color.A == 0)
        {
            return;
        }

        var light = new RadialGradientBrush(new GradientStopCollection
        {
            new(color, 0),
            new(Clear(color), gone),
        })
        {
            // Absolute, so the centre and radii are in drawn units, and the area beyond gone is
            // painted in the clear colour.
            MappingMode = BrushMappingMode.Absolute,
            Center = at,
            GradientOrigin = at,
            RadiusX = rx,
            RadiusY = ry,
        };
        dc.DrawRectangle(Frozen(light), null, area);
    }
}
