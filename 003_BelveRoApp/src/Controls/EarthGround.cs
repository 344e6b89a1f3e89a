/*
 * Describes the map surface a layer is drawn over: its pixel size and the camera's tilt, heading
 * and bank. The static reads take these from the main window's Ground element, and fall back to a
 * fixed 1536 by 960 ground with no tilt or turn. A layer compares the ground it was drawn for with
 * the current one through TurnedFrom to decide whether to repaint. It then dresses its view with
 * On, builds a Camera from it, or scales fractions to pixels. For example, on the usual ground the
 * fractions (0.5, 0.25, 0.1, 0.1) become (768, 240, 153.6, 96).
 */
using System.Windows;
using static BelveRo.App.Controls.Earth;
using BelveRo.App.Shell;

namespace BelveRo.App.Controls;

/// <summary>
///     The ground the shell is tilted to right now and where it is, read where a layer is laid over it
///     - its size, and the tilt and turn of the glass: a layer dresses the view the glass is pressed to.
/// </summary>
/// <remarks>
///     The reads live off the draw's path: the shell need not be there to ask - a dialog opened from it
///     lays a layer too.
/// </remarks>
public sealed record EarthGround(Size Size, double Tilt = 0, double Heading = 0, double Bank = 0)
{
    /// <summary>Where no press has come from yet, the ground a shell lands at: the size it brings to its
    ///     first map.</summary>
    public static readonly EarthGround Usual = new(new Size(1536, 960));

    /// <summary>The ground now: the size of the shell's glass and the pose it is turning through, or the
    ///     usual one when there is no glass to read or the caller is off the dispatcher.</summary>
    public static EarthGround Now
    {
        get
        {
            try
            {
                // Application.Current is null once the application has gone, and CheckAccess keeps
                // callers on other threads from touching the window.
                var app = System.Windows.Application.Current;
                // A glass under one pixel wide or high, as before its first layout, is not read;
                // the usual ground is used instead.
                if (app is not null && app.CheckAccess()
                                    && app.MainWindow is MainWindow main
                                    && main.Ground is { } glass
                                    && glass.RenderSize.Width >= 1 && glass.RenderSize.Height >= 1)
                    return new EarthGround(glass.RenderSize, glass.Tilt, glass.Heading, glass.Bank);
            }
            catch (InvalidOperationException)
            {
                /* None left at close: the usual ground. */
            }

            // Reached when there is no window, no Ground, an off-thread caller or an unlaid glass.
            return Usual;
        }
    }

    /// <summary>The glass being turned at the dispatcher's hand.</summary>
    public static bool TurnedByHand
    {
        get
        {
            try
            {
                var app = System.Windows.Application.Current;
                // Comparing with true makes a missing Ground read as not turned by hand.
                return app is not null && app.CheckAccess()
                                       && app.MainWindow is MainWindow main
                                       && main.Ground?.TurnedByHand == true;
            }
            catch (InvalidOperationException)
            {
                // The same shutdown case as in Now: report no turning rather than throw.
                return false;
            }
        }
    }

    /// <summary>
    ///     Whether the glass has turned past a step from <paramref name="other"/> - a millionth is
    ///     nothing turned, and the heading goes the short way round. A layer repaints when its ground
    ///     has turned from what it was drawn for, but letting every microsecond of a turn repaint
    ///     restarts the fade the layers come in on every pass of it.
    /// </summary>
    public bool TurnedFrom(EarthGround other)
        => Math.Abs(Tilt - other.Tilt) > 1e-6
           || Math.Abs(EarthView.Turned(Heading - other.Heading)) > 1e-6
           || Math.Abs(Bank - other.Bank) > 1e-6;

    /// <summary>A view dressed for this ground: turned to its pose.</summary>
    public EarthView On(EarthView view)
    {
        // The tolerance here is a thousandth of TurnedFrom's, so any visible difference in pose is
        // applied to the view.
        if (Math.Abs(view.Tilt - Tilt) > 1e-9) view = view.Tilted(Tilt);
        // Heading and bank are set together, so a change in either one re-orients the view with
        // both of this ground's values.
        if (Math.Abs(view.Heading - Heading) > 1e-9 || Math.Abs(view.Bank - Bank) > 1e-9)
            view = view.Oriented(Heading, Bank);
        return view;
    }

    /// <summary>The camera for the ground's view, dressed for this size and tilted to this pose: a
    ///     layer paints from this the same as the map behind it.</summary>
    public Camera Camera(EarthView view) => new(On(view), Size, default);

    /// <summary>A screen rectangle in pixels, converted from this ground's fraction coordinates.</summary>
    public Rect Pixels(Rect fractions) => new(
        fractions.X * Size.Width, fractions.Y * Size.Height,
        fractions.Width * Size.Width, fractions.Height * Size.Height);
}
