/*
 * Draws a day strip from dependency properties alone and turns a left click into a day offset for
 * SelectCommand. The leftmost day, First, is seven days before FromUtc's date, or before Today
 * when FromUtc is unset. Today comes from NowUtc, or from AppClock.UtcNow when NowUtc is unset.
 * OnRender and the click handler both split the render width into 21 equal columns starting at
 * First, so the column a click lands on is the column drawn there. Every drawn property is
 * registered with AffectsRender, so setting it triggers a redraw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BelveRo.App.Pages;
using Point = System.Windows.Point;

namespace BelveRo.App.Controls.Charts;

/// <summary>A strip of three weeks: seven days before today, today marked,
/// the rest after it. Plan, crew and shop blocks of every lane but the
/// header and "You" are drawn on it, the selected window is outlined, and
/// a click passes the day's offset from today to SelectCommand.</summary>
public sealed class ScheduleStrip : FrameworkElement
{
    /// <summary>
    /// Days is the number of columns. DaysBefore is how many of them lie before the anchor day.
    /// </summary>
    public const int Days = 21, DaysBefore = 7;

    public static readonly DependencyProperty LanesProperty = DependencyProperty.Register(
        nameof(Lanes), typeof(System.Collections.IEnumerable), typeof(ScheduleStrip),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FromUtcProperty = DependencyProperty.Register(
        nameof(FromUtc), typeof(DateTime), typeof(ScheduleStrip), new FrameworkPropertyMetadata(default(DateTime), FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Hours is the length of the outlined window measured from FromUtc. With the default of 72 it
    /// spans three columns; zero or a negative value outlines nothing.
    /// </summary>
    public static readonly DependencyProperty HoursProperty = DependencyProperty.Register(
        nameof(Hours), typeof(int), typeof(ScheduleStrip), new FrameworkPropertyMetadata(72, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty NowUtcProperty = DependencyProperty.Register(
        nameof(NowUtc), typeof(DateTime), typeof(ScheduleStrip), new FrameworkPropertyMetadata(default(DateTime), FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SelectCommandProperty = DependencyProperty.Register(
        nameof(SelectCommand), typeof(ICommand), typeof(ScheduleStrip));
    /// <summary>
    /// Every brush property starts as Gray and redraws on change. MineBrush fills plan blocks,
    /// CrewBrush fills crew blocks, LabelBrush serves weekend labels and shop outlines, and
    /// InkBrush serves the today marker, weekday labels and the window outline.
    /// </summary>
    private static DependencyProperty Brush(string name) => DependencyProperty.Register(
        name, typeof(System.Windows.Media.Brush), typeof(ScheduleStrip),
        new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MineBrushProperty = Brush(nameof(MineBrush));
    public static readonly DependencyProperty CrewBrushProperty = Brush(nameof(CrewBrush));
    public static readonly DependencyProperty GridBrushProperty = Brush(nameof(GridBrush));
    public static readonly DependencyProperty LabelBrushProperty = Brush(nameof(LabelBrush));
    public static readonly DependencyProperty InkBrushProperty = Brush(nameof(InkBrush));

    public System.Collections.IEnumerable? Lanes { get => (System.Collections.IEnumerable?)GetValue(LanesProperty); set => SetValue(LanesProperty, value); }
    public DateTime FromUtc { get => (DateTime)GetValue(FromUtcProperty); set => SetValue(FromUtcProperty, value); }
    public int Hours { get => (int)GetValue(HoursProperty); set => SetValue(HoursProperty, value); }
    public DateTime NowUtc { get => (DateTime)GetValue(NowUtcProperty); set => SetValue(NowUtcProperty, value); }
    public ICommand? SelectCommand { get => (ICommand?)GetValue(SelectCommandProperty); set => SetValue(SelectCommandProperty, value); }
    public System.Windows.Media.Brush MineBrush { get => (System.Windows.Media.Brush)GetValue(MineBrushProperty); set => SetValue(MineBrushProperty, value); }
    public System.Windows.Media.Brush CrewBrush { get => (System.Windows.Media.Brush)GetValue(CrewBrushProperty); set => SetValue(CrewBrushProperty, value); }
    public System.Windows.Media.Brush GridBrush { get => (System.Windows.Media.Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public System.Windows.Media.Brush LabelBrush { get => (System.Windows.Media.Brush)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }
    public System.Windows.Media.Brush InkBrush { get => (System.Windows.Media.Brush)GetValue(InkBrushProperty); set => SetValue(InkBrushProperty, value); }

    public ScheduleStrip() => Cursor = System.Windows.Input.Cursors.Hand;
    /// <summary>
    /// Height is fixed at 50, which holds the marks, the window outline and the labels drawn below
    /// them at y 30.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(double.IsInfinity(available.Width) ? 700 : available.Width, 50);

    private DateTime Today => (NowUtc == default ? AppClock.UtcNow : NowUtc).Date;
    private DateTime First => (FromUtc == default ? Today : FromUtc.Date).AddDays(-DaysBefore);

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        // The transparent fill covers the whole area so WPF hit testing delivers clicks that land
        // between drawn marks.
        dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Rect(size));
        // Below 140 pixels nothing is drawn, and the click handler uses the same limit.
        if (size.Width < 140) return;
        // Holds First, the strip's leftmost day, despite the name.
        var today = First;
        var dayW = size.Width / Days;
        const double markTop = 6, markH = 16, foot = 20;
        // Maps a time to an x offset from First. At a width of 700 each day is 33.33 pixels, so 36
        // hours after First gives 1.5 × 33.33 = 50.
        double X(DateTime t) => (t - today).TotalHours / 24 * dayW;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // FindResource throws when no MonoFont resource is in reach, so one must be defined for
        // the control.
        var wide = new Typeface((FontFamily)FindResource("MonoFont"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);

        var grid = new Pen(GridBrush, 1);
        for (var d = 0; d < Days; d++)
        {
            var first = today.AddDays(d);
            // Rounding plus half a pixel centres the 1-pixel grid line on a device pixel, so it
            // stays sharp.
            var x = Math.Round(d * dayW) + .5;
            dc.DrawLine(grid, new Point(x, markTop), new Point(x, markTop + markH + 4));
            // The column whose date equals Today gets a taller, heavier line. That column is
            // absent when Today falls outside the 21 days.
            if (first == Today) dc.DrawLine(new Pen(InkBrush, 1.5), new Point(x, markTop - 3), new Point(x, foot + 8));
            var day = first.DayOfWeek == System.DayOfWeek.Sunday || first.DayOfWeek == System.DayOfWeek.Saturday;
            // The label is the first letter of the invariant short day name and the day of the
            // month, so a Monday the 14th reads "M 14". Saturdays and Sundays use LabelBrush.
            var label = new FormattedText($"{first.ToString("ddd", CultureInfo.InvariantCulture)[0]} {first.Day}", CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, wide, 10.5, day ? LabelBrush : InkBrush, dpi);
            // Labels that would not fit inside their column are skipped rather than overlapped.
            if (dayW > label.Width + 2) dc.DrawText(label, new Point(x + (dayW - label.Width) / 2, foot + 10));
        }

        var end = today.AddDays(Days);
        // Non-TimelineLane items, header lanes and the lane named "You" are skipped. A null Lanes
        // draws no blocks.
        foreach (var lane in (Lanes ?? Array.Empty<object>()).OfType<TimelineLane>().Where(l => !l.IsHeader && l.Name != "You"))
            foreach (var block in lane.Blocks.Where(b => b.ToUtc > today && b.FromUtc < end && (b.Kind == TimelineBlockKind.Mine || b.Kind == TimelineBlockKind.Crew || b.Kind == TimelineBlockKind.Shop)))
            {
                var x0 = Math.Max(0, X(block.FromUtc));
                // Both ends are clamped to the strip. A minimum width of 4 keeps very short blocks
                // visible.
                var rect = new System.Windows.Rect(x0, markTop + 2, Math.Max(4, Math.Min(size.Width, X(block.ToUtc)) - x0), markH - 4);
                var shade = block.Kind == TimelineBlockKind.Crew ? CrewBrush : block.Kind == TimelineBlockKind.Shop ? LabelBrush : MineBrush;
                // Shop blocks are outlined only; crew and plan blocks are filled and outlined in
                // the same brush.
                dc.DrawRoundedRectangle(block.Kind == TimelineBlockKind.Shop ? null : shade, new Pen(shade, 1), rect, 2, 2);
            }
        if (FromUtc != default)
        {
            var x0 = Math.Max(0, X(FromUtc));
            // FromUtc keeps its time of day here, while First uses only its date. The outline
            // therefore starts within the eighth column, between 7 and 8 day widths from the left.
            var x1 = Math.Min(size.Width, X(FromUtc.AddHours(Hours)));
            if (x1 > x0) dc.DrawRoundedRectangle(null, new Pen(InkBrush, 1.5), new System.Windows.Rect(x0, 3, x1 - x0, foot + 2), 4, 4);
        }
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        var size = RenderSize;
        if (size.Width < 140) return;
        var p = e.GetPosition(this);
        // Flooring the x position by the column width picks the column. Positions outside the
        // strip are rejected on the next line.
        var day = (int)Math.Floor(p.X / (size.Width / Days));
        if (day < 0 || day >= Days) return;
        // The offset is negative before today and positive after. With FromUtc unset, column 0
        // gives -7 and column 7 gives 0. With FromUtc two days ahead, First is Today minus 5, so
        // column 0 gives -5.
        var ago = (int)Math.Round((First.AddDays(day) - Today).TotalDays);
        // The command runs only when it is set and CanExecute accepts the offset.
        if (SelectCommand?.CanExecute(ago) ?? false) SelectCommand.Execute(ago);
    }
}
