/*
 * The frame's own tree: what it is made of and where each part lies. At the bottom the earth (the
 * painter's two panes and the twilight cover over them; the card's images, cities and marks join
 * them when the card binds), then the panels' shadows and their frosted crops, then the page (its
 * Child), and on top the compass and the zoom bar, which join once made. The frame itself is drawn
 * clear from edge to edge, so a press or a wheel on bare ground lands on it. Made, it reads the
 * hand's kept tilt and orientation and hooks itself to its loading, the window, layout and
 * scrolling; a new size is painted once a resize comes to rest.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BelveRo.App.Controls.Gpu;

namespace BelveRo.App.Controls;

public sealed partial class GlassFrame
{
    /// <summary>How long a burst of theme or size changes must rest before the glass is painted again.</summary>
    private static readonly TimeSpan RebakeAfter = TimeSpan.FromSeconds(0.15);

    public GlassFrame()
    {
        _front = new EarthPane();
        _back = new EarthPane();
        _cover = new EarthCover();
        _gpuImages = [new EarthImage(), new EarthImage()];
        _gpuCities = new EarthCities();
        _gpuMarks = new EarthMarks();
        _holds = new GlobeHolds();
        _pieces = new Dictionary<Border, Piece>();
        // The back pane lies under the front one; the cover's fades lie over both. OnEarth shows
        // the earth once there is a view.
        _earthHost = new Grid { Visibility = Visibility.Collapsed, Children = { _back, _front, _cover } };
        _shadows = new Canvas { IsHitTestVisible = false };
        _blurs = new Canvas { IsHitTestVisible = false };
        _rebake = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = RebakeAfter };
        _rebake.Tick += OnRebake;
        _tilt = ReadTilt();
        ReadOrientation();
        AddVisualChild(_earthHost);
        AddVisualChild(_shadows);
        AddVisualChild(_blurs);
        Loaded += OnLoaded;
        Loaded += OnEnteredWindow;
        Unloaded += OnUnloaded;
        Unloaded += OnLeftWindow;
        LayoutUpdated += OnLayoutUpdated;
        // Handled scrolls too: a scrolled pane moves its glass.
        AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(Scrolled), true);
    }

    /// <summary>The page the globe lies behind.</summary>
    public UIElement? Child
    {
        get => _child;
        set
        {
            if (ReferenceEquals(_child, value))
            {
                return;
            }

            if (_child != null)
            {
                RemoveVisualChild(_child);
                RemoveLogicalChild(_child);
            }

            _child = value;
            if (value != null)
            {
                AddVisualChild(value);
                AddLogicalChild(value);
            }

            InvalidateMeasure();
        }
    }

    /// <summary>The frame's visuals, bottom to top; the compass and the zoom bar only once made.</summary>
    private IEnumerable<Visual> Layers()
        => new Visual?[] { _earthHost, _shadows, _blurs, _child, _compass, _zoomBar }.OfType<Visual>();

    /// <summary>The page, the compass and the zoom bar: the frame's logical children, so theme and
    /// inherited values reach them.</summary>
    protected override IEnumerator LogicalChildren
        => new object?[] { _child, _compass, _zoomBar }.OfType<object>().GetEnumerator();

    protected override int VisualChildrenCount => Layers().Count();

    protected override Visual GetVisualChild(int index) => Layers().ElementAt(index);

    protected override Size MeasureOverride(Size available)
    {
        _earthHost.Measure(available);
        _shadows.Measure(available);
        _blurs.Measure(available);
        _compass?.Measure(new Size(CompassSize, CompassSize));
        _zoomBar?.Measure(new Size(CompassSize, ZoomBarHeight));
        // The frame asks for what its page asks for; the earth takes whatever it is given.
        if (_child == null)
        {
            return default;
        }

        _child.Measure(available);
        return _child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size final)
    {
        var all = new Rect(final);
        _earthHost.Arrange(all);
        _shadows.Arrange(all);
        _blurs.Arrange(all);
        _child?.Arrange(all);
        ArrangeZoomBar(final);
        ArrangeCompass(final);
        return final;
    }

    /// <summary>Clear from edge to edge, so the bare ground takes the pointer.</summary>
    protected override void OnRender(DrawingContext dc)
        => dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

    /// <summary>A wheel straight on the glass zooms; one on the page's ground was taken by the preview.</summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Handled || !ReferenceEquals(e.OriginalSource, this) || _shown is null)
        {
            return;
        }

        Zoom(e.Delta);
        e.Handled = true;
    }

    /// <summary>A new size: the glass is painted again, or the plain glass baked, once the resize rests.</summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        OnLook();
    }
}
