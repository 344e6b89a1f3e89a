/*
 * Lays the earth behind the text in three layers: the base, the fades and the marks. The base and
 * marks drawings come from the current frame and each goes into its own bitmap-cached visual.
 * Setting Frame redraws only the layers whose drawing objects changed. Move pans and scales the
 * whole pane through a render transform and gives the fades layer the inverse, so the earth moves
 * between repaints without being redrawn.
 */
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>The earth laid beneath the text: the base, the fades, and the marks over them.</summary>
internal sealed class EarthPane : FrameworkElement
{
    /// <summary>
    /// Cached at scale 1, so the drawing is rendered to a bitmap once and reused while it moves;
    /// ClearType is off because it holds no text.
    /// </summary>
    private readonly DrawingVisual _base = Kept();
    private readonly DrawingVisual _fades = new();
    private readonly DrawingVisual _marks = Kept();

    public EarthPane()
    {
        // Input passes through to the text above.
        IsHitTestVisible = false;
        RenderTransform = _move;
        _fades.Transform = _stay;
        // The order here and in GetVisualChild sets stacking: base at the bottom, fades next,
        // marks on top.
        AddVisualChild(_base);
        AddVisualChild(_fades);
        AddVisualChild(_marks);
    }
    private static DrawingVisual Kept()
    {
        return new DrawingVisual
        {
            CacheMode = new BitmapCache { EnableClearType = false, SnapsToDevicePixels = false, RenderAtScale = 1 },
        };
    }

    protected override int VisualChildrenCount => 3;
    protected override Visual GetVisualChild(int index) => index switch { 0 => _base, 1 => _fades, _ => _marks, };

    private EarthFrame? _frame;

    /// <remarks>
    ///     What's laid is what the earth's frame has drawn; this only carries it.
    /// </remarks>
    public EarthFrame? Frame
    {
        get => _frame;
        set
        {
            var previous = _frame;
            _frame = value;
            // Compared by reference, so a new frame that reuses the same Drawing does not redraw
            // it.
            if (!ReferenceEquals(previous?.Base, value?.Base))
            {
                Put(_base, value?.Base);
            }
            if (!ReferenceEquals(previous?.Marks, value?.Marks))
            {
                Put(_marks, value?.Marks);
            }
            // The pane draws fades only when the frame puts marks over them; otherwise night is
            // null and the layer is cleared. With MarksOverFades true and FadesNight false, night
            // is false; with no frame, it is null.
            bool? night = value?.MarksOverFades == true ? value.FadesNight : null;
            if (night == _fadesNight)
            {
                return;
            }
            _fadesNight = night;
            PutFades();
        }
    }

    private static void Put(DrawingVisual visual, Drawing? drawing)
    {
        // RenderOpen replaces the old content, so returning before drawing leaves the visual
        // empty.
        using var dc = visual.RenderOpen();
        if (drawing == null)
        {
            return;
        }
        dc.PushTransform(Earth.MarginShift);
        dc.DrawDrawing(drawing);
        dc.Pop();
    }

    private bool? _fadesNight;
    private readonly MatrixTransform _move = new();
    private readonly MatrixTransform _stay = new();
    private void PutFades()
    {
        using var dc = _fades.RenderOpen();
        // Below 1×1 the layer stays empty until a size change redraws it.
        if (_fadesNight is bool night && RenderSize is { Width: >= 1, Height: >= 1 } size)
        {
            Earth.Fades(dc, new Rect(size), night);
        }
    }
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (_fadesNight != null)
        {
            // Only when fades are on; at null the layer is already empty.
            PutFades();   // Redrawn at the new size
        }
    }

    /// <summary>Moves the pane between repaints.</summary>
    /// <remarks>
    ///     The pane is scaled about <paramref name="about"/> and then shifted by
    ///     <paramref name="offset"/>; the fades are given the inverse, so they stay where they are.
    ///     Nothing is changed while the position is unchanged.
    /// </remarks>
    /// <param name="offset">The place to shift the pane by.</param>
    /// <param name="scale">The amount to scale it by, if not one.</param>
    /// <param name="about">A reference point to keep anchored.</param>
    public void Move(Vector offset, double scale = 1, Point about = default)
    {
        Matrix m = Matrix.Identity;
        // For a scale of 2 about (100,100) and an offset of (10,0), the point (150,100) maps to
        // (210,100).
        if (scale != 1)
        {
            m.ScaleAt(scale, scale, about.X, about.Y);
        }
        m.Translate(offset.X, offset.Y);
        // An unchanged position leaves both transforms alone.
        if (_move.Matrix == m)
        {
            return;
        }
        _move.Matrix = m;
        // A zero scale has no inverse; the fades then keep their last matrix.
        if (m.HasInverse)
        {
            m.Invert();
            _stay.Matrix = m;   // The fades stay put
        }
    }
}
