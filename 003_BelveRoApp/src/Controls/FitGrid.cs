/*
 * Lays out a panel's non-collapsed children as a table of equal-width columns. MeasureOverride
 * picks a column count from the width floor and the available width, then rebalances the rows. It
 * measures each child at its cell size and stores the count in _columns. ArrangeOverride reuses
 * that stored count, so it relies on measure running before arrange. Both passes take their
 * children from Shown and park collapsed ones at zero size, and Widths splits the arranged width
 * into columns, optionally snapped to device pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>A grid that computes its own column count for the space it has. With
/// Columns = 0 it uses as many columns as the width allows, each cell kept at least
/// as wide as its floor; Columns > 0 is an upper bound on the count.</summary>
public sealed class FitGrid : Panel
{
    /// <summary>
    /// The default of 0 means no cap. A change forces a new measure pass, because the count is
    /// chosen there.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(FitGrid),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    // The floor for a column's width that keeps it from getting needlessly narrow.
    public static readonly DependencyProperty MinCellWidthProperty =
        DependencyProperty.Register(nameof(MinCellWidth), typeof(double), typeof(FitGrid),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public double MinCellWidth { get => (double)GetValue(MinCellWidthProperty); set => SetValue(MinCellWidthProperty, value); }

    // The gap kept between adjacent columns. It counts toward both the column count
    // and the width of each slot.
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(FitGrid),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    // The vertical gap between rows.
    public static readonly DependencyProperty RowSpacingProperty =
        DependencyProperty.Register(nameof(RowSpacing), typeof(double), typeof(FitGrid),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }

    /// <summary>
    /// Column count left by the last measure pass and read by ArrangeOverride. It is written only
    /// when at least one child is shown, so it stays at least 1.
    /// </summary>
    private int _columns = 1;

    // Collapsed children neither take a cell nor count toward reading order --
    // Measure and Arrange must agree about which ones they are dealing with.
    private List<UIElement> Shown()
    {
        var shown = new List<UIElement>(InternalChildren.Count);
        foreach (UIElement child in InternalChildren)
            if (child.Visibility != Visibility.Collapsed)
                shown.Add(child);
        return shown;
    }

    /// <summary>
    /// Width of one of `columns` equal slots once the gaps are taken out. For example, 500 wide
    /// with 4 columns and Spacing 10 gives (500 − 30) / 4 = 117.5. It is clamped at 0 when the gaps
    /// alone exceed the width.
    /// </summary>
    private double CellWidth(double width, int columns) =>
        Math.Max(0, (width - Spacing * (columns - 1)) / columns);

    protected override Size MeasureOverride(Size available)
    {
        var shown = Shown();
        // Collapsed children are still measured, at zero size, so they take part in the layout
        // pass.
        foreach (UIElement child in InternalChildren)
            if (child.Visibility == Visibility.Collapsed) child.Measure(new Size(0, 0));
        if (shown.Count == 0) return new Size(0, 0);

        // How many columns the available width allows, each kept at least MinCellWidth.
        int columns = Columns > 0 ? Math.Min(Columns, shown.Count) : shown.Count;
        double cell = MinCellWidth;
        // The floor is MinCellWidth, or -- when that is left 0 -- enough that a cell
        // can hold the widest child, measured without any constraint.
        if (MinCellWidth <= 0)
        {
            foreach (UIElement child in shown)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                cell = Math.Max(cell, child.DesiredSize.Width);
            }
        }
        // Example: width 500, Spacing 10, floor 100 and 6 children. Six columns give 75 and five
        // give 92, both under the floor, so the loop stops at four (117.5). With infinite width
        // the starting count is kept.
        if (!double.IsInfinity(available.Width))
            while (columns > 1 && CellWidth(available.Width, columns) < cell)
                columns--;

        // Then balance the rows: 6 children in 5 columns would be a full row of 5 and
        // a stray sixth; two rows of 3 looks like a deliberate table.
        int rows = (shown.Count + columns - 1) / columns;
        // Continuing the example, 6 children in 4 columns need 2 rows, and spreading them over 2
        // rows gives ceil(6 / 2) = 3 columns.
        _columns = (shown.Count + rows - 1) / rows;

        // Measure with the actual cell size: a child's desired height in a narrow cell
        // can differ (wrapped text).
        var cellSize = new Size(
            double.IsInfinity(available.Width) ? double.PositiveInfinity : CellWidth(available.Width, _columns),
            available.Height / rows);
        // The widest desired width over all cells, so the reported width can be narrower than the
        // available width when the children are small.
        double cellW = 0;
        double totalH = 0;
        // Each pass of this loop is one row in reading order. The last row may hold fewer than
        // _columns children.
        for (int row0 = 0; row0 < shown.Count; row0 += _columns)
        {
            double rowH = 0;
            for (int i = row0; i < Math.Min(shown.Count, row0 + _columns); i++)
            {
                shown[i].Measure(cellSize);
                cellW = Math.Max(cellW, shown[i].DesiredSize.Width);
                rowH = Math.Max(rowH, shown[i].DesiredSize.Height);
            }
            totalH += rowH;
        }
        // The size the grid needs: its columns and rows plus the gaps between them.
        return new Size(cellW * _columns + Spacing * (_columns - 1),
                        totalH + RowSpacing * (rows - 1));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var shown = Shown();
        foreach (UIElement child in InternalChildren)
            if (child.Visibility == Visibility.Collapsed) child.Arrange(new Rect(0, 0, 0, 0));
        if (shown.Count == 0) return final;

        // The column count that MeasureOverride chose, reapplied. Arrange is handed the
        // slot, not what Measure answered, so re-deriving the count here could differ
        // from the one the children were measured for.
        int columns = Math.Min(_columns, shown.Count);
        // Same ceiling division as in measure, so the single-row check below agrees with the row
        // count the children were measured for.
        int rows = (shown.Count + columns - 1) / columns;

        // Column widths come from the grid's allocated width, not each child's desired
        // width, so the columns are equal.
        double[] widths = Widths(final.Width, columns);

        double y = 0;
        for (int row = 0; row < shown.Count; row += columns)
        {
            int end = Math.Min(shown.Count, row + columns);

            // A single row takes the grid's whole height; otherwise each row is as
            // tall as its tallest child.
            double rowH = 0;
            // Each row's height comes from the DesiredSize values left by the last measure.
            if (rows == 1)
                rowH = final.Height;
            else
                for (int i = row; i < end; i++)
                    rowH = Math.Max(rowH, shown[i].DesiredSize.Height);

            double x = 0;
            for (int i = row; i < end; i++)
            {
                int c = i - row;
                // Each child gets its column's full width and the row's height, whatever its own
                // desired width.
                shown[i].Arrange(new Rect(x, y, widths[c], rowH));
                x += widths[c] + Spacing;
            }
            y += rowH + RowSpacing;
        }
        return final;
    }

    // Equal-width columns. With Spacing and layout rounding both in effect, each width
    // and the gap are snapped to device pixels, then the widths are nudged one device
    // pixel at a time until the row matches the available width.
    private double[] Widths(double width, int columns)
    {
        double exact = CellWidth(width, columns);
        var widths = new double[columns];
        Array.Fill(widths, exact);
        // Without a gap or without layout rounding, every column keeps the exact unrounded width.
        if (Spacing <= 0 || !UseLayoutRounding) return widths;

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double scale = dpi.DpiScaleX;
        Array.Fill(widths, Round(exact));
        // Example: width 100, 3 columns, Spacing 5, scale 1.5. Exact is 30 and rounds to 30, the
        // gap rounds to 8 / 1.5 ≈ 5.333, so fit is about 100.667.
        double fit = widths.Sum() + Round(Spacing) * (columns - 1);
        double step = 1.0 / scale;
        // Grows columns from the left by one device pixel each until the total is within half a
        // pixel of the width. Each column changes by at most one pixel.
        for (int c = 0; c < columns && fit < width - step / 2; c++, fit += step) widths[c] += step;
        // Shrinks from the right in the same way. In the example, the last column drops to about
        // 29.333 and fit returns to 100.
        for (int c = columns - 1; c >= 0 && fit > width + step / 2; c--, fit -= step) widths[c] -= step;
        return widths;

        // Snaps a logical value to the nearest whole device pixel at the horizontal DPI scale.
        double Round(double value) => Math.Round(value * scale) / scale;
    }
}
