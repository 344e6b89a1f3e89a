/*
 * Draws the twilight fades over the text, using night or day fades and nothing at all when Fades
 * is off. Each property invalidates only on a real change, so setting the same value again causes
 * no re-render.
 */
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>The half-sphere's twilight fades, laid over the text rather than under it.</summary>
internal sealed class EarthCover : FrameworkElement
{
    public EarthCover()
    {
        // Input passes through to the text beneath.
        IsHitTestVisible = false;
    }
    private bool _night = true;
    private bool _fades = true;
    public bool Night
    {
        get => _night;
        set
        {
            if (_night == value)
            {
                return;
            }
            _night = value;
            InvalidateVisual();
        }
    }
    public bool Fades
    {
        get => _fades;
        set
        {
            if (_fades == value)
            {
                return;
            }
            _fades = value;
            InvalidateVisual();   // Off, it draws nothing
        }
    }
    protected override void OnRender(DrawingContext dc)
    {
        if (_fades)
        {
            Earth.Fades(dc, new Rect(RenderSize), _night);
        }
    }
}
