/*
 * Arranges the visible children into up to MaxColumns equal-width columns, filled top to bottom in
 * child order. MeasureOverride picks the column count from the available width and measures every
 * child at that width with unbounded height. It then asks Split for a contiguous assignment that
 * keeps the tallest column as short as possible, and stores the column of each child and the
 * column width in fields. ArrangeOverride reads those fields back, so it relies on a measure pass
 * over the same visible children, and stacks each child under the previous one in its column.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelveRo.App.Controls;

/// <summary>Lays its children out in <c>n</c> equal-width columns, <c>n</c> the largest that gives
/// each at least <see cref="MinColumnWidth"/> (a responsive column count, without very
/// narrow columns). The columns are balanced in height, so the overview "stays proportional as it
/// fills ... no dead area at the bottom of a shorter column".</summary>
/// <remarks>The Drawings overview "is flowing sets in columns, not a grid": a <c>UniformGrid</c>'s
/// rows are all as tall as the tallest set's body, which left a big empty strip under every card
/// that carried few works (wide sets split into sub-sets).</remarks>
public sealed class ColumnFlow : Panel
{
    /// <summary>
    /// All three properties use AffectsMeasure, so changing any of them reruns the column count and
    /// the split.
    /// </summary>
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(ColumnFlow),
            new FrameworkPropertyMetadata(320.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(ColumnFlow),
            new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(ColumnFlow),
            new FrameworkPropertyMetadata(24.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>The narrowest a column may be; the column count is what fits beside it.</summary>
    public double MinColumnWidth { get => (double)GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }
    /// <summary>How many columns the overview may use at most.</summary>
    public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    /// <summary>The gap between neighbouring columns.</summary>
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    /// <summary>The column each visible child went into, and the width each
    /// column got — fixed at measure so an element keeps one width however it arranges.</summary>
    private int[] _columnOf = [];
    private int _columns = 1;
    /// <summary>
    /// Positive infinity when measure was given an unbounded width; arrange then derives the width
    /// from the final size.
    /// </summary>
    private double _columnWidth;

    /// <summary>The column count for a given available width — pulled out so it reads by name:
    /// the largest count that still gives every column <paramref name="min"/> wide, capped at
    /// <paramref name="most"/> (and at least 1).</summary>
    internal static int ColumnsFor(double width, double min, double spacing, int most)
    {
        // Unbounded width, or a non-positive minimum that would make the division meaningless,
        // falls back to a single column.
        if (double.IsInfinity(width) || min <= 0) return 1;
        // Adding one spacing to the width accounts for n columns having only n-1 gaps. For
        // example, width 1000, min 320 and spacing 24 give floor(1024/344) = 2, because three
        // columns would need 1008. Math.Max keeps the clamp bounds ordered when most is below 1.
        return Math.Clamp((int)Math.Floor((width + spacing) / (min + spacing)), 1, Math.Max(1, most));
    }

    /// <summary>Splits <paramref name="heights"/> (in order) into at most <paramref name="columns"/>
    /// contiguous groups whose heights are as even as possible. Every contiguous run's height is
    /// tried as the cap on the tallest column, and the lowest cap that still fits wins.
    /// Returns each element's column.</summary>
    internal static int[] Split(IReadOnlyList<double> heights, int columns)
    {
        // An empty list, or one column, gives every element column 0.
        if (heights.Count == 0 || columns <= 1) return new int[heights.Count];

        // Greedy packing: each element joins the current column unless it would push the column
        // past the limit. A column always takes at least one element, so an element taller than
        // the limit sits alone. The 0.5 slack absorbs rounding in layout heights, and the result
        // may use more columns than allowed.
        int[] Fill(double limit)
        {
            var columnOf = new int[heights.Count];
            var column = 0;
            var used = 0.0;
            for (var i = 0; i < heights.Count; i++)
            {
                if (used > 0 && used + heights[i] > limit + 0.5) { column++; used = 0; }
                columnOf[i] = column;
                used += heights[i];
            }
            return columnOf;
        }

        // Baseline: everything in column 0, with the total height as the tallest column.
        var best = Fill(double.PositiveInfinity);
        var bestTallest = heights.Sum();
        // The tallest column of any split is some contiguous run, so trying every run's sum as the
        // cap finds the best one. For heights [100, 200, 100] and 2 columns, cap 100 needs three
        // columns, while cap 300 gives [0, 0, 1] and wins.
        for (var i = 0; i < heights.Count; i++)
        {
            var groupHeight = 0.0;
            for (var j = i; j < heights.Count; j++)
            {
                groupHeight += heights[j];
                if (groupHeight >= bestTallest) break;   // the rest only grows the tallest
                var fit = Fill(groupHeight);
                // Column numbers only increase, so the last element's column is the highest one
                // used.
                if (fit[^1] < columns) (best, bestTallest) = (fit, groupHeight);
            }
        }
        return best;
    }

    protected override Size MeasureOverride(Size available)
    {
        var children = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        // The column count is also capped at the number of visible children, and at least 1, so
        // two cards never get three columns.
        _columns = ColumnsFor(available.Width, MinColumnWidth, Spacing, Math.Min(MaxColumns, Math.Max(1, children.Count)));
        // Width minus the gaps, shared out: 1000 wide, 2 columns and spacing 24 give (1000 - 24) /
        // 2 = 488.
        _columnWidth = double.IsInfinity(available.Width)
            ? double.PositiveInfinity
            : Math.Max(0, (available.Width - Spacing * (_columns - 1)) / _columns);

        // Iterates every child, including collapsed ones, which WPF measures to zero.
        foreach (var child in InternalChildren)
            ((UIElement)child).Measure(new Size(_columnWidth, double.PositiveInfinity));

        // Indexes in _columnOf line up with the visible children list, not with InternalChildren.
        _columnOf = Split([.. children.Select(c => c.DesiredSize.Height)], _columns);
        Span<double> heights = stackalloc double[_columns];
        var width = 0.0;
        for (var i = 0; i < children.Count; i++)
        {
            heights[_columnOf[i]] += children[i].DesiredSize.Height;
            width = Math.Max(width, children[i].DesiredSize.Width);
        }
        // Split may use fewer columns than allowed, so the reported width covers only the used
        // ones, for example 488 × 2 + 24 = 1000.
        var used = _columnOf.Length == 0 ? 0 : _columnOf.Max() + 1;
        // Under an unbounded width the panel asks for its widest child.
        return new Size(double.IsInfinity(_columnWidth) ? width : _columnWidth * used + Spacing * Math.Max(0, used - 1),
                        heights.Length == 0 ? 0 : heights.ToArray().Max());
    }

    protected override Size ArrangeOverride(Size final)
    {
        var children = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        var width = double.IsInfinity(_columnWidth)
            ? (_columns <= 1 ? final.Width : Math.Max(0, (final.Width - Spacing * (_columns - 1)) / _columns))
            : _columnWidth;
        var filled = new double[_columns];
        // The length bound guards against children added since the last measure.
        for (var i = 0; i < children.Count && i < _columnOf.Length; i++)
        {
            var column = _columnOf[i];
            var child = children[i];
            // Column 1 of the example starts at 488 + 24 = 512; each child keeps its measured
            // height.
            child.Arrange(new Rect(column * (width + Spacing), filled[column], width, child.DesiredSize.Height));
            filled[column] += child.DesiredSize.Height;
        }
        return final;
    }
}
