/*
 * Works out where an element sits within the surrounding glass frame, or else its visual root, as
 * fractions of that surface, and publishes the result on an EarthOpening. Attaching an opening
 * through Into hooks the element's size, visibility and unload events. The first size change
 * reports at once. Later ones restart a per-element 250 ms timer, so only a place that has stopped
 * changing is reported. Becoming visible reports after layout, at Loaded priority. The opening
 * raises Changed only when the area really differs, and an element below the minimum size reports
 * Rect.Empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>Records an earth's opening over a wider surface when it takes its final place.</summary>
public sealed class EarthOpening
{
    /// <summary>
    /// False until the first report, so the first Report always raises Changed, even with an empty
    /// area.
    /// </summary>
    public bool Reported { get; private set; }
    public event Action? Changed;

    public void Report(Rect area)
    {
        // Repeats within the tolerance are dropped, so listeners hear only real moves.
        if (Reported && Same(area, Area))
        {
            return;
        }

        Rect value = area;
        Reported = true;
        Area = value;
        Changed?.Invoke();
    }
    private static bool Same(Rect a, Rect b)
    {
        // Rect.Empty has infinite fields whose differences never compare below the tolerance, so
        // two empties are matched by IsEmpty alone and an empty rect never matches a non-empty
        // one.
        return (!a.IsEmpty && !b.IsEmpty)
            ? Math.Abs(a.X - b.X) < 0.0001
                && Math.Abs(a.Y - b.Y) < 0.0001
                && Math.Abs(a.Width - b.Width) < 0.0001
                && Math.Abs(a.Height - b.Height) < 0.0001
            : a.IsEmpty == b.IsEmpty;
    }
    public Rect Area { get; private set; } = Rect.Empty;
}

/// <summary>Reports an element's settled place within its frame to the opening attached to it.</summary>
public static class EarthOpen
{
    public static readonly DependencyProperty IntoProperty =
        DependencyProperty.RegisterAttached("Into", typeof(EarthOpening), typeof(EarthOpen),
            new PropertyMetadata(null, OnIntoChanged));

    /// <summary>
    /// A private attached property holds each element's timer, giving this static class per-element
    /// state.
    /// </summary>
    private static readonly DependencyProperty TimerProperty =
        DependencyProperty.RegisterAttached("Timer", typeof(System.Windows.Threading.DispatcherTimer),
            typeof(EarthOpen));
    /// <summary>
    /// Measured in the frame's DIPs; a narrower or shorter element reports Rect.Empty instead of a
    /// place.
    /// </summary>
    public const double MinWidth = 160;
    public const double MinHeight = 110;
    public static EarthOpening? GetInto(DependencyObject d)
        => (EarthOpening?)d.GetValue(IntoProperty);

    public static void SetInto(DependencyObject d, EarthOpening? value)
        => d.SetValue(IntoProperty, value);

    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(250);
    private static void OnIntoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        // Unhooked first, so setting Into again, to the same opening or another, never leaves
        // handlers attached twice.
        element.SizeChanged -= OnSizeChanged;
        element.IsVisibleChanged -= OnVisibleChanged;
        element.Unloaded -= OnUnloaded;
        if (e.NewValue is null)
        {
            Stop(element);
            return;
        }

        element.SizeChanged += OnSizeChanged;
        element.IsVisibleChanged += OnVisibleChanged;
        element.Unloaded += OnUnloaded;
        // An element not yet visible is reported later from OnVisibleChanged.
        if (element.IsVisible)
        {
            After(element);
        }
    }
    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement element && GetInto(element) is { } opening)
        {
            // The first size change reports at once so the opening gets a place; later ones are
            // debounced through Soon.
            if (!opening.Reported)
            {
                Report(element);
            }
            else
            {
                Soon(element);
            }
        }
    }
    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement element && e.NewValue is true)
        {
            After(element);
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            Stop(element);
        }
    }
    private static void After(FrameworkElement element)
    {
        // Loaded priority runs after layout, so the transform sees the element's arranged
        // position.
        element.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            () => Report(element));
    }
    private static void Soon(FrameworkElement element)
    {
        var timer = element.GetValue(TimerProperty) as System.Windows.Threading.DispatcherTimer;
        if (timer == null)
        {
            // Created once per element and kept on it; Background priority keeps the tick behind
            // layout and input.
            timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, element.Dispatcher)
            {
                Interval = Settle,
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Report(element);
            };
            element.SetValue(TimerProperty, timer);
        }

        // Stop then Start restarts the interval, so each size change pushes the report back 250 ms
        // and it fires only once changes pause that long.
        timer.Stop();
        timer.Start();
    }
    private static void Stop(FrameworkElement element)
    {
        (element.GetValue(TimerProperty) as System.Windows.Threading.DispatcherTimer)?.Stop();
    }
    internal static void Report(FrameworkElement element)
    {
        // An element that is not visible reports nothing, so the opening keeps its last area.
        if (GetInto(element) is not { } opening || !element.IsVisible)
        {
            return;
        }

        if (Bounds(element) is not var (other, size))
        {
            return;
        }

        // For an element at (200,100) sized 400×300 in an 800×600 frame, the result is (0.25,
        // 0.167, 0.5, 0.5); at 150 wide it is Rect.Empty.
        opening.Report(other.Width < MinWidth || other.Height < MinHeight
            ? Rect.Empty
            : new Rect(other.X / size.Width, other.Y / size.Height, other.Width / size.Width,
                other.Height / size.Height));
    }
    private static (Rect Rect, Size Size)? Bounds(FrameworkElement element)
    {
        // The glass frame when there is one; with none, the root of the tree the element is in.
        Visual? frame = GlassFrame.Around(element);
        if (frame == null)
        {
            // Walks to the top of the visual tree; the last Visual met is the root.
            for (DependencyObject step = element; step != null; step = VisualTreeHelper.GetParent(step))
            {
                if (step is Visual visual)
                {
                    frame = visual;
                }
            }
        }

        // The surface must be at least 1×1 so the divisions in Report stay finite; an element that
        // is its own root has nothing to be placed within.
        if (frame is not UIElement surface || surface.RenderSize is not { Width: >= 1, Height: >= 1 } size
            || surface == element)
        {
            return null;
        }

        try
        {
            return (element.TransformToAncestor(frame).TransformBounds(
                new Rect(0, 0, element.ActualWidth, element.ActualHeight)), size);
        }
        catch (InvalidOperationException)   // no longer connected to the frame
        {
            return null;
        }
    }
}
