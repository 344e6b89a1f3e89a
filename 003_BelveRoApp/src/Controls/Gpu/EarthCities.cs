/*
 * Holds one retained visual per city mark as this element's visual children. Set builds a drawing
 * for each mark and hides it. Place takes each mark's screen position from a camera, then either
 * moves the visual there and shows it or hides it. Placed reports the positions of the visible
 * marks for hit testing. Removing the element from the visual tree drops every mark.
 */
using System.Windows;
using System.Windows.Media;
using static BelveRo.App.Controls.Earth;

namespace BelveRo.App.Controls.Gpu;

/// <summary>The city marks over the Earth, each in a leaf retained visual of its own: a pan or a zoom repositions the leaves and repaints nothing, so the marks hold still in the picture instead of swimming against it.</summary>
internal sealed class EarthCities : FrameworkElement
{
    /// <summary>
    /// Created with this element as its parent, so every visual added becomes a visual child; the
    /// two overrides below expose it.
    /// </summary>
    private readonly VisualCollection _visuals;
    private readonly List<(DrawingVisual Visual, GeoPoint At)> _items = [];

    /// <summary>
    /// The element itself is not hit-testable, so clicks go through it; click testing relies on
    /// Placed.
    /// </summary>
    public EarthCities() { _visuals = new(this); IsHitTestVisible = false; }

    protected override int VisualChildrenCount => _visuals.Count;
    protected override Visual GetVisualChild(int index) => _visuals[index];

    public int Count => _items.Count;

    /// <summary>Where the marks fell at the last placing, for a hit test to measure a click against.</summary>
    internal IReadOnlyList<Point> Placed => [.. from i in _items where i.Visual.Opacity > 0 select (Point)i.Visual.Offset];

    /// <summary>Replace them; each mark stays hidden until the next placing.</summary>
    public void Set(IReadOnlyList<CityMark> marks)
    {
        _visuals.Clear();
        _items.Clear();
        foreach (var mark in marks)
        {
            var visual = new DrawingVisual { Opacity = 0 };
            // Each mark is drawn only once, here; Place afterwards only changes its offset and
            // opacity.
            using (var dc = visual.RenderOpen()) dc.DrawDrawing(mark.Mark);
            _visuals.Add(visual);
            _items.Add((visual, mark.At));
        }
    }

    /// <summary>Where each sits now — a leaf whose mark is turned away is hidden, one that is back turns back on. Nothing about the picture behind changes.</summary>
    public void Place(EarthView view, Size size)
    {
        // No camera is built when there are no marks or the size is less than one pixel in either
        // direction.
        if (_items.Count == 0 || size.Width < 1 || size.Height < 1) return;
        Place(new Camera(view, size));
    }

    public void Place(Camera cam)
    {
        if (_items.Count == 0) return;
        foreach (var (visual, at) in _items)
        {
            // Opacity is written only when it changes, while the offset is set on every call.
            if (cam.At(at) is { } p) { visual.Offset = new(p.X, p.Y); if (visual.Opacity != 1) visual.Opacity = 1; }
            else if (visual.Opacity != 0) visual.Opacity = 0;
        }
    }

    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        // Taken out of the tree, the marks are dropped.
        if (VisualParent is not null) return;
        _visuals.Clear();
        _items.Clear();
    }
}
