/*
 * What the drawn charts share: the brushes they paint with (grid, axis, labels, ink, the bad
 * brush for losses, the panel behind labels), the slot the pointer is over (Hover, -1 for none;
 * each chart says how many slots it has and which one a point falls on), and the small drawing
 * helpers: text, hairlines on whole pixels, and the readout box beside a hovered value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BelveRo.App.Controls.Charts;

/// <summary>A chart drawn in OnRender, with a hover readout.</summary>
public abstract class ChartBase : FrameworkElement
{
    private static DependencyProperty Brush(string name, Brush initial) => DependencyProperty.Register(
        name, typeof(Brush), typeof(ChartBase),
        new FrameworkPropertyMetadata(initial, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridBrushProperty = Brush(nameof(GridBrush), Brushes.LightGray);
    public static readonly DependencyProperty AxisBrushProperty = Brush(nameof(AxisBrush), Brushes.Gray);
    public static readonly DependencyProperty LabelBrushProperty = Brush(nameof(LabelBrush), Brushes.Gray);
    public static readonly DependencyProperty InkBrushProperty = Brush(nameof(InkBrush), Brushes.Black);
    public static readonly DependencyProperty BadBrushProperty = Brush(nameof(BadBrush), Brushes.IndianRed);
    public static readonly DependencyProperty PanelBrushProperty = Brush(nameof(PanelBrush), Brushes.White);

    public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public Brush AxisBrush { get => (Brush)GetValue(AxisBrushProperty); set => SetValue(AxisBrushProperty, value); }
    public Brush LabelBrush { get => (Brush)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }
    public Brush InkBrush { get => (Brush)GetValue(InkBrushProperty); set => SetValue(InkBrushProperty, value); }
    /// <summary>What runs under zero is drawn in.</summary>
    public Brush BadBrush { get => (Brush)GetValue(BadBrushProperty); set => SetValue(BadBrushProperty, value); }
    /// <summary>The ground behind labels and readouts.</summary>
    public Brush PanelBrush { get => (Brush)GetValue(PanelBrushProperty); set => SetValue(PanelBrushProperty, value); }

    private int _hover = -1;

    /// <summary>The slot the pointer is over; -1 when none. Setting it redraws.</summary>
    public int Hover
    {
        get => _hover;
        protected set
        {
            if (_hover == value) return;
            _hover = value;
            InvalidateVisual();
        }
    }

    /// <summary>How many slots the chart has now.</summary>
    protected abstract int Count { get; }

    /// <summary>The slot at a point of the control, or -1.</summary>
    protected abstract int HitTest(Point at);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Hover = Count == 0 ? -1 : HitTest(e.GetPosition(this));
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        Hover = -1;
    }

    /// <summary>Text in the interface's font; figures in the monospaced one, so columns of numbers line up.</summary>
    protected FormattedText Text(string text, Brush brush, double size, bool figures, bool bold)
    {
        var family = (TryFindResource(figures ? "MonoFont" : "UiFont") as FontFamily) ?? new FontFamily("Segoe UI");
        return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(family, FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    /// <summary>A one-pixel pen.</summary>
    protected static Pen Hairline(Brush brush) => new(brush, 1);

    /// <summary>The middle of the pixel a coordinate falls in, where a one-pixel line is drawn sharp.</summary>
    protected static double Half(double at) => Math.Floor(at) + 0.5;

    /// <summary>The readout's lines in a box beside (x, y): the first in ink, the rest in the label brush; kept inside the control.</summary>
    protected void DrawReadout(DrawingContext dc, IReadOnlyList<string> lines, double x, double y)
    {
        if (lines.Count == 0) return;
        var texts = lines.Select((line, i) => Text(line, i == 0 ? InkBrush : LabelBrush, i == 0 ? 12 : 10.5, i == 0, i == 0)).ToList();
        const double pad = 6;
        double width = texts.Max(t => t.Width) + 2 * pad, height = texts.Sum(t => t.Height) + 2 * pad;
        // Right of the point when it fits, else left of it; never above the top or past the foot.
        double left = x + 12 + width <= RenderSize.Width ? x + 12 : Math.Max(0, x - 12 - width);
        double top = Math.Max(0, Math.Min(y - height / 2, RenderSize.Height - height));
        dc.DrawRoundedRectangle(PanelBrush, Hairline(GridBrush), new Rect(left, top, width, height), 4, 4);
        double at = top + pad;
        foreach (var text in texts)
        {
            dc.DrawText(text, new Point(left + pad, at));
            at += text.Height;
        }
    }
}
