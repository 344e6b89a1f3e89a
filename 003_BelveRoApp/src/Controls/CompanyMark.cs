/*
 * Draws a square company logo whose side is the smaller render dimension, taken from a
 * CompanyLook. It draws the uploaded artwork when LogoImageCache returns one. Otherwise it draws a
 * rounded tile in the primary colour carrying the stock emblem geometry, or else the initials, in
 * the secondary colour. Parsed geometries and brushes are frozen and kept in static dictionaries
 * shared by all instances, with access locked. A null Look or an unparsable colour draws nothing,
 * and measure asks for 28×28 unless Width or Height is set.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BelveRo.Core.Companies;

namespace BelveRo.App.Controls;

/// <summary>The house's mark, drawn from a <see cref="CompanyLook"/>: the tinted tile
/// with the company's own emblem in the receding colour, or its initials on a
/// designed wordmark font when it has no curated glyph. Vectors, same as
/// <see cref="CompanySigil"/> — and where the company has <em>uploaded</em> artwork, the uploaded
/// artwork is drawn in the tile's place, the way
/// <see cref="PersonAvatar"/> shows an uploaded face.</summary>
public sealed class CompanyMark : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes a new Look redraw the tile without a new layout pass.
    /// </summary>
    public static readonly DependencyProperty LookProperty =
        DependencyProperty.Register(nameof(Look), typeof(CompanyLook), typeof(CompanyMark), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Smooths uploaded artwork when it is scaled into a small tile.
    /// </summary>
    public CompanyMark() => RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

    public CompanyLook? Look { get => (CompanyLook?)GetValue(LookProperty); set => SetValue(LookProperty, value); }

    /// <summary>
    /// Keyed by the raw path-data and colour strings; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Paths = [];
    private static readonly Dictionary<string, SolidColorBrush> Brushes = [];

    protected override Size MeasureOverride(Size available) =>
        new(double.IsNaN(Width) ? 28 : Width, double.IsNaN(Height) ? 28 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        // Both colours must parse even when uploaded artwork would cover the tile.
        if (Look is not { } look || Brush(look.Primary) is not { } tile || Brush(look.Secondary) is not { } ink) return;
        var side = Math.Min(RenderSize.Width, RenderSize.Height);
        if (side <= 0) return;
        var tileRect = new Rect(0, 0, side, side);

        // The stock emblem and the initials alike sit on the tile in its companion colour.
        // The uploaded artwork wins and keeps its own colours.
        if (look.Image is { } media && LogoImageCache.Get(media, this) is { } artwork)
            dc.DrawImage(artwork, tileRect);
        else
        {
            // Corner radius is 22% of the side, about 6.2 for the 28-pixel default.
            dc.DrawRoundedRectangle(tile, null, tileRect, side * 0.22, side * 0.22);
            // The stock geometry's view box is 24×24; the mark occupies 66% of the tile.
        if (CompanyLooks.PathOf(look.Mark) is { } data && PathOf(data) is { } geometry)
            {
                // The 24-unit view box is scaled to 66% of the side and offset 17% on each side,
                // centring it. A 28-pixel tile gives a scale of about 0.77 and an offset of 4.76.
                var scale = side * 0.66 / 24;
                dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, side * 0.17, side * 0.17));
                dc.DrawGeometry(ink, null, geometry);
                dc.Pop();
            }
            else
            {
                // No stock art (an unknown id or an unusable path): the initials, sized to the tile.
                var text = new FormattedText(look.Initials, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily(CompanyLooks.Fonts.Contains(look.Font) ? look.Font : "Georgia"),
                        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                    side * (look.Initials.Length > 2 ? 0.32 : 0.42), ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // Centres the text block; the font size is 0.42 of the side for up to two letters
                // and 0.32 for more, and unlisted fonts fall back to Georgia.
                dc.DrawText(text, new Point((side - text.Width) / 2, (side - text.Height) / 2));
            }
        }
    }

    // Parsed geometries are frozen and shared: each path parses once, however many marks draw it.
    private static Geometry? PathOf(string data)
    {
        // The lock serialises use of the shared dictionary across instances.
        lock (Paths)
        {
            if (Paths.TryGetValue(data, out var cached)) return cached;
            try
            {
                // A failed parse is not cached, so a bad path is parsed again at every render.
                var geometry = PathGeometry.CreateFromGeometry(Geometry.Parse(data));
                geometry.FillRule = FillRule.EvenOdd;   // the drawings are composed with holes
                geometry.Freeze();
                return Paths[data] = geometry;
            }
            catch (FormatException) { return null; }
        }
    }

    private static SolidColorBrush? Brush(string hex)
    {
        lock (Brushes)
        {
            if (Brushes.TryGetValue(hex, out var cached)) return cached;
            // Only FormatException is caught; a failing colour string returns null and leaves
            // nothing cached.
            try { cached = new(color: (Color)ColorConverter.ConvertFromString(hex)); }
            catch (FormatException) { return null; }
            // Freezing lets the one brush be shared by every mark using that colour.
            cached.Freeze();
            return Brushes[hex] = cached;
        }
    }
}
