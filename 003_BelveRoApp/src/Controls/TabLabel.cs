/*
 * A horizontal panel that lays its children out left to right and hides the trailing ones that
 * don't fit. Measure records in _shown how many leading children fit, and Arrange places exactly
 * those, collapsing the rest to an empty rect.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BelveRo.App.Controls;

/// <summary>A tab's label: the first part is always shown, and each later part only while it still fits
/// beside the ones before it.</summary>
public sealed class TabLabel : Panel
{
    // How many children, from the first, the last measure found room for.
    private int _shown;

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = InternalChildren;
        double width = 0, height = 0;
        _shown = 0;
        for (var i = 0; i < children.Count; i++)
        {
            var child = children[i]!;
            // The first one is offered the whole width, so it's always there; the rest are measured at
            // their own width and shown only if they fit.
            child.Measure(i == 0 ? availableSize : new Size(double.PositiveInfinity, availableSize.Height));
            // Once a child is dropped, none after it come back, even if they are narrower. With
            // 100 available and widths 60, 50 and 20, only the first shows: 110 overflows, and
            // after that i exceeds _shown. A child that overflows by up to half a pixel still
            // counts as fitting.
            if (i > 0 && (i > _shown || width + child.DesiredSize.Width > availableSize.Width + 0.5)) continue;
            width += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
            _shown = i + 1;
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i]!;
            // An empty rect gives a hidden child no space and nothing to draw.
            if (i >= _shown) { child.Arrange(new Rect()); continue; }
            child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
            x += child.DesiredSize.Width;
        }
        return finalSize;
    }
}
