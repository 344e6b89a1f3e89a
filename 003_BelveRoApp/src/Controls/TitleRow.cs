/*
 * Lays out a title and its companion text in one row or two. Measure first sizes both children
 * with no limits to decide whether they stack, then measures them again at the width each will
 * actually get. The decision is kept in _under, which arrange reads, so arrange relies on a
 * measure having run for the current children and size.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelveRo.App.Controls;

// A title and the rest of its line: side by side while they fit, the rest right-aligned,
// and the rest under the title when they do not. Only the first two children are laid
// out. The stacking decision is made in measure and kept for arrange.
public sealed class TitleRow : Panel
{
    /// <summary>
    /// The default gap is 12 DIPs. The property affects measure because it can change the stacking
    /// decision.
    /// </summary>
    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(TitleRow), new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty RowSpacingProperty = DependencyProperty.Register(nameof(RowSpacing), typeof(double), typeof(TitleRow), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// True when the last measure chose to stack; arrange reads it.
    /// </summary>
    private bool _under;

    /// <summary>The least gap between the title and the rest for the two to stay side by side.</summary>
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    /// <summary>Between the title and the rest when stacked; a negative value lets them overlap.</summary>
    public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }

    private UIElement? Title => InternalChildren.Count > 0 ? InternalChildren[0] : null;

    // A second child that collapses is absent; a third and beyond are never asked for.
    private UIElement? Rest => InternalChildren.Count > 1 && InternalChildren[1].Visibility != Visibility.Collapsed ? InternalChildren[1] : null;

    protected override Size MeasureOverride(Size available)
    {
        // Children past the second get no room.
        for (int i = 2; i < InternalChildren.Count; i++) InternalChildren[i].Measure(new Size());
        UIElement? title = Title;
        if (title is null) return new();
        UIElement? rest = Rest;
        if (rest is null)
        {
            // A collapsed second child is still measured, at zero size, in case it becomes visible
            // again.
            if (InternalChildren.Count > 1) InternalChildren[1].Measure(new Size());
            _under = false;
            title.Measure(available);
            return title.DesiredSize;
        }
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        title.Measure(unbounded);
        rest.Measure(unbounded);
        // Example: title 150, spacing 12, rest 100 in a width of 250 gives 262, so the two stack.
        // With unbounded width they never stack.
        _under = title.DesiredSize.Width + Spacing + rest.DesiredSize.Width > available.Width;
        if (_under)
        {
            // The width is bounded so each child can wrap to the row, and the height is left open.
            var stacked = new Size(available.Width, double.PositiveInfinity);
            title.Measure(stacked);
            rest.Measure(stacked);
            // The height adds RowSpacing, so a negative value makes the reported height shorter
            // than both rows together.
            return new(Math.Max(title.DesiredSize.Width, rest.DesiredSize.Width), title.DesiredSize.Height + RowSpacing + rest.DesiredSize.Height);
        }
        // The rest is measured first so it keeps its own width, and the title gets what remains.
        // Example: width 300 and rest 100 leave the title 200.
        rest.Measure(available);
        title.Measure(new(Math.Max(0, available.Width - rest.DesiredSize.Width), available.Height));
        // Spacing is not added to the width; it only decides whether the two stack.
        return new(title.DesiredSize.Width + rest.DesiredSize.Width, Math.Max(title.DesiredSize.Height, rest.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        for (int i = 2; i < InternalChildren.Count; i++) InternalChildren[i].Arrange(new());
        UIElement? title = Title;
        if (title is null) return final;
        UIElement? rest = Rest;
        if (rest is null)
        {
            if (InternalChildren.Count > 1) InternalChildren[1].Arrange(new());
            title.Arrange(new(final));
            return final;
        }
        if (_under)
        {
            // The row heights are the ones the measure reported, read off the children.
            title.Arrange(new(0, 0, final.Width, title.DesiredSize.Height));
            // The rest sits left-aligned under the title, capped to the final width.
            rest.Arrange(new(0, title.DesiredSize.Height + RowSpacing, Math.Min(rest.DesiredSize.Width, final.Width), rest.DesiredSize.Height));
            return final;
        }
        // The rest is right-aligned at its desired width, capped to the row, and the title takes
        // the remaining width at full height.
        var width = Math.Min(rest.DesiredSize.Width, final.Width);
        rest.Arrange(new(final.Width - width, 0, width, final.Height));
        title.Arrange(new(0, 0, Math.Max(0, final.Width - width), final.Height));
        return final;
    }
}
