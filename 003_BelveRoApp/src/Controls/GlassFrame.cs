/*
 * Keeps a globe view aimed at the page's subject and turns that view into pictures, either by
 * asking the shared EarthPainter for frames or by handing off to the GPU path. When the Earth
 * property changes, OnEarth decides whether to follow the page's point, keep the map where the
 * hand left it, or start afresh. It then reapplies the hand's tilt, heading and bank and calls
 * Paint. Paint numbers each request, and Painted drops answers that arrive out of order before it
 * shows a frame or glides to it. BakedFor later brings the frame's frosted bake, which TakeBake
 * accepts only if it matches the current looks. The look and the GPU choice are static, read once
 * from the player settings, and changing either raises a static event.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using BelveRo.App;
using BelveRo.App.Controls.Gpu;
using BelveRo.App.Themes;
using BelveRo.Core;
using BelveRo.Online;

namespace BelveRo.App.Controls;

/// <summary>
/// The frame for earth pages: a globe behind every page's translucent content.
///
/// <para>
/// The globe is painted off the UI thread by the <see cref="EarthPainter"/> and
/// held as an <see cref="EarthFrame"/> that the frame shows and moves, so the
/// blur is baked once per camera rather than once per frame.
/// </para>
/// </summary>
[ContentProperty("Child")]
public sealed partial class GlassFrame : FrameworkElement
{
    /// <summary>
    /// The north-up button: shown while the map is turned or banked.
    /// </summary>
    private Button? _compass;
    /// <summary>
    /// Turned so the needle points at the screen heading of north. It is made together with the
    /// compass in MakeCompass, and only then.
    /// </summary>
    private RotateTransform? _compassNeedle;
    /// <summary>
    /// The compass's size and its distances from the frame's right and bottom edges, all used by
    /// ArrangeCompass.
    /// </summary>
    private const double CompassSize = 38, CompassRight = 28, CompassBottom = 72;

    private const double BakeScale = 0.25;
    private const double BlurPx = 24;

    private readonly Canvas _shadows;
    private readonly Canvas _blurs;
    private UIElement? _child;
    /// <summary>
    /// The glass image in use, the size it was baked for, the theme look current when it was taken,
    /// and the offset it slides by (set by Follow, zero when the bake would need to scale).
    /// </summary>
    private ImageSource? _baked;
    private Size _bakedFor;
    private string? _bakedLook;
    private Vector _bakeShift;
    private readonly DispatcherTimer _rebake;
    private readonly Dictionary<Border, Piece> _pieces;

    /// <summary>
    /// The change callback hands the old view to OnEarth, which compares its subject and reach with
    /// the new one to decide whether the hand's position is kept.
    /// </summary>
    public static readonly DependencyProperty EarthProperty
        = DependencyProperty.Register(nameof(Earth), typeof(EarthView), typeof(GlassFrame),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                (d, e) => ((GlassFrame)d).OnEarth((EarthView?)e.OldValue)));

    private readonly Grid _earthHost;
    private EarthPane _front;
    private EarthPane _back;
    private readonly EarthCover _cover;
    /// <summary>
    /// The view actually drawn: the page's Earth moved, tilted and oriented by the hand. When it is
    /// null the earth host is collapsed and no paint is asked.
    /// </summary>
    private EarthView? _shown;
    /// <summary>
    /// _frame is the painter's frame on the front pane. _bakedFrame is the frame whose bake is the
    /// glass now, and the two may differ.
    /// </summary>
    private EarthFrame? _frame;
    private EarthFrame? _bakedFrame;
    /// <summary>
    /// Request tickets. Paint increments _asked and Painted raises _got, so an older answer landing
    /// after a newer one is dropped. Painting stays true while _got is behind _asked.
    /// </summary>
    private int _asked;
    private int _got;

    /// <summary>
    /// Read once when the type is first used. Later changes go through the UseGpu setter.
    /// </summary>
    private static bool _useGpu = ReadUseGpu();

    /// <summary>
    /// How long the last bake took: the cost of the blur, paid once per camera
    /// instead of once per frame.
    /// </summary>
    public static TimeSpan LastBake { get; private set; }

    /// <summary>The last bake's size, in bytes — the cost of holding the frost.</summary>
    public static long LastBakeBytes { get; private set; }

    public static bool PlainGround { get; set; }

    /// <summary>The view it looks at — the thing that redraws it.</summary>
    public EarthView? Earth
    {
        get => (EarthView?)GetValue(EarthProperty);
        set => SetValue(EarthProperty, value);
    }

    /// <summary>
    /// Whether a baked glass is ready: the painter's baked frame, or a bake
    /// while the globe is on the GPU.
    /// </summary>
    internal bool GlassBaked
        => _bakedFrame != null || (OnGpu && _baked != null);

    /// <summary>
    /// Whether a frame has been asked of the painter and has not come back yet.
    /// </summary>
    internal bool Painting
        => _got < _asked;

    /// <summary>
    /// The frame being shown right now.
    /// </summary>
    internal EarthFrame? Shown => _frame;

    /// <summary>
    /// The view the shown frame was drawn of — the page's, for testing.
    /// </summary>
    internal EarthView? ShownView => _shown;

    /// <summary>
    /// Whether the globe is drawn on the GPU rather than by the painter.
    /// </summary>
    internal static bool UseGpu
    {
        get => _useGpu;
        set
        {
            // Setting the same value raises nothing. The event is static and its sender is null.
            if (_useGpu == value)
            {
                return;
            }

            _useGpu = value;
            UseGpuChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    internal static event EventHandler? UseGpuChanged;

    /// <summary>
    /// True unless the settings put the globe on the painter; true as well
    /// when the settings can't be read.
    /// </summary>
    private static bool ReadUseGpu()
    {
        try
        {
            // GPU unless the settings ask for the painter.
            return !PlayerSettings.Load().EarthOnPainter;
        }
        catch
        {
            // Any failure to load the settings keeps the GPU.
            return true;
        }
    }

    internal const string DayLook = "Day";
    internal const string NightLook = "Night";

    /// <summary>
    /// The look that follows the sun: day where it is day and night where it
    /// is night, on the real date and hour.
    /// </summary>
    internal const string SunLookName = "Sun";

    /// <summary>
    /// How the world is drawn, chosen by hand: <i>Day</i>, <i>Night</i> or
    /// <i>Sun</i>; empty follows the charter's own mode.
    /// </summary>
    private static string _earthLook = ReadEarthLook();
    private string? _lookForTest;
    /// <summary>
    /// The last sky answer: the view instance, the render size, the minute bucket and whether it
    /// was night.
    /// </summary>
    private (EarthView?, Size, long, bool)? _skyKept;

    /// <summary>
    /// The veil's strength over the glass, for the sun look and for a look
    /// that differs from the charter's mode.
    /// </summary>
    internal const double GlassVeil = 0.6;

    /// <summary>
    /// Cap on the reach when the frame first aims at a followed point: Math.Min(view.Reach, 1.2),
    /// so a page view with reach 3 opens at 1.2.
    /// </summary>
    private const double FollowReach = 1.2;

    /// <summary>
    /// The test override wins, then the hand setting. Empty falls back to the theme: "Midnight"
    /// gives Night, any other theme gives Day.
    /// </summary>
    private string LookShown
        => (_lookForTest ?? _earthLook) is { Length: > 0 } look
               ? look
               : BelveRo.App.Themes.ThemeLook.Current == "Midnight"
                   ? NightLook
                   : DayLook;

    /// <summary>
    /// The looks a frame is painted in: whether the base is night, whether the
    /// sun look is on, whether the marks are night, whether the charter's mode
    /// is night, and how strong the veil is.
    /// </summary>
    internal (bool Night, bool SunLook, bool MarksNight, bool FadesNight, double Veil) Looks(EarthView? view)
    {
        // Night in the theme decides both the sun look's base and whether a veil is needed.
        bool nightTheme = BelveRo.App.Themes.ThemeLook.Current == "Midnight";
        string look = LookShown;

        bool sunLook = look == SunLookName;
        // Under the sun look the base follows the theme. Otherwise the base is night only for the
        // Night look, so Day and Auto-in-a-day-theme both give false.
        bool night = sunLook ? nightTheme : look == NightLook;

        // The sun look asks the sky, once there is a view and a size to ask it for.
        bool marksNight = sunLook && view != null
                          && RenderSize.Width >= 1 && RenderSize.Height >= 1
            ? SkyIsNight(view)
            : night;

        // A veil is laid when the sun look is on or the base disagrees with the theme. For
        // example, the Day look under Midnight gives false against true, so the veil is 0.6, while
        // the Night look under Midnight gives 0.
        double veil = sunLook || night != nightTheme ? GlassVeil : 0;
        return (night, sunLook, marksNight, nightTheme, veil);
    }

    /// <summary>
    /// Whether the sky is night for <paramref name="view"/>, kept for a minute
    /// at a time for the same view and size.
    /// </summary>
    private bool SkyIsNight(EarthView view)
    {
        // The AppClock time is used both for the cache bucket and for the sky question itself.
        var now = AppClock.UtcNow;

        // A minute's worth of one answer.
        long tick = now.Ticks / 600_000_000L;
        // A cached answer needs the same view object by reference, the same size, and the same
        // 60-second bucket, since a tick is 100 ns and 600,000,000 ticks make a minute. A new but
        // equal view is asked again.
        if (_skyKept is { } kept && ReferenceEquals(kept.Item1, view) && kept.Item2 == RenderSize && kept.Item3 == tick)
        {
            return kept.Item4;
        }

        // Stored together with the key it was taken for, replacing the previous answer.
        bool night = BelveRo.App.Controls.Earth.SkyIsNight(view, RenderSize, now);
        _skyKept = (view, RenderSize, tick, night);
        return night;
    }

    /// <summary>
    /// The charter's look, as the settings keep it.
    /// </summary>
    internal static string EarthLook
    {
        get => _earthLook;
        set
        {
            // Normalized before comparing, so "Bogus" while already on Auto changes nothing and
            // raises no event.
            value = Known(value);
            if (_earthLook == value)
            {
                return;
            }

            _earthLook = value;
            EarthLookChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    internal static event EventHandler? EarthLookChanged;

    /// <summary>
    /// True only for a hand-set Sun look. Auto never counts, whatever the theme.
    /// </summary>
    internal static bool SunLook => _earthLook == SunLookName;

    /// <summary>
    /// Which earth the charter puts up — the hand setting, or else the look
    /// the charter's own mode implies.
    /// </summary>
    internal static string EarthLookShown => _earthLook is { Length: > 0 } look
        ? look
        : BelveRo.App.Themes.ThemeLook.Current == "Midnight" ? NightLook : DayLook;

    /// <summary>Day, Night or Sun; anything else (including <c>""</c>) is Auto.</summary>
    private static string Known(string look)
        => look is DayLook or NightLook or SunLookName ? look : "";

    private static string ReadEarthLook()
    {
        // One read decides, as ReadUseGpu does.
        try
        {
            // Unknown stored values become Auto.
            return Known(PlayerSettings.Load().EarthLook);
        }
        catch
        {
            // Unreadable settings mean Auto.
            return "";
        }
    }

    /// <summary>
    /// The static look and its event change first, so the screen follows even when saving fails.
    /// </summary>
    internal static void KeepEarthLook(string look)
    {
        EarthLook = look;
        try
        {
            var loaded = PlayerSettings.Load();
            // Compares against the normalized EarthLook, not the raw argument, and skips the write
            // when the file already holds it.
            if (loaded.EarthLook == EarthLook)
            {
                return;
            }

            loaded.EarthLook = EarthLook;
            loaded.Save();
        }
        catch (Exception failure)
        {
            // A setting that wanted to stick and did not: said, then left as it was.
            GpuLog.Warning(failure, "The earth's look couldn't be kept in the settings");
        }
    }

    /// <summary>
    /// The look forced on this frame for a test; <c>null</c> follows the setting.
    /// </summary>
    internal string? EarthLookForTest
    {
        get => _lookForTest;
        set
        {
            // A non-null value goes through Known, so an unknown name forces Auto rather than
            // falling back to the setting. Null alone follows the setting again.
            _lookForTest = value == null ? null : Known(value);
            OnEarthLook(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// True while the frame aims at the page's follow point. Drifted is consulted only while it
    /// holds.
    /// </summary>
    private bool _following;

    /// <summary>
    /// Whether the hand has turned the map away from the page's subject.
    /// </summary>
    public static readonly DependencyProperty TurnedByHandProperty
        = DependencyProperty.Register(nameof(TurnedByHand), typeof(bool), typeof(GlassFrame),
            new PropertyMetadata(false, (d, e) => ((GlassFrame)d).OnTurnedByHand((bool)e.NewValue)));

    /// <summary>
    /// Set by the frame through Turned and from outside through the binding. OnTurnedByHand tells
    /// the two apart by _turning.
    /// </summary>
    public bool TurnedByHand
    {
        get => (bool)GetValue(TurnedByHandProperty);
        set => SetValue(TurnedByHandProperty, value);
    }

    // Set while the frame itself changes TurnedByHand, so the change is not
    // taken for the hand's.
    private bool _turning;

    /// <summary>
    /// When a draft last asked for a bake.
    /// </summary>
    private long _draftBaked;

    /// <summary>
    /// When the last paint was asked, and the one-shot timer that asks again at low presence.
    /// </summary>
    private long _lowPainted;
    private DispatcherTimer? _lowPaint;

    public static readonly DependencyProperty EarthClickCommandProperty
        = DependencyProperty.Register(nameof(EarthClickCommand), typeof(ICommand), typeof(GlassFrame));

    // The grab: where the button went down, and what was under it.
    private Point? _grabbedAt;
    /// <summary>
    /// The geographic point under the button when it went down, with _dragged telling a drag from a
    /// click.
    /// </summary>
    private GeoPoint? _grabbed;
    private bool _dragged;

    // The label under the cursor.
    private ToolTip? _tip;
    private DispatcherTimer? _settle;
    private Rect? _underline;
    private bool _ctrlPress;

    /// <summary>
    /// Every label's hit box and where it is being led, for the view and size
    /// they were taken for.
    /// </summary>
    private IReadOnlyList<(EarthLabel Label, Rect At, Rect Aim)>? _labels;
    private EarthView? _labelsFor;
    private Size _labelsSize;

    // The glide between the frame that was shown and the one that landed.
    private const double GlideSeconds = 0.5;
    /// <summary>
    /// The pane fading out, the pane coming in, their shared velocity, the start timestamp and the
    /// length in seconds.
    /// </summary>
    private (EarthPane Out, EarthPane In, Vector Velocity, long Began, double Span)? _glide;
    private long _glideTick;

    private static readonly SolidColorBrush NightBackdrop, DayBackdrop;
    // Where the frost is.
    private bool _placeDue;
    private int _panelsAt;
    private readonly HashSet<Border> _mine = new();
    private bool _inWindow;
    private long _placedAt;
    private DispatcherTimer? _placeCheck;
    private const double PlaceCheckSeconds = 0.15;

    [ThreadStatic] private static int t_resized;
    private int _resizedAt;

    private static readonly object PieceTag = new();

    private GlobeSurface? _gpu;
    private readonly EarthImage[] _gpuImages;
    private readonly EarthMarks _gpuMarks;
    private readonly EarthCities _gpuCities;
    private bool _gpuTicking;
    private bool _gpuWanted;
    private bool _gpuWaitingForData;
    private bool _gpuWaitingForSize;
    private DispatcherTimer? _gpuSlow;
    private DispatcherTimer? _gpuRetry;
    private DispatcherTimer? _gpuHeldPoll;
    private (IReadOnlyList<EarthLeg> Legs, IReadOnlyList<EarthArea> Areas, bool Night,
        SegmentData[] Data, FillData[] Fills)? _linesKept;
    private bool _linesChanged;
    private bool _holdSaid;

    /// <summary>A hold is a first frame not yet on screen; longer, the screen is saying so.</summary>
    private static readonly TimeSpan HoldSaidAfter = TimeSpan.FromSeconds(0.2);

    /// <summary>How soon to look again, while a hold says it is waiting on data.</summary>
    private static readonly TimeSpan PollAfter = TimeSpan.FromMilliseconds(90);

    private bool _pageLines;

    public static readonly DependencyProperty PageProperty
        = DependencyProperty.Register(nameof(Page), typeof(object), typeof(GlassFrame));

    private int _gpuFailures;
    private bool _gpuOff;

    /// <summary>The last rendering pass the GPU answered.</summary>
    private TimeSpan _lastRenderingTime;

    private EarthView? _drawn;
    private Size _drawnSize;
    private double _drawnDpi;
    private (EarthView From, long At)? _gpuGlide;
    private (IReadOnlyList<EarthLeg> Legs, IReadOnlyList<EarthArea> Areas, bool Night)? _segmentsFor;
    private long _lastTick;
    private bool _quietSkipped;
    private const double CameraGlideSeconds = 0.55;

    /// <summary>
    /// How long the wheel must be still before a zoom counts as finished.
    /// </summary>
    private const double CatchUpSeconds = 0.07;
    private string? _gpuLastFailure;
    private long _cardDrawnAt;

    private bool _holdWatching;
    private bool _holdBehindSaid;
    private int _holdFrames;
    private double _holdLongestGap;
    private long _holdLastFrame;
    private long _holdMeasuredFrom;
    private TimeSpan _holdRenderingTime;
    private int _linesFailures;
    private long _linesRetryAt;
    private (IReadOnlyList<EarthLeg> Legs, IReadOnlyList<EarthArea> Areas, bool Night)? _linesFailedFor;
    private DispatcherTimer? _linesRetry;
    private DispatcherTimer? _quietRelease;
    private DispatcherTimer? _dataRelease;

    internal const int SimFramesPerSecond = 30;

    /// <summary>
    /// How long the screen may stay hidden while the game runs before the data
    /// is let go.
    /// </summary>
    internal static readonly TimeSpan HiddenWithSimFor = TimeSpan.FromSeconds(150);

    private int _gpuSlowJudged;

    /// <summary>
    /// Loaded data is kept as long as the screen may stay hidden while the game runs.
    /// </summary>
    private static readonly TimeSpan DataKeptFor = HiddenWithSimFor;

    /// <summary>
    /// When this session made the devices.
    /// </summary>
    private long _devicesMadeAt;

    private int _devicesFrames;

    private const int DevicesProvenFrames = 1;

    private static readonly TimeSpan DevicesProvenAfter = TimeSpan.FromSeconds(75);

    private GlobeDevices? _devices;
    private Task<GlobeDevices>? _making;
    private HwndSource? _deviceWindow;
    private readonly GlobeHolds _holds;

    private string? _gpuOffWhy;
    private readonly List<double> _costs = new();
    private string? _pathLogged;

    // The profile's window.
    private const int CostFrames = 30;
    private const double CostLimitMs = 6;
    private long _movedChecked;

    private static (bool Borders, bool Cities, bool Urban, bool Roads) _detail = ReadDetail();
    private (bool Borders, bool Cities)? _detailForTest;
    private (bool Urban, bool Roads)? _groundForTest;
    private (EarthView View, Size Size, bool Night, double Dpi)? _citiesWanted;
    private DispatcherTimer? _citiesSoon;
    private int _citiesTicket;
    private long _citiesChangedAt;
    private const int CitiesAfterMs = 180;
    private long _panelsMovedAt;
    private DispatcherTimer? _panelsSoon;

    private DispatcherTimer? _sun;
    private bool _sunMoved;

    // The orientation: tilt, heading, bank.
    private const double TiltSpan = 320;
    private double _tilt;

    private const double TurnSpan = 900;
    private double _heading;

    private const double BankSpan = 360;
    private double _bank;

    // Where the tilt started: point and heading, banking the press.
    private (Point At, double From, double Turned, double Rolled)? _tiltFrom;
    private bool? _tiltBanking;
    private bool _orientationUnsaved;

    private const double DragSlack = 3;

    private Border? _zoomBar;
    private EarthZoomTrack? _zoomSlider;
    private Button? _lookSwitch;
    private Grid? _lookGlyph;
    private bool _zoomSetting;
    private bool _worked;
    private bool _barShown;
    private long _barUntil;
    private DispatcherTimer? _barIdle;
    internal static readonly TimeSpan ZoomBarIdle = TimeSpan.FromSeconds(4);
    /// <summary>
    /// ArrangeCompass lifts the compass by this plus ZoomGap, 220 in all, while the zoom bar shows.
    /// One slider notch is (212 − 30) divided by EarthView.StepCount.
    /// </summary>
    private const double ZoomBarHeight = 212;
    private const double ZoomStepHeight = 30;
    private const double ZoomGap = 8;
    // One slider notch.
    internal static readonly double ZoomNotch = (ZoomBarHeight - ZoomStepHeight) / EarthView.StepCount;
    // A wheel click.
    private const double WheelStep = 1.18;

    // Whether the page stands aside for the earth; a change brings the zoom bar up to date.
    public static readonly DependencyProperty PageAsideProperty
        = DependencyProperty.Register(nameof(PageAside), typeof(bool), typeof(GlassFrame),
            new PropertyMetadata(false, (d, _) => ((GlassFrame)d).EarthControls()));

    /// <summary>
    /// Shows the compass while the map is turned or banked, its needle on north.
    /// </summary>
    private void Compass()
    {
        // With a view present, the compass hides only when both heading and bank are within half a
        // degree of zero, because && binds tighter than ||.
        var view = _shown;
        if (view == null || Math.Abs(_heading) <= 0.5 && Math.Abs(_bank) <= 0.5)
        {
            if (_compass != null)
            {
                _compass.Visibility = Visibility.Collapsed;
            }

            return;
        }

        // Built lazily, the first time the map is turned or banked.
        if (_compass == null)
        {
            MakeCompass();
        }

        _compass!.Visibility = Visibility.Visible;
        // The needle moves only when the frame has a real size and the camera can place north on
        // screen. Otherwise it keeps its last angle.
        if (RenderSize.Width >= 1 && RenderSize.Height >= 1
            && new Earth.Camera(view, RenderSize, default(Vector)).ScreenHeading(view.Subject, 0) is { } north)
        {
            _compassNeedle!.Angle = north;
        }
    }

    private void MakeCompass()
    {
        _compassNeedle = new RotateTransform();
        // Falls back to fixed brushes when the theme lacks these resources.
        var accent = TryFindResource("AccentBrush") as Brush ?? Brushes.Goldenrod;
        var text = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.White;

        var northHalf = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M12,1 L16.5,12 L7.5,12 Z"),
            Fill = accent,
            Width = 24,
            Height = 24,
            Stretch = Stretch.None,
        };
        var southHalf = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M7.5,12 L16.5,12 L12,23 Z"),
            Fill = text,
            Opacity = 0.55,
            Width = 24,
            Height = 24,
            Stretch = Stretch.None,
        };
        // South is added first so the north half draws over it. The grid rotates about its centre.
        var needle = new Grid
        {
            Width = 24,
            Height = 24,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _compassNeedle,
            Children = { southHalf, northHalf },
        };

        _compass = new Button
        {
            Width = CompassSize,
            Height = CompassSize,
            Padding = new Thickness(0),
            Content = needle,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "North up and level\nTurn and tilt the map at once: drag with the right button, sideways to turn, up or down to tilt (Ctrl + ← →, Page Up, Page Down)\nBank it: sideways with Shift held (Ctrl + Shift + ← →)",
        };
        // The style is optional, and without it the default button look stays.
        if (TryFindResource("SecondaryButton") is Style style)
        {
            _compass.Style = style;
        }

        AutomationProperties.SetName(_compass, "North up and level");
        _compass.Click += (_, _) => NorthUp();
        // The button joins the frame's visual and logical trees directly, and InvalidateMeasure
        // makes a layout pass run so it gets arranged.
        AddVisualChild(_compass);
        AddLogicalChild(_compass);
        InvalidateMeasure();
    }

    private void ArrangeCompass(Size final)
    {
        if (_compass == null)
        {
            return;
        }

        // Above the zoom bar while it shows.
        double below = _zoomBar is { Visibility: Visibility.Visible } ? ZoomBarHeight + ZoomGap : 0;
        // For a final size of 800×600 with the bar shown, x = 800 − 28 − 38 = 734 and y = 600 − 72
        // − 220 − 38 = 270 (490 without the bar). Both are clamped at 0 on small frames.
        double x = Math.Max(0, final.Width - CompassRight - CompassSize);
        double y = Math.Max(0, final.Height - CompassBottom - below - CompassSize);
        _compass.Arrange(new Rect(x, y, CompassSize, CompassSize));
    }

    private void OnEarth(EarthView? was = null)
    {
        using (StallWatch.Time("a page's earth"))
        {
            var view = Earth;
            bool kept = false;
            // The page names a point to follow.
            if (view?.Follow is { } follow)
            {
                if (_shown is { Follow: not null } shown)
                {
                    // Already following: stay where the map is, unless the
                    // followed point has drifted out of it.
                    bool drifted = _following && Drifted(shown, follow);
                    // While already following, a drifted point re-centres the map on it. Otherwise
                    // the shown subject and reach stay, so a hand's pan survives a new page view.
                    view = drifted ? view.Moved(follow, shown.Reach) : view.Moved(shown.Subject, shown.Reach);
                    kept = !drifted;
                }
                else
                {
                    // First follow: the earlier work is forgotten, TurnedByHand is cleared, and
                    // the map opens on the point at the capped reach.
                    _following = true;
                    _worked = false;
                    Turned(false);
                    view = view.Moved(follow, Math.Min(view.Reach, FollowReach));
                    _pageLines = true;
                }
            }
            else if (view != null && _shown != null && was != null
                     && Equals(was.Subject, view.Subject) && Equals(was.Reach, view.Reach))
            {
                // The same subject: the map stays where the hand left it.
                view = view.Moved(_shown.Subject, _shown.Reach);
                // Kept means the map did not move, so labels under the cursor are still
                // meaningful.
                kept = true;
            }
            else
            {
                // Any other change is treated as a new subject, resetting the same flags as a
                // first follow.
                _following = true;
                _worked = false;
                Turned(false);
                _pageLines = true;
            }

            // The hand's tilt, heading and bank are reapplied to every new view, each only when it
            // differs by more than 1e-9.
            if (view != null && Math.Abs(view.Tilt - _tilt) > 1e-9)
            {
                view = view.Tilted(_tilt);
            }

            if (view != null && (Math.Abs(view.Heading - _heading) > 1e-9 || Math.Abs(view.Bank - _bank) > 1e-9))
            {
                view = view.Oriented(_heading, _bank);
            }

            _shown = view;
            EarthControls();

            // What is under the cursor now, if a tip or an underline is showing.
            (string, string, Rect?)? picked = null;
            // Only a kept map re-picks under the mouse. Otherwise the tip is hidden and the
            // underline cleared below.
            if (kept && (_tip is { IsOpen: true } || _underline.HasValue) && MouseAt() is { } at)
            {
                picked = PickAt(at);
            }

            string? tip = picked?.Item2;
            if (tip is { Length: > 0 } && _tip is { IsOpen: true })
            {
                ShowTip(tip);
            }
            else
            {
                HideTip();
            }

            // An underline already showing moves to the new pick's box, or clears when nothing is
            // picked.
            Hover(_underline.HasValue ? picked?.Item3 : null);

            _earthHost.Visibility = view == null ? Visibility.Collapsed : Visibility.Visible;
            InvalidateVisual();
            if (view != null)
            {
                // With a view, painting takes over, and the clearing below is only for no view.
                Paint(PaintFor.Page);
                return;
            }

            // No view: the glide, both panes and the bake offset are dropped, and the plain glass
            // is baked and placed once the frame has a width.
            EndGlide();
            _frame = null;
            _bakedFrame = null;
            _front.Frame = null;
            _back.Frame = null;
            _bakeShift = default;
            if (RenderSize.Width < 1)
            {
                return;
            }

            Bake();
            Place(true);
        }
    }

    /// <summary>
    /// Whether <paramref name="point"/> has drifted far from the middle of
    /// <paramref name="shown"/> — or can't be placed on it at all.
    /// </summary>
    private bool Drifted(EarthView shown, GeoPoint point)
    {
        // A frame not yet laid out counts as drifted, so the map re-aims at the point.
        if (RenderSize.Width < 1)
        {
            return true;
        }

        var camera = new Earth.Camera(shown, RenderSize, default(Vector));
        if (camera.At(point) is not { } to || camera.At(shown.Subject) is not { } from)
        {
            return true;
        }

        // The threshold is the larger of 150 px and 14% of the width. At 1920 px wide a move
        // beyond 268.8 px counts as drifted, while at 800 px wide 150 applies.
        return (to - from).Length > Math.Max(150, 0.14 * RenderSize.Width);
    }

    private void Turned(bool away)
    {
        if (TurnedByHand == away)
        {
            return;
        }

        // _turning marks the change as the frame's own for OnTurnedByHand while SetCurrentValue
        // runs. SetCurrentValue keeps any binding on the property.
        _turning = true;
        SetCurrentValue(TurnedByHandProperty, away);
        _turning = false;
    }

    private void OnTurnedByHand(bool away)
    {
        // Only a change from outside back to false clears _worked.
        if (!_turning && !away)
        {
            _worked = false;
        }

        EarthControls();
        // The frame's own changes, and turning away, stop here. Only an outside return to false
        // re-aims.
        if (_turning || away || Earth is not { } view)
        {
            return;
        }

        // Turned back from outside: aim at the page's subject again.
        _following = true;
        // Reach comes from the shown view, or else the capped page reach, and the hand's
        // orientation is kept.
        var aimed = view.Follow is { } follow
            ? view.Moved(follow, _shown?.Reach ?? Math.Min(view.Reach, FollowReach))
            : view;
        _shown = aimed.Tilted(_tilt).Oriented(_heading, _bank);
        EarthControls();
        Paint(PaintFor.Page);
    }

    private void Paint(PaintFor why, bool draft = false, Size? size = null)
    {
        using (StallWatch.Time("asking the globe for a frame"))
        {
            // A caller may paint for a size other than the current one.
            var at = size ?? RenderSize;
            var view = _shown;
            if (view == null || at.Width < 1 || at.Height < 1)
            {
                return;
            }

            // At quiet presence nothing is asked, and _quietSkipped records that a paint was
            // skipped.
            if (AppPresence.Level == PresenceLevel.Quiet)
            {
                _quietSkipped = true;
                return;
            }

            // At low presence the painter paints at most once a second, bar a turn.
            if (AppPresence.Level == PresenceLevel.Low && why != PaintFor.Turn && !UseGpu && Since(_lowPainted) < 1)
            {
                // One timer is made and reused. It fires once, stops, and asks again with
                // PaintFor.Again. For example, after a paint at t=0, a request at 0.4 s starts it
                // and it fires near 1.4 s, while further requests meanwhile leave it running.
                _lowPaint ??= new DispatcherTimer(
                    TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
                    {
                        _lowPaint!.Stop();
                        Paint(PaintFor.Again);
                    }, Dispatcher);
                if (!_lowPaint.IsEnabled)
                {
                    _lowPaint.Start();
                }

                return;
            }

            // Stamped before the GPU or logged-painter path, which ends the request here when it
            // returns true.
            _lowPainted = Stopwatch.GetTimestamp();
            if (UseGpu ? GpuAsk(why) : LoggedPainter())
            {
                return;
            }

            BelveRo.App.Controls.Earth.ReadFaces();
            var looks = Looks(view);
            bool bake;
            if (draft)
            {
                // Drafts rebake at most every 0.12 s and skip the look checks.
                bake = Since(_draftBaked) > 0.12;
            }
            else
            {
                // A full paint rebakes when there is no baked frame, or when the size, any look,
                // the veil, the borders, the DPI or the camera differs from the bake.
                bake = _bakedFrame is not { } baked
                       || baked.Size != at
                       || baked.Night != looks.Night
                       || baked.SunLook != looks.SunLook
                       || baked.FadesNight != looks.FadesNight
                       || !(Math.Abs(baked.Veil - looks.Veil) < 1e-9)
                       || baked.Borders != BordersHere
                       || !(Math.Abs(baked.Dpi - Dpi) < 1e-6)
                       || !BelveRo.App.Controls.Earth.SameCamera(baked.View, view);
            }

            if (draft && bake)
            {
                _draftBaked = Stopwatch.GetTimestamp();
            }

            // The ticket travels with the callback, so Painted can tell an answer to an old
            // request.
            int ticket = ++_asked;
            EarthPainter.Shared.Paint(new EarthPainter.Job(
                this, view, at, looks.Night, Dpi, draft, bake, _frame, Dispatcher,
                frame => Painted(frame, ticket, why), BakedFor)
            {
                SunLook = looks.SunLook,
                MarksNight = looks.MarksNight,
                FadesNight = looks.FadesNight,
                Veil = looks.Veil,
                Detail = Detail(),
            });
        }
    }

    private void BakedFor(EarthFrame baked)
    {
        // Bakes are ignored once the view is gone or the globe is on the GPU.
        if (_shown == null || OnGpu)
        {
            return;
        }

        // The frame that was shown, now with its bake.
        if (_frame is { } shown && ReferenceEquals(shown.Base, baked.Base) && ReferenceEquals(shown.Marks, baked.Marks))
        {
            // Same base and marks by reference: the bake belongs to the frame on screen, so the
            // baked copy replaces it on the front pane too.
            _frame = baked;
            if (ReferenceEquals(_front.Frame, shown))
            {
                _front.Frame = baked;
            }
        }

        // During a glide the swap above still happens, but the glass is not taken or moved.
        if (_glide.HasValue)
        {
            return;
        }

        TakeBake(baked);
        Follow();
        Slide();
    }

    private void Painted(EarthFrame? frame, int ticket, PaintFor why)
    {
        // Answers older than the newest one received are dropped.
        if (ticket <= _got)
        {
            return;
        }

        // _got advances even for a null frame, so Painting clears.
        _got = ticket;
        if (frame == null || _shown == null || OnGpu)
        {
            return;
        }

        var was = _frame;
        // Glides only for page changes, not while grabbed, only with system client-area animation
        // on, and only when the camera really changed.
        if (why == PaintFor.Page && !_grabbedAt.HasValue && SystemParameters.ClientAreaAnimation
            && (was == null || !BelveRo.App.Controls.Earth.SameCamera(was.View, frame.View)))
        {
            StartGlide(was, frame);
            return;
        }

        Show(frame);
    }

    private void Show(EarthFrame frame)
    {
        using (StallWatch.Time("showing the painter's frame"))
        {
            EndGlide();
            _frame = frame;
            _front.Frame = frame;
            // The cover takes its night look and fading from the frame being shown.
            _cover.Night = frame.FadesNight;
            _cover.Fades = !frame.MarksOverFades;
            TakeBake(frame);
            Follow();
            Slide();
        }
    }

    /// <summary>
    /// Takes the frame's bake as the glass, if it was baked in the looks shown now.
    /// </summary>
    private void TakeBake(EarthFrame frame)
    {
        var looks = Looks(_shown);
        // Unlike Paint's check, veil and DPI are not compared here. A bake in a stale look is left
        // unused, and the previous glass stays.
        if (frame.Baked is not { } baked
            || frame.Night != looks.Night
            || frame.SunLook != looks.SunLook
            || frame.FadesNight != looks.FadesNight
            || frame.Borders != BordersHere)
        {
            return;
        }

        // The glass switches together with the size and theme it was taken in.
        _baked = baked;
        _bakedFor = frame.Size;
        _bakedLook = BelveRo.App.Themes.ThemeLook.Current;
        _bakedFrame = frame;
    }

    /// <summary>
    /// Moves the shown frame, and the bake, to where the view is now.
    /// </summary>
    private void Follow()
    {
        if (_shown is not { } view)
        {
            return;
        }

        if (_frame is { } frame)
        {
            // Fit gives the shift, scale and centre that carry the frame's camera to the view now.
            // The front pane takes all three.
            var (shift, scale, about) = Fit(frame, view);
            _front.Move(shift, scale, about);
        }

        // The bake only slides; a bake that would have to scale stays put.
        var bakeShift = default(Vector);
        if (_bakedFrame is { } baked)
        {
            var (shift, scale, _) = Fit(baked, view);
            // The bake moves only when no scaling is needed. A zoomed view leaves the bake
            // unshifted until a new one arrives.
            if (scale == 1)
            {
                bakeShift = shift;
            }
        }

        _bakeShift = bakeShift;
    }
}
