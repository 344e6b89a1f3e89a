using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelveRo.App.Controls;

/// <summary>
/// The painter's look and its shared state: the sky, sea and land brushes of the two styles, the
/// shades, the fades, the road inks and widths, the plane shape, the margin and pin reach, the
/// caches of brushes, pens and pictures, the scratch buffers, and the lazily read urban areas
/// and roads.
/// </summary>
public static partial class Earth
{
    #region Sizes

    /// <summary>Pixels painted past each edge of the view, so a glide or a drag shows ground before
    /// the next paint; the GPU's screen quad uses the same 160 (GlobeSurface, GlobeDevices).</summary>
    internal const double Margin = 160;

    /// <summary>The margin taken back off when a picture painted with <see cref="Margin"/> is drawn
    /// into the view.</summary>
    public static readonly TranslateTransform MarginShift = Frozen(new TranslateTransform(-Margin, -Margin));

    /// <summary>How far past the view's edge a pin may stand and still be drawn or picked: about
    /// the largest mark's half width.</summary>
    internal const double PinReach = 24;

    /// <summary>A major road's stroke, also the thin white edge round a traffic plane and the
    /// rings of small pins.</summary>
    internal const double MajorRoadWidth = 1.3;

    /// <summary>The traffic planes' scale of <see cref="Plane"/> (the own ship is drawn at
    /// 0.78).</summary>
    internal const double PlaneScale = 0.55;

    /// <summary>The code row's type size in a label (the name row is 26).</summary>
    internal const double CodeSize = 13;

    /// <summary>The twilight band: the sun this far below the horizon gives full night.</summary>
    internal const double TwilightDeg = 12;

    internal static readonly double SinTwilight = Math.Sin(TwilightDeg * Math.PI / 180);

    /// <summary>The shade's caps around the centre, in degrees: they nest, so the shade deepens
    /// toward the middle of the dark side and fades out at 90°.</summary>
    internal static readonly double[] CapRadii = [78, 84, 90];

    /// <summary>Degrees of latitude (1.6 times that of longitude) within which a land ring with
    /// any point near the target is drawn; wide enough for the whole visible hemisphere.</summary>
    internal const double CutSlack = 100;

    /// <summary>The city lights when no speck was plotted.</summary>
    internal static readonly BitmapSource? NoDots = null;

    /// <summary>Region outlines drawn solid rather than dashed, for tests comparing pixels.</summary>
    internal static bool SolidRingsForTests { get; set; }

    #endregion

    #region The two styles' brushes

    /// <summary>The space round the globe.</summary>
    internal static readonly Brush DaySky = Frozen(new SolidColorBrush(Color.FromRgb(0xEE, 0xF3, 0xF8)));
    internal static readonly Brush NightSky = Frozen(new SolidColorBrush(Color.FromRgb(0x03, 0x06, 0x0D)));

    /// <summary>The glow over the sky toward the edges.</summary>
    internal static readonly Brush DayDawn = Glow(Color.FromArgb(0x38, 0xB8, 0xCB, 0xDF));
    internal static readonly Brush NightDawn = Glow(Color.FromArgb(0x40, 0x12, 0x24, 0x44));

    internal static readonly Brush DaySea = Frozen(new SolidColorBrush(Color.FromRgb(0xBF, 0xD6, 0xE8)));
    internal static readonly Brush NightSea = Frozen(new SolidColorBrush(Color.FromRgb(0x0A, 0x14, 0x24)));

    /// <summary>The land, a gentle gradient from north to south that <c>Over</c> fits to the land's
    /// box.</summary>
    internal static readonly Brush DayLand = Vertical(
        (Color.FromRgb(0xF4, 0xF0, 0xE4), 0), (Color.FromRgb(0xEA, 0xE3, 0xD0), 1));
    internal static readonly Brush NightLand = Vertical(
        (Color.FromRgb(0x18, 0x28, 0x3D), 0), (Color.FromRgb(0x1D, 0x30, 0x48), 1));

    /// <summary>The green wash over the day land's middle latitudes.</summary>
    internal static readonly Brush DayGreen = Vertical(
        (Color.FromArgb(0x00, 0xA9, 0xC4, 0x8F), 0), (Color.FromArgb(0x50, 0xA9, 0xC4, 0x8F), 0.35),
        (Color.FromArgb(0x50, 0xA9, 0xC4, 0x8F), 0.65), (Color.FromArgb(0x00, 0xA9, 0xC4, 0x8F), 1));

    /// <summary>A night scene's light veil over the sunlit side, and a day scene's shade over the
    /// dark side, one layer per cap of <see cref="CapRadii"/>.</summary>
    internal static readonly Brush DayVeil = Shade(0x9FC4FF, 0.06);
    internal static readonly Brush NightShade = Shade(0x0A1424, 0.12);

    /// <summary>The edge fades of each style.</summary>
    internal static readonly (Brush, Brush) DayFades = FadeBrushes(false);
    internal static readonly (Brush, Brush) NightFades = FadeBrushes(true);

    /// <summary>The road inks, 0xAARRGGBB; the alpha is scaled by the zoom's fade.</summary>
    internal const uint MajorRoadInk = 0xA69C8A6Au;
    internal const uint MinorRoadInk = 0x808F8A80u;

    private static readonly Lazy<Brush> UrbanBrushData =
        new(() => Frozen(new SolidColorBrush(Color.FromArgb(0x48, 0xA8, 0x9B, 0x86))));

    /// <summary>A plane seen from above, nose up, about 40 units long, turning about its
    /// middle.</summary>
    internal static readonly Geometry Plane = Frozen(Geometry.Parse(
        "M0,-20 C1.6,-20 2.2,-17 2.2,-14 L2.2,-5 L18,4 L18,7 L2.2,3 L2.2,12 L7,16 L7,18.5 L0,16.5 " +
        "L-7,18.5 L-7,16 L-2.2,12 L-2.2,3 L-18,7 L-18,4 L-2.2,-5 L-2.2,-14 C-2.2,-17 -1.6,-20 0,-20 Z"));

    private static Brush Vertical(params (Color Color, double At)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        foreach (var (color, at) in stops) brush.GradientStops.Add(new GradientStop(color, at));
        return Frozen(brush);
    }

    private static Brush Glow(Color edge)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, edge.R, edge.G, edge.B), 0.55));
        brush.GradientStops.Add(new GradientStop(edge, 1));
        return Frozen(brush);
    }

    #endregion

    #region Caches and scratch

    /// <summary>Pictures by size, DPI, style and view (<see cref="Picture"/>).</summary>
    private static readonly Dictionary<string, BitmapSource> Cache = new();

    /// <summary>Interned brushes by 0xAARRGGBB.</summary>
    private static readonly Dictionary<long, SolidColorBrush> Solids = new();

    /// <summary>Interned pens by colour, width and dash lengths.</summary>
    private static readonly Dictionary<(long, double, double, double), Pen> Strokes = new();

    /// <summary>Interned faint brushes by 0xRRGGBB and opacity step.</summary>
    private static readonly Dictionary<(int, int), SolidColorBrush> Faints = new();

    // Scratch lists and buffers, one set per painting thread.
    [ThreadStatic] private static List<Point>? _points;
    [ThreadStatic] private static List<Point>? _rest;
    [ThreadStatic] private static List<Point>? _run;
    [ThreadStatic] private static byte[]? _maskBuffer;
    [ThreadStatic] private static byte[]? _pixelBuffer;
    [ThreadStatic] private static float[]? _lightBuffer;

    private static int _twilightsMade;

    private static FontFamily? _uiFace;
    private static FontFamily? _serifFace;

    #endregion

    #region Urban areas and roads, read once

    private static readonly Lazy<UrbanArea[]> UrbanData = new(ReadUrban);

    private static readonly Lazy<Road[]> RoadData = new(ReadRoads);

    private static readonly Lazy<AreaIndex> UrbanIndexData = new(() => new AreaIndex(UrbanData.Value));

    /// <summary>Each road's box, (south, north, west, east), in the order of <see cref="Roads"/>.</summary>
    private static readonly Lazy<(double S, double N, double W, double E)[]> RoadBoxes = new(() =>
        [.. RoadData.Value.Select(road => road.Line.Length == 0
            ? (0.0, 0.0, 0.0, 0.0)
            : (road.Line.Min(p => p.Lat), road.Line.Max(p => p.Lat),
               road.Line.Min(p => p.Lon), road.Line.Max(p => p.Lon)))]);

    #endregion

    public sealed partial class Camera
    {
        /// <summary>The globe's edge as seen from the eye: the silhouette is the ring of points
        /// where sight lines graze the sphere (<see cref="Rho"/> from the nadir), and the apparent
        /// outline is the same ring, projected so it always closes (points off the picture are
        /// pushed out to <see cref="Far"/>), for clipping what is drawn on the globe.</summary>
        public (List<Point> Silhouette, List<Point> Apparent) Outline(int n = 256)
        {
            var nadir = _nadir;
            // Two unit vectors at right angles to the nadir and to each other.
            var pick = Math.Abs(nadir.Z) < 0.9 ? new V3(0, 0, 1) : new V3(1, 0, 0);
            var u = Norm(Cross(nadir, pick));
            var v = Cross(nadir, u);
            double cosR = Math.Cos(_rho), sinR = Math.Sin(_rho);
            var silhouette = new List<Point>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double t = i * 2 * Math.PI / n;
                var p = Add(Mul(nadir, cosR), Mul(Add(Mul(u, Math.Cos(t)), Mul(v, Math.Sin(t))), sinR));
                silhouette.Add(OnOrBeforeOrFar(p));
            }
            return (silhouette, silhouette);
        }
    }
}
