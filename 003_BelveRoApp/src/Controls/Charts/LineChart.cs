/*
 * Renders a time series as a line on a padded value scale, with the area between the line and zero
 * washed and any stretch below zero struck in the bad brush. OnRender works out the value range,
 * axis ticks, margins and plot rectangle, then draws the grid, date ticks, wash, line runs, the
 * last value's figure, marked points and the hover readout, in that order. It keeps the plot
 * rectangle and each point's x from that pass in fields, so HitTest maps the pointer against the
 * layout last drawn. Runs splits the polyline into same-sign strokes for OnRender.
 */
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls.Charts;

/// <summary>A line over time: a bank roll, the town's standing across ages. The series is drawn as it happened: a line under
/// zero is drawn in the bad brush, so the stretches cross and recross the axis on their own as the roll returns and sinks again.</summary>
public sealed class LineChart : ChartBase
{
    /// <summary>
    /// Top and Foot are the vertical margins, Foot leaving room for the date labels; Gap separates
    /// the axis labels from the plot and sets the plot's smallest size.
    /// </summary>
    private const double Top = 22;
    private const double Foot = 22;
    private const double Gap = 10;

    /// <summary>The series, in order; each point carries its own readout and its own label, so a year is never spelled twice.</summary>
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(IReadOnlyList<LinePoint>), typeof(LineChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((LineChart)d).Hover = -1));

    /// <summary>
    /// Assigning a new list resets Hover to -1 through the property callback, so an index into the
    /// old series is never read against the new one.
    /// </summary>
    public IReadOnlyList<LinePoint>? Points
    {
        get => (IReadOnlyList<LinePoint>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    /// <summary>True by default: the axis and the readout are written as money; turned off, as plain numbers.</summary>
    public static readonly DependencyProperty MoneyProperty = DependencyProperty.Register(
        nameof(Money), typeof(bool), typeof(LineChart),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool Money
    {
        get => (bool)GetValue(MoneyProperty);
        set => SetValue(MoneyProperty, value);
    }

    /// <summary>
    /// Strokes the line where values are zero or above, fills a lone point and fills the hover
    /// square for non-negative values.
    /// </summary>
    public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(
        nameof(LineBrush), typeof(Brush), typeof(LineChart),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    /// <summary>
    /// Fills between the line and zero, but only above zero; the clip in OnRender cuts it at the
    /// zero line.
    /// </summary>
    public static readonly DependencyProperty WashBrushProperty = DependencyProperty.Register(
        nameof(WashBrush), typeof(Brush), typeof(LineChart),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush WashBrush
    {
        get => (Brush)GetValue(WashBrushProperty);
        set => SetValue(WashBrushProperty, value);
    }

    public static readonly DependencyProperty MarkBrushProperty = DependencyProperty.Register(
        nameof(MarkBrush), typeof(Brush), typeof(LineChart),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The ringed points' mark, when a point carries one.</summary>
    public Brush MarkBrush
    {
        get => (Brush)GetValue(MarkBrushProperty);
        set => SetValue(MarkBrushProperty, value);
    }

    /// <summary>
    /// The plot rectangle from the last render; HitTest reads it, so hits follow the layout as last
    /// drawn.
    /// </summary>
    private Rect _plot;

    /// <summary>Where each point's x fell on the last render, so a pointer hit reads the slot it is over.</summary>
    private double[] _xs = [];

    /// <summary>
    /// Zero when Points is null, so a chart with no series reports no slots.
    /// </summary>
    protected override int Count => Points?.Count ?? 0;

    /// <summary>
    /// Accepts the pointer anywhere in the control's height and up to 12 pixels either side of the
    /// plot, then takes the slot ChartScale.Nearest finds in _xs; anything else is -1.
    /// </summary>
    protected override int HitTest(Point at)
        => Count != 0 && at.X >= _plot.Left - 12 && at.X <= _plot.Right + 12
            && at.Y >= 0 && at.Y <= RenderSize.Height
                ? ChartScale.Nearest(_xs, at.X)
                : -1;

    protected override void OnRender(DrawingContext dc)
    {
        Size size = RenderSize;
        // The transparent fill covers the whole control so the pointer hits it even over empty
        // space.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(size));
        IReadOnlyList<LinePoint>? points = Points;
        // An empty series or a control under 60 pixels either way draws nothing beyond that fill.
        if (points is null || points.Count <= 0 || size.Width < 60 || size.Height < 60) return;

        List<double> values = points.Select(p => p.Value).ToList();
        double floor = values.Min(), ceiling = values.Max();
        // Pad is 8% of the range, so 100 to 600 gives pad 40 and a frame of 60 to 640.
        double pad = (ceiling - floor) * .08;
        // A flat series gets 10% of its value, at least 1: all 500 frames 450 to 550.
        if (pad == 0) pad = Math.Max(1, Math.Abs(ceiling) * .1);
        double top = ceiling + pad, bottom = floor - pad;
        // A series that could have been zero is not framed tighter than that.
        if (floor >= 0 && bottom < 0) bottom = 0;
        // The same rule for an all-negative series: the frame's top stops at zero.
        if (ceiling <= 0 && top > 0) top = 0;
        IReadOnlyList<double> ticks = ChartScale.Ticks(bottom, top);
        // The y mapping spans the first and last tick, not the padded top and bottom, so the grid
        // lines meet the plot's edges.
        double high = ticks[^1], low = ticks[0];
        IReadOnlyList<string> axis = Money ? ChartScale.AxisLabels(ticks) : ticks.Select(ChartScale.Plain).ToList();
        List<FormattedText> labels = [.. axis.Select(t => Text(t, LabelBrush, 10.5, true, false))];
        // The figure beside the line always shows the last value.
        FormattedText readout = Text(Money ? ChartScale.Full(values[^1]) : ChartScale.Plain(values[^1]), InkBrush, 12, true, true);

        double left = labels.Max(l => l.Width) + Gap;
        // The right margin holds that figure, which is drawn 8 pixels past the last point.
        double right = readout.Width + Gap + 6;
        // Width and height are held to at least Gap so the mapping never divides a negative size.
        _plot = new Rect(left, Top, Math.Max(Gap, size.Width - left - right), Math.Max(Gap, size.Height - Top - Foot));
        Rect plot = _plot;

        DateTime first = points[0].At, final = points[^1].At;
        // A zero span, as with one point or equal times, puts every x at the plot's centre.
        double span = (final - first).TotalSeconds;
        _xs = [.. points.Select(p => x(p.At))];
        Pen grid = Hairline(GridBrush);
        for (int i = 0; i < ticks.Count; i++)
        {
            double gy = Half(y(ticks[i]));
            // The zero tick, when there is one, is drawn in the axis brush to mark the line the
            // colours switch on.
            dc.DrawLine(ticks[i] == 0 ? Hairline(AxisBrush) : grid, new Point(plot.Left, gy), new Point(plot.Right, gy));
            // Axis labels are right-aligned to end Gap short of the plot and centred on their grid
            // line.
            dc.DrawText(labels[i], new Point(left - Gap - labels[i].Width, gy - labels[i].Height / 2));
        }
        // Dates for the ticks when no point carries its own label, about 64 pixels apart; otherwise the labels go beneath the
        // points that carry them. A label that would crowd the one before it is skipped.
        List<(DateTime At, string Label)> dates = points.All(p => p.AxisLabel is null)
            ? [.. ChartScale.DateTicks(first, final, (int)(plot.Width / 64))]
            : [.. points.Where(p => p.AxisLabel is not null).Select(p => (p.At, p.AxisLabel!))];
        // Right edge of the last date label drawn; the next must start at least 8 pixels beyond
        // it.
        double followed = double.MinValue;
        foreach ((DateTime at, string label) in dates)
        {
            FormattedText text = Text(label, LabelBrush, 10.5, true, false);
            double tx = x(at);
            // Dates falling outside the plot by more than a pixel are not drawn.
            if (tx < plot.Left - 1 || tx > plot.Right + 1) continue;
            // Each label is centred on its tick but kept within the control's width.
            double tickX = Math.Max(0, Math.Min(tx - text.Width / 2, size.Width - text.Width));
            if (tickX < followed + 8) continue;
            dc.DrawLine(Hairline(AxisBrush), new Point(Half(tx), plot.Bottom), new Point(Half(tx), plot.Bottom + 4));
            dc.DrawText(text, new Point(tickX, plot.Bottom + 6));
            followed = tickX + text.Width;
        }

        List<Point> line = [.. _xs.Select((tx, i) => new Point(tx, y(values[i])))];
        // Clamped so an all-positive frame washes down to the plot bottom and an all-negative one
        // gets a zero-height clip and no wash.
        double zeroY = Math.Clamp(y(0), plot.Top, plot.Bottom);
        if (line.Count > 1)
        {
            StreamGeometry wash = new();
            using (StreamGeometryContext wg = wash.Open())
            {
                // The wash runs from the plot bottom under the first point, along the line and
                // back down under the last.
                wg.BeginFigure(new Point(line[0].X, plot.Bottom), isFilled: true, isClosed: true);
                foreach (Point point in line) wg.LineTo(point, isStroked: false, isSmoothJoin: false);
                wg.LineTo(new Point(line[^1].X, plot.Bottom), isStroked: false, isSmoothJoin: false);
            }
            wash.Freeze();
            // The clip keeps only the part above the zero line, leaving the area between line and
            // axis where values are positive.
            dc.PushClip(new RectangleGeometry(new Rect(plot.Left, plot.Top, plot.Width, Math.Max(0, zeroY - plot.Top))));
            dc.DrawGeometry(WashBrush, null, wash);
            dc.Pop();
        }
        Pen graph = new(LineBrush, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            worked = new(BadBrush, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A single point has no segments to strike, so it is the value itself, drawn where the line would have been.
        if (line.Count == 1) dc.DrawRectangle(LineBrush, null, new Rect(line[0].X - 3, line[0].Y - 3, 6, 6));
        // Stretches under zero are struck in the bad brush, each cut where the line crosses the axis.
        foreach ((List<Point> stroke, bool beneath) in Runs(line, values, zeroY))
        {
            StreamGeometry path = new();
            using (StreamGeometryContext pg = path.Open())
            {
                pg.BeginFigure(stroke[0], isFilled: false, isClosed: false);
                pg.PolyLineTo(stroke.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
            }
            path.Freeze();
            dc.DrawGeometry(null, beneath ? worked : graph, path);
        }

        // The figure stands beside the last point, kept inside the plot; each marked point's label then tries above, then
        // beneath, and is left out where both would overlap one already placed.
        Point inkMark = line[^1];
        // The figure sits 8 pixels right of the last point, centred on it, held between the
        // control's top and the plot bottom.
        Point inkAt = new(inkMark.X + 8, Math.Max(0, Math.Min(inkMark.Y - readout.Height / 2, plot.Bottom - readout.Height)));
        dc.DrawText(readout, inkAt);
        // The figure's box is taken first so no marked label covers it.
        List<Rect> flags = [new Rect(inkAt, new Size(readout.Width, readout.Height))];
        // Wanting outlines the squares; walk traces each label's outline thicker in the panel
        // brush as a halo behind the text.
        Pen wanting = new(PanelBrush, 2), walk = new(PanelBrush, 3) { LineJoin = PenLineJoin.Round };
        for (int i = 0; i < points.Count; i++)
        {
            if (!points[i].Marked) continue;
            Point mark = line[i];
            dc.DrawRectangle(MarkBrush, wanting, new Rect(mark.X - 4.5, mark.Y - 4.5, 9, 9));
            string? label = points[i].MarkLabel;
            if (string.IsNullOrEmpty(label)) continue;
            FormattedText text = Text(label, LabelBrush, 10.5, false, false);
            Rect above = new(mark.X - text.Width / 2, mark.Y - 9 - text.Height, text.Width, text.Height),
                beneath = new(above.X, mark.Y + 9, text.Width, text.Height);
            foreach (Rect at in new[] { above, beneath })
            {
                // Each try is clamped to start at least 2 pixels inside the plot, end within the
                // control and stay above the plot bottom.
                Rect pill = new(Math.Max(plot.Left + 2, Math.Min(at.X, size.Width - at.Width)), Math.Max(0, Math.Min(at.Y, plot.Bottom - at.Height)), at.Width, at.Height);
                if (flags.Any(taken => taken.IntersectsWith(pill))) continue;
                dc.DrawGeometry(null, walk, text.BuildGeometry(pill.TopLeft));
                dc.DrawText(text, pill.TopLeft);
                flags.Add(pill);
                break;
            }
        }
        // Hover is range-checked since it is compared against the series drawn now.
        if (Hover >= 0 && Hover < points.Count)
        {
            Point value = line[Hover];
            dc.DrawLine(Hairline(AxisBrush), new Point(Half(value.X), plot.Top), new Point(Half(value.X), plot.Bottom));
            // The hover square is in the bad brush for a negative value, matching the stroke it
            // sits on.
            dc.DrawRectangle(values[Hover] < 0 ? BadBrush : LineBrush, wanting, new Rect(value.X - 4.5, value.Y - 4.5, 9, 9));
            DrawReadout(dc, points[Hover].Readout, value.X, value.Y);
        }

        // Linear in time: with a 100-second span, a point 25 seconds in on a plot from 40 that is
        // 400 wide lands at 140.
        double x(DateTime at) => span <= 0 ? plot.Left + plot.Width / 2 : plot.Left + (at - first).TotalSeconds / span * plot.Width;

        // With ticks 0 to 800, plot bottom 300 and height 278, the value 400 maps to 161.
        double y(double v) => plot.Bottom - (v - low) / (high - low) * plot.Height;
    }

    /// <summary>The series cut into runs at each crossing of the axis, the crossing interpolated rather than snapped to a point — so
    /// from below to above a shared point, rather than drawn straight through the floor. An empty run is dropped out, so a line held
    /// clear of the axis is one unbroken run.</summary>
    internal static IEnumerable<(List<Point> Stroke, bool Beneath)> Runs(IReadOnlyList<Point> line, IReadOnlyList<double> values, double zeroY)
    {
        // Fewer than two points give no segments, so nothing is yielded.
        if (line.Count < 2) yield break;
        List<Point> run = [line[0]];
        // A value of exactly zero counts as above, so it stays in the line brush.
        bool below = values[0] < 0;
        for (int i = 1; i < line.Count; i++)
        {
            bool now = values[i] < 0;
            if (now != below && values[i - 1] != values[i])
            {
                // The crossing's fraction along the segment: 30 then -10 gives 30 / 40 = 0.75,
                // three quarters of the way.
                double cut = values[i - 1] / (values[i - 1] - values[i]);
                Point cross = new(line[i - 1].X + (line[i].X - line[i - 1].X) * cut, zeroY);
                // The crossing ends one run and starts the next, so the two strokes meet on the
                // axis without a gap.
                run.Add(cross); yield return (run, below); run = [cross]; below = now;
            }
            run.Add(line[i]);
        }
        // The run still open at the end is yielded last.
        if (run.Count > 1) yield return (run, below);
    }
}
