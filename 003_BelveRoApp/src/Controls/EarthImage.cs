/*
 * Paints one image across the element's whole render size through a single ImageBrush, stretched
 * Uniform unless Stretch is changed. Setting Source to a new reference updates the brush and asks
 * for a redraw. The element never takes mouse hits, so input passes to what lies beneath.
 */
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>
///     One image, painted flat - the day's baked land laid under the live marks: an ImageBrush
///     straight through, so the land copies over in one pass rather than a tile at a time. The hit
///     test stops here: the map answers the mouse.
/// </summary>
internal sealed class EarthImage : FrameworkElement
{
    private readonly ImageBrush _brush;
    private ImageSource? _source;

    public EarthImage()
    {
        _brush = new ImageBrush { Stretch = Stretch.Uniform };
        IsHitTestVisible = false;
    }

    public ImageSource? Source
    {
        get => _source;
        set
        {
            // The same reference is ignored so that a repeated assignment costs no redraw.
            if (ReferenceEquals(_source, value)) return;
            _source = value;
            _brush.ImageSource = value;
            InvalidateVisual();
        }
    }

    public Stretch Stretch { get => _brush.Stretch; set => _brush.Stretch = value; }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn until there is an image and layout has given both sides a positive
        // size.
        if (_source is null || RenderSize.Width <= 0 || RenderSize.Height <= 0) return;
        dc.DrawRectangle(_brush, null, new Rect(RenderSize));
    }
}
