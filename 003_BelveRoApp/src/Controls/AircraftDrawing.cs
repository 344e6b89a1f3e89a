/*
 * Draws an aircraft's side profile to scale, sized as metres times PixelsPerMetre times a fit
 * factor. MeasureOverride stores that factor in _fit and OnRender reuses it, so the picture
 * matches the last measure. OnRender first tries a tinted silhouette bitmap; while it loads
 * nothing is drawn and a remeasure is scheduled. Otherwise it draws the vector parts from
 * AircraftDrawings, with the gear hidden in flight.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelveRo.Core.Domain;

namespace BelveRo.App.Controls;

/// <summary>
/// The side profile of an aircraft: a silhouette image where one exists for
/// its designator, else the drawing from <see cref="AircraftDrawings"/>.
/// </summary>
public sealed class AircraftDrawing : FrameworkElement
{
    /// <summary>
    /// Properties that change the resolved length or silhouette alter the desired size, hence
    /// AffectsMeasure; InFlight, Mirrored, Ink and Fill only repaint.
    /// </summary>
    public static readonly DependencyProperty TypeNameProperty =
        DependencyProperty.Register(nameof(TypeName), typeof(string), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ClassProperty =
        DependencyProperty.Register(nameof(Class), typeof(AircraftClass?), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty PixelsPerMetreProperty =
        DependencyProperty.Register(nameof(PixelsPerMetre), typeof(double), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(4.7, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty InFlightProperty =
        DependencyProperty.Register(nameof(InFlight), typeof(bool), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MirroredProperty =
        DependencyProperty.Register(nameof(Mirrored), typeof(bool), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty InkProperty =
        DependencyProperty.Register(nameof(Ink), typeof(Brush), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SpanProperty =
        DependencyProperty.Register(nameof(Span), typeof(double), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty IcaoProperty =
        DependencyProperty.Register(nameof(Icao), typeof(string), typeof(AircraftDrawing),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public AircraftDrawing()
    {
        // Follow the theme's brushes rather than the defaults.
        SetResourceReference(InkProperty, "TextBrush");
        // A resource reference is a local value, so a style setter cannot replace Ink or Fill;
        // only a direct assignment does.
        SetResourceReference(FillProperty, "GlassSolidBrush");
        SnapsToDevicePixels = false;
        // Smooth scaling for the silhouette image.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    /// <summary>Which catalogue type this aircraft is; picks the image.</summary>
    public string? TypeName { get => (string?)GetValue(TypeNameProperty); set => SetValue(TypeNameProperty, value); }
    /// <summary>Used to pick the image of an aircraft whose type is unset or unknown.</summary>
    public AircraftClass? Class { get => (AircraftClass?)GetValue(ClassProperty); set => SetValue(ClassProperty, value); }
    /// <summary>The drawn scale, in pixels per metre of the aircraft's length.</summary>
    public double PixelsPerMetre { get => (double)GetValue(PixelsPerMetreProperty); set => SetValue(PixelsPerMetreProperty, value); }
    /// <summary>Retracts the landing gear. A plane moving on its wheels draws them down.</summary>
    public bool InFlight { get => (bool)GetValue(InFlightProperty); set => SetValue(InFlightProperty, value); }
    /// <summary>Flips the picture horizontally.</summary>
    public bool Mirrored { get => (bool)GetValue(MirroredProperty); set => SetValue(MirroredProperty, value); }
    public Brush Ink { get => (Brush)GetValue(InkProperty); set => SetValue(InkProperty, value); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    /// <summary>Shrinks the drawing when less width than this is offered; NaN (the default) keeps the designed scale.</summary>
    public double Span { get => (double)GetValue(SpanProperty); set => SetValue(SpanProperty, value); }
    /// <summary>An ICAO designator (&quot;B763&quot;) used for the silhouette when the type names none.</summary>
    public string? Icao { get => (string?)GetValue(IcaoProperty); set => SetValue(IcaoProperty, value); }

    /// <devdoc>
    /// The designator a silhouette exists for, else null.
    /// </devdoc>
    /// <remarks>
    /// The type's own designator is asked first; only when it names none does
    /// <see cref="Icao"/> stand in.
    /// </remarks>
    private string? Code
    {
        get
        {
            // The type's designator wins: if it has no silhouette the result is null even when
            // Icao has one, since Icao is read only when the type names none.
            string? designator = AircraftDrawings.For(TypeName, Class).Icao ?? Icao;
            return designator is not null && Silhouettes.Has(designator) ? designator : null;
        }
    }

    /// <devdoc>
    /// What Measure and Render both draw at, so the picture keeps the size the
    /// panel fitted it to.
    /// </devdoc>
    private double DrawnWidth => Math.Max(1d, AircraftDrawings.For(TypeName, Class).Metres * PixelsPerMetre * _fit);

    /// <devdoc>
    /// The drawn height: the silhouette's proportions where one exists, else
    /// the drawing box's.
    /// </devdoc>
    private double DrawnHeight
    {
        get
        {
            string? silhouette = Code;
            if (silhouette is not null && Silhouettes.SizeOf(silhouette) is { } size)
            {
                return DrawnWidth * size.Height / size.Width;
            }
            // Example: 72.85 px wide gives 72.85 × 76 / 200 = 27.68 px tall.
            return DrawnWidth * (AircraftDrawings.BoxBottom - AircraftDrawings.BoxTop) / AircraftDrawings.BoxLength;
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // The silhouette's rasterised width depends on DpiScaleX, so a DPI change must render
        // again to request a matching bitmap.
        InvalidateVisual();
    }

    private double _fit = 1d;
    /// <summary>
    /// The loading task that already has a redraw continuation, so repeated renders of that same
    /// task don't stack continuations.
    /// </summary>
    private Task<BitmapSource?>? _awaited;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Example: 72.85 px natural width, Span 100 and 50 px offered give fit 0.5, so 36.43 px
        // wide. An infinite offered width keeps 1.
        _fit = double.IsNaN(Span) || Span <= 0d || availableSize.Width >= Span ? 1d : availableSize.Width / Span;
        // Fit whichever dimension runs out first.
        if (DrawnHeight > availableSize.Height)
        {
            // DrawnHeight already includes the width fit, so both shrink together: 13.84 px tall
            // at fit 0.5 with 10 px offered gives fit 0.361. An infinite height never shrinks.
            _fit *= availableSize.Height / DrawnHeight;
        }
        // The 5% floor can make the desired size larger than what was offered.
        _fit = Math.Max(0.05, _fit);
        return new Size(DrawnWidth, DrawnHeight);
    }

    protected override void OnRender(DrawingContext dc)
    {
        string? silhouette = Code;
        if (silhouette is not null && Silhouettes.SizeOf(silhouette) is { } size)
        {
            double drawnWidth = DrawnWidth;
            double drawnHeight = drawnWidth * size.Height / size.Width;
            // Drawn width times the larger of Silhouettes.Oversample and the DPI scale, rounded
            // up, at least 1; 72.85 px at a factor of 1.5 asks for 110.
            int oversample = Math.Max(1,
                (int)Math.Ceiling(drawnWidth * Math.Max(Silhouettes.Oversample, VisualTreeHelper.GetDpi(this).DpiScaleX)));
            // Only a SolidColorBrush yields one colour to tint with; any other brush tints black.
            // Ink's Opacity goes into the alpha because DrawImage never uses the brush.
            Color ink = ((Ink as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black);
            ink.ScA *= (float)Ink.Opacity;
            Task<BitmapSource?>? request = Silhouettes.InkAsync(silhouette, oversample, ink);
            // A null task, or one that faulted, was cancelled or finished with null, passes both
            // branches and falls through to the vector drawing.
            if (request is { IsCompletedSuccessfully: true, Result: { } image })
            {
                // Clamped at 0, so a control narrower than the picture pins it to the left edge.
                double dx = Math.Max(0d, (ActualWidth - drawnWidth) / 2d);
                // Resting on the bottom edge, centred across.
                double dy = Math.Max(0d, ActualHeight - drawnHeight);
                if (Mirrored)
                {
                    // Flips about the image's vertical centre, keeping the same rectangle.
                    dc.PushTransform(new ScaleTransform(-1d, 1d, dx + drawnWidth / 2d, 0d));
                }
                dc.DrawImage(image, new Rect(dx, dy, drawnWidth, drawnHeight));
                if (Mirrored)
                {
                    dc.Pop();
                }
                return;
            }
            if (request is { IsCompleted: false })
            {
                if (!ReferenceEquals(_awaited, request))
                {
                    _awaited = request;
                    // Nothing is drawn until the image lands; then measure and
                    // render again.
                    request.ContinueWith(done => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                    {
                        // Clears the field only if no newer request replaced it; the invalidation
                        // runs either way.
                        if (ReferenceEquals(_awaited, done))
                        {
                            _awaited = null;
                        }
                        InvalidateMeasure();
                        InvalidateVisual();
                    }), System.Threading.Tasks.TaskScheduler.Default);
                }
                return;
            }
        }
        AircraftArt art = AircraftDrawings.For(TypeName, Class).Drawing;
        double w = DrawnWidth;
        double scale = w / AircraftDrawings.BoxLength;
        double dx2 = Math.Max(0d, (ActualWidth - w) / 2d);
        // Resting on the bottom edge rather than centred.
        double dy2 = Math.Max(0d, ActualHeight - DrawnHeight);
        // Translate and Scale append, so a point is moved to put the box top at y 0, flipped as x
        // becomes 200 − x if mirrored, scaled, then offset. At scale 72.85 / 200, box point (0,
        // -12) lands at (dx2, dy2), or at (dx2 + 72.85, dy2) when mirrored.
        var t = Matrix.Identity;
        t.Translate(0, -AircraftDrawings.BoxTop);
        if (Mirrored)
        {
            t.Scale(-1, 1);
            t.Translate(AircraftDrawings.BoxLength, 0);
        }
        t.Scale(scale, scale);
        t.Translate(dx2, dy2);
        var transform = new MatrixTransform(t);
        transform.Freeze();
        // Frozen, so the draws below need not track changes to them.
        var line = new Pen(Ink, 1.5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var fine = new Pen(Ink, 1.2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A half-opacity copy for wing fills, leaving the Ink brush itself unchanged.
        var wingFill = Ink.Clone();
        wingFill.Opacity = 0.5;
        line.Freeze();
        fine.Freeze();
        wingFill.Freeze();
        foreach (DrawingPart part in art.Parts)
        {
            // Gear parts are skipped only when airborne and the drawing isn't marked fixedGear.
            if (part.Gear && InFlight && !art.FixedGear)
            {
                continue;
            }
            // The stored geometry is frozen and shared, so a clone is needed before setting its
            // transform.
            var g = part.Geometry.Clone();
            g.Transform = transform;
            // Role 'o' is filled with Fill and outlined at 1.5, 'w' is filled with half-opacity
            // Ink and has no outline, and any other role is stroked at 1.2 with no fill.
            switch (part.Role)
            {
                case 'o':
                    dc.DrawGeometry(Fill, line, g);
                    break;
                case 'w':
                    dc.DrawGeometry(wingFill, null, g);
                    break;
                default:
                    dc.DrawGeometry(null, fine, g);
                    break;
            }
        }
    }
}
