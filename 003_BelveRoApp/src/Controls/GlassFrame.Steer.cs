/*
 * The glass's steering: the hand's tilt, heading and bank (Reorient), the zoom by wheel, key and
 * slider (Zoom, ZoomTo), the hand's move of the view (MoveByHand, which the drag takes too), the
 * zoom bar's retirement once it has faded, the theme and earth-look handlers that repaint, the
 * click command, the device scale and the clock the frame reads its delays by. Every change of
 * view goes through the shown view and a paint, as the page's own views do.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BelveRo.App.Controls;

public sealed partial class GlassFrame
{
    /// <summary>How long the panels must rest by default before the cities are laid out again.</summary>
    internal static readonly TimeSpan PanelsRestDefault = TimeSpan.FromSeconds(0.3);

    /// <summary>What a click on the globe runs, with the click as its parameter.</summary>
    public ICommand? EarthClickCommand
    {
        get => (ICommand?)GetValue(EarthClickCommandProperty);
        set => SetValue(EarthClickCommandProperty, value);
    }

    /// <summary>The device pixels per unit the glass is shown at.</summary>
    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Seconds since a stopwatch timestamp.</summary>
    private static double Since(long timestamp) =>
        (Stopwatch.GetTimestamp() - timestamp) / (double)Stopwatch.Frequency;

    /// <summary>
    /// Sets the hand's tilt (0 to 1), heading (folded into ±180) and bank (within ±MaxBank) and
    /// turns the shown view to them. <paramref name="savePerGlass"/> marks the change as the
    /// hand's: the glass then reads as turned away from the page's subject.
    /// </summary>
    private void Reorient(double tilt, double heading, double bank, bool savePerGlass)
    {
        tilt = Math.Clamp(Finite(tilt), 0, 1);
        heading = EarthView.Turned(Finite(heading));
        bank = Math.Clamp(Finite(bank), -EarthView.MaxBank, EarthView.MaxBank);
        if (Math.Abs(tilt - _tilt) < 1e-9 && Math.Abs(heading - _heading) < 1e-9 && Math.Abs(bank - _bank) < 1e-9)
            return;
        (_tilt, _heading, _bank) = (tilt, heading, bank);
        if (savePerGlass)
        {
            _orientationUnsaved = true;
            Worked();
        }
        if (_shown is not { } view) return;
        _shown = view.Tilted(tilt).Oriented(heading, bank);
        EarthControls();
        if (OnGpu) GpuInvalidate();
        else Paint(PaintFor.Turn, true);
    }

    /// <summary>Zooms by a wheel's delta: each 120 pulls the view in (or out) by one wheel step.</summary>
    private void Zoom(int delta)
    {
        if (_shown is not { } view || delta == 0) return;
        ZoomTo(view.Reach * Math.Pow(WheelStep, -delta / 120d));
    }

    /// <summary>Shows the view at another reach, about the same subject, as the hand's move.</summary>
    private void ZoomTo(double reach)
    {
        if (_shown is not { } view) return;
        reach = Math.Clamp(reach, EarthView.MinReach, EarthView.MaxReach);
        if (Math.Abs(reach - view.Reach) < 1e-9) return;
        MoveByHand(view, view.Subject, reach);
    }

    /// <summary>
    /// The hand moves the view to another subject or reach: the glass stops following and reads
    /// as turned away, and the moved view is shown and painted.
    /// </summary>
    private void MoveByHand(EarthView view, GeoPoint subject, double reach)
    {
        _following = false;
        Turned(true);
        Worked();
        _shown = view.Moved(subject, reach).Tilted(_tilt).Oriented(_heading, _bank);
        EarthControls();
        if (OnGpu) GpuInvalidate();
        else Paint(PaintFor.Turn, true);
    }

    /// <summary>The zoom bar has faded out: it leaves the layout until it is shown again.</summary>
    private void Retire()
    {
        if (_barShown || _zoomBar is not { } bar) return;
        bar.BeginAnimation(UIElement.OpacityProperty, null);
        bar.Visibility = Visibility.Collapsed;
        InvalidateArrange();
    }

    /// <summary>The theme changed: the glass is repainted, or rebaked when nothing is shown, at the end of the burst.</summary>
    private void OnLook()
    {
        _rebake.Stop();
        _rebake.Start();
    }

    /// <summary>The earth's look (day, night, sun) changed: the shown view is painted again in it.</summary>
    private void OnEarthLook(object? sender, EventArgs e)
    {
        if (OnGpu) GpuInvalidate();
        else if (_shown is not null) Paint(PaintFor.Again);
        else OnLook();
    }
}
