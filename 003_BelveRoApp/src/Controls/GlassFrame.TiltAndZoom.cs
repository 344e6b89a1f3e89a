/*
 * Turns key presses and mouse drags into globe orientation changes, and builds and times the zoom
 * bar. Keys and drags pass new tilt, heading and bank to Reorient. SaveTilt writes the orientation
 * to PlayerSettings when a key is released, a drag ends or north is restored. The bar follows a
 * stopwatch deadline, _barUntil: Worked pushes it forward, ZoomBar compares it with the clock to
 * show or fade the bar, and BarIdleSoon arms a dispatcher timer to check again once it passes. The
 * slider and the view's reach are linked through ZoomOf and ReachOf, and _zoomSetting stops the
 * slider's own update from echoing back. Entering and leaving the window subscribe and unsubscribe
 * the shared events in pairs.
 */
using System;
using System.Windows.Input;
using BelveRo.App.Controls.Gpu;
using BelveRo.App.Themes;
using Media = System.Windows.Media;

namespace BelveRo.App.Controls;

public sealed partial class GlassFrame : System.Windows.FrameworkElement
{
    // ── Direct manipulation of the earth ──
    // Page Up and Page Down tilt it, Ctrl with the arrows turns it (and Ctrl+Shift rolls it);
    // the orientation is kept in the settings once the keys are let go.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys that another handler already took are ignored, and so is every key while nothing is
        // shown.
        if (e.Handled || _shown is null) { return; }
        if (e.Key is Key.PageUp or Key.PageDown)
        {
            // Each press moves the tilt by 0.1, with PageDown adding. The flag defers saving to
            // OnKeyUp, so auto-repeat does not load and save the settings on every repeat.
            SetTilt(_tilt + (e.Key == Key.PageDown ? 0.1 : -0.1), true);
            _orientationUnsaved = true;
            e.Handled = true;
            return;
        }
        // `is` binds tighter than `&&`, so this reads as (Left or Right) and Control held.
        if (e.Key is Key.Left or Key.Right && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            int step = e.Key == Key.Right ? 1 : -1;
            // Shift rolls the globe by 5 per press. Otherwise the heading moves by 15: Ctrl+Right
            // from heading 30 gives 45, and Ctrl+Left gives 15.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) { SetOrientation(_heading, _bank + 5 * step, true); }
            else { SetOrientation(_heading + 15 * step, _bank, true); }
            _orientationUnsaved = true;
            e.Handled = true;
            return;
        }
        // Zooms by ±120, the same step the bar's buttons use. Alt and Ctrl combinations are left
        // alone, a focused text field keeps its keys, and the pointer must be over the earth
        // unless the page is aside.
        if (ZoomKey(e.Key) is { } delta
            && (Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == 0 && !Typing()
            && (PageAside || OverEarth()))
        {
            Zoom(delta);
            e.Handled = true;
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Saves only after a keyboard change, and only when one of its keys comes up. Releasing
        // Ctrl before the arrow still saves, but releasing Shift alone does not.
        if (!_orientationUnsaved
            || e.Key is not (Key.PageUp or Key.PageDown or Key.Left or Key.Right or Key.LeftCtrl or Key.RightCtrl))
        {
            return;
        }
        // The flag is cleared before saving, so one manipulation is written at most once.
        _orientationUnsaved = false;
        SaveTilt();
    }

    // Where a drag of the earth joined the window — the mouse's position and this window's tilt,
    // turn, and roll. A press that never moved is a toggle.
    internal void StartTilt(System.Windows.Point at)
    {
        // The snapshot is the fixed origin. TiltTo measures every move from here, so the result
        // depends only on the total offset and not on how many moves came in between. A null
        // _tiltBanking means the mode is not chosen yet.
        _tiltFrom = (at, _tilt, _heading, _bank);
        _tiltBanking = null;
    }

    internal void TiltTo(System.Windows.Point at, bool bank = false)
    {
        // Moves without a preceding StartTilt, or after EndTilt, do nothing.
        if (_tiltFrom is not { } from) { return; }
        // The first move of a drag fixes whether it turns or banks.
        if (_tiltBanking is null) { _tiltBanking = bank; }
        else if (_tiltBanking != bank)
        {
            // Switching between turning and banking mid-drag starts the gesture afresh from here.
            _tiltBanking = bank;
            // The origin is rebased to the pointer and the current angles, so the new mode starts
            // from zero offset without a jump.
            from = (at, _tilt, _heading, _bank);
            _tiltFrom = from;
        }
        var (start, tilt, heading, roll) = from;
        // Slack gives a 3-pixel dead zone on each axis: an offset of 10 counts as 7, -5 counts as
        // -2, and anything within ±3 counts as 0.
        double dx = Slack(at.X - start.X), dy = Slack(at.Y - start.Y);
        if (bank)
        {
            // Vertical travel of TiltSpan pixels changes the tilt by 1. Horizontal travel of
            // BankSpan pixels rolls the globe by 60, and the heading stays at its value from the
            // start of the drag.
            Reorient(tilt + dy / TiltSpan, heading, roll + dx / BankSpan * 60d, true);
            return;
        }
        // Horizontal travel of TurnSpan pixels turns the heading a full 360, and the roll stays at
        // its start value.
        Reorient(tilt + dy / TiltSpan, heading + dx / TurnSpan * 360d, roll, true);
    }

    /// <summary>
    /// Keeps the current tilt. SetTilt below keeps the heading and bank instead, and both count as
    /// by hand unless told otherwise.
    /// </summary>
    internal void SetOrientation(double heading, double bank, bool byHand = true) => Reorient(_tilt, heading, bank, byHand);

    private static double Slack(double d) => System.Math.Sign(d) * System.Math.Max(0, System.Math.Abs(d) - 3d);

    internal void NorthUp()
    {
        // Resets the heading and bank to zero but keeps the tilt, not by hand, and saves right
        // away because no key-up or drag end will follow.
        Reorient(_tilt, 0d, 0d, false);
        SaveTilt();
        if (!OnGpu) { Paint(PaintFor.Turn, false, null); }
    }

    internal void EndTilt()
    {
        // With the origin cleared, later TiltTo calls are ignored until the next StartTilt.
        _tiltFrom = null;
        SaveTilt();
        if (!OnGpu) { Paint(PaintFor.Turn, false, null); }
    }

    internal void SetTilt(double tilt, bool byHand = true) => Reorient(tilt, _heading, _bank, byHand);

    private void SaveTilt()
    {
        try
        {
            // Loads the settings fresh each time. If all three angles already match within 1e-6,
            // as after a drag that never left the dead zone, nothing is written. Any failure is
            // logged as a warning and never thrown to the gesture.
            var settings = PlayerSettings.Load();
            if (System.Math.Abs(settings.EarthTilt - _tilt) < 1e-6
                && System.Math.Abs(settings.EarthHeading - _heading) < 1e-6
                && System.Math.Abs(settings.EarthBank - _bank) < 1e-6)
            {
                return;
            }
            settings.EarthTilt = _tilt;
            settings.EarthHeading = _heading;
            settings.EarthBank = _bank;
            settings.Save();
        }
        catch (Exception ex)
        {
            GpuLog.Warning(ex, "The earth's tilt and heading couldn't be kept in the settings");
        }
    }

    /// <summary>
    /// Worked adds this span to the current time to get the hide deadline.
    /// </summary>
    internal System.TimeSpan BarIdleAfter { get; set; } = System.TimeSpan.FromSeconds(25);

    /// <summary>How many times the bar's idle clock has been started.</summary>
    internal int BarIdleStarts { get; private set; }

    /// <summary>The page aperture whose whole content this is — while set, the earth's zoom keys
    /// act on it and the zoom bar stays up.</summary>
    public bool PageAside
    {
        get => (bool)GetValue(PageAsideProperty);
        set => SetValue(PageAsideProperty, value);
    }

    /// <summary>
    /// Maps reach onto 0–1 on a log scale. Reach 14 gives 0, reach 0.35 gives 1 (14/0.35 = 40), and
    /// reach ≈2.21 gives 0.5. ReachOf below is its inverse: zoom 0.5 gives 14·40^-0.5 ≈ 2.21.
    /// </summary>
    internal static double ZoomOf(double reach) => System.Math.Clamp(System.Math.Log(14 / System.Math.Clamp(reach, 0.35, 14d)) / System.Math.Log(40), 0, 1);

    internal static double ReachOf(double zoom) => 14 * System.Math.Pow(1d / 40, System.Math.Clamp(zoom, 0d, 1d));

    internal bool ZoomBarShown => _barShown;

    /// <summary>The bar's track, for its own test's drive (its clicks and value).</summary>
    internal System.Windows.Controls.Primitives.RangeBase? ZoomSlider => _zoomSlider;

    /// <summary>Test hook: the bar's idle clock at zero, applied right away.</summary>
    internal void ZoomBarIdleNow()
    {
        // A deadline of 0 is already past, so ZoomBar hides the bar unless it is held or the page
        // is aside.
        _barUntil = 0;
        EarthControls();
    }

    /// <summary>The bar's key map: + and − step, on the main keyboard and on the number pad.</summary>
    internal static int? ZoomKey(System.Windows.Input.Key key) => key switch
    {
        System.Windows.Input.Key.Add or System.Windows.Input.Key.OemPlus => 120,
        System.Windows.Input.Key.Subtract or System.Windows.Input.Key.OemMinus => -120,
        _ => null,
    };

    /// <summary>Whether a text box has the focus, where the window's own keys aren't its own to
    /// take.</summary>
    private static bool Typing() => System.Windows.Input.Keyboard.FocusedElement
        is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox { IsEditable: true };

    /// <summary>Whether the pointer is over the earth the same window is handling keys for.</summary>
    private bool OverEarth()
    {
        if (System.Windows.Input.Mouse.DirectlyOver is not { } over) { return false; }
        // Besides this element itself, anything that IsGround accepts counts as the earth.
        return over == this || IsGround(over);
    }

    /// <summary>
    /// The single point where the bar and compass are brought up to date. Worked, the idle timer's
    /// tick and leaving the bar all go through it.
    /// </summary>
    private void EarthControls() { ZoomBar(); Compass(); }

    /// <summary>Starts the bar's idle clock afresh and brings the earth's controls up to date.</summary>
    private void Worked()
    {
        // _worked lets the bar show even when TurnedByHand is false. The deadline is in stopwatch
        // ticks: 25 s at a Frequency of 10,000,000 adds 250,000,000.
        _worked = true;
        _barUntil = System.Diagnostics.Stopwatch.GetTimestamp()
            + (long)(BarIdleAfter.TotalSeconds * System.Diagnostics.Stopwatch.Frequency);
        EarthControls();
    }

    /// <summary>The hover wake: a pointer near the bar's corner, over the ground or the bar and
    /// compass themselves, brings the bar up.</summary>
    internal void BarHover(System.Windows.Point at, bool ground, object source)
    {
        // Only wakes a hidden bar, and only once the earth has been handled and the element has a
        // width. `&&` groups before `||` here.
        if (_barShown || _shown is null || !TurnedByHand && !_worked || RenderSize.Width < 1) { return; }
        // The hot zone is the bar's slot from ArrangeZoomBar widened by 14 on every side: its
        // corner sits 14 left and up, and it is 28 wider and taller.
        double right = RenderSize.Width - CompassRight - CompassSize - 14, bottom = RenderSize.Height - CompassBottom - ZoomBarHeight - 14;
        if (!new System.Windows.Rect(right, bottom, CompassSize + 28, ZoomBarHeight + 28).Contains(at)) { return; }

        if (ground || Within(source, _compass) || Within(source, _zoomBar)) { Worked(); }
    }

    private static bool Within(object source, System.Windows.DependencyObject? element)
    {
        if (element is null) { return false; }
        // Walks up from the event source, through visual parents for Visual and Visual3D and
        // through logical parents otherwise, until the element or the root is reached.
        for (var depends = source as System.Windows.DependencyObject;
            depends is not null;
            depends = depends is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(depends)
                : System.Windows.LogicalTreeHelper.GetParent(depends))
        {
            if (depends == element) { return true; }
        }
        return false;
    }


    /// <summary>
    /// A held bar (under the pointer, or holding keyboard focus such as a focused slider) or a
    /// compass under the pointer keeps the bar up after the deadline passes.
    /// </summary>
    private bool BarHeld() => _zoomBar is { } b && (b.IsMouseOver || b.IsKeyboardFocusWithin)
        || _compass is { } c && c.IsMouseOver;

    /// <summary>Arms the bar's idle timer for the moment the idle clock runs out.</summary>
    private void BarIdleSoon()
    {
        // Created once, at Background priority. Each tick stops the timer and runs EarthControls,
        // which arms it again if the bar is still up.
        if (_barIdle is null)
        {
            _barIdle = new(System.Windows.Threading.DispatcherPriority.Background, Dispatcher);
            _barIdle.Tick += (_, _) => { _barIdle.Stop(); EarthControls(); };
        }

        // Only one timer runs at a time. If the deadline moves later, the tick comes early and
        // rearms for the time that remains.
        if (_barIdle.IsEnabled) { return; } // That's the clock that's armed — the next reading is its own

        // The time from now until _barUntil. While it is positive, 16 ms are added so the tick
        // lands just after the deadline. Once it has passed, as when the bar is held, the timer
        // checks again every second.
        var left = System.Diagnostics.Stopwatch.GetElapsedTime(
            System.Diagnostics.Stopwatch.GetTimestamp(), _barUntil);
        _barIdle.Interval = left > TimeSpan.Zero
            ? left + TimeSpan.FromMilliseconds(16)
            : TimeSpan.FromSeconds(1);
        BarIdleStarts++;
        _barIdle.Start();
    }

    /// <summary>Shows or hides the zoom bar and keeps its track on the view's reach.</summary>
    private void ZoomBar()
    {
        if (_shown is not { } view)
        {
            HideBar();
            return;
        }
        // Asides stay up while there's something to reveal.
        if (!PageAside && (!TurnedByHand && !_worked
            || System.Diagnostics.Stopwatch.GetTimestamp() >= _barUntil && !BarHeld()))
        {
            // Hidden unless the page is aside, and otherwise when the earth has never been
            // handled, or when the deadline has passed and nothing holds the bar.
            HideBar();
            return;
        }
        // Built here if WarmZoomBar has not built it already.
        if (_zoomBar is null) { MakeZoomBar(); }
        ShowBar();
        // Where it stays up for its aside, there's nothing to time down to.
        if (!PageAside) { BarIdleSoon(); }
        // Keeps the track on the view's reach. _zoomSetting stops the ValueChanged handler from
        // calling ZoomTo back, and the finally clears it even if setting the value throws.
        double zoom = ZoomOf(view.Reach);
        if (System.Math.Abs(_zoomSlider!.Value - zoom) < 1e-9) { return; }
        _zoomSetting = true;
        try { _zoomSlider.Value = zoom; } finally { _zoomSetting = false; }
    }

    private void ShowBar()
    {
        if (_barShown) { return; }
        var bar = _zoomBar;
        if (bar is null) { return; }
        _barShown = true;
        // Removes any running fade-out so that the local opacity of 1 takes effect at once.
        bar.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        bar.Opacity = 1;

        // Only a real change of visibility asks for a new arrange.
        if (bar.Visibility != System.Windows.Visibility.Visible)
        {
            bar.Visibility = System.Windows.Visibility.Visible;
            InvalidateArrange();
        }
    }

    private void HideBar()
    {
        if (!_barShown || _zoomBar is not { } bar) { return; }
        _barShown = false;
        // Outside the window there is nothing to animate, so the bar goes straight to Retire.
        if (!_inWindow)
        {
            Retire();
            return;
        }

        // Fades to 0 over 220 ms. HoldEnd keeps it at 0 until Retire runs on completion.
        var off = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(220))
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
        };
        off.Completed += (_, _) => Retire();
        bar.BeginAnimation(System.Windows.UIElement.OpacityProperty, off);
    }


    /// <summary>Builds the bar ahead of its first showing, measured and arranged once and then left
    /// collapsed, so the user's first gesture doesn't pay for its layout.</summary>
    private void WarmZoomBar()
    {
        // Runs once, and only while in the window. OnEnteredWindow queues it at ApplicationIdle.
        if (_zoomBar is not null || !_inWindow) { return; }
        using var span = StallWatch.Time("making the earth's zoom bar ahead");
        MakeZoomBar();
        var bar = _zoomBar;
        // Hidden rather than Collapsed, so measure and arrange do their full work at the bar's
        // real size. It is then collapsed unless it is already marked as shown.
        bar.Visibility = System.Windows.Visibility.Hidden;
        bar.Measure(new(CompassSize, ZoomBarHeight));
        bar.Arrange(new(0, 0, CompassSize, ZoomBarHeight));
        if (!_barShown) { bar.Visibility = System.Windows.Visibility.Collapsed; }
    }

    private void MakeZoomBar()
    {
        using var span = StallWatch.Time("making the earth's zoom bar");
        // The slider value is ZoomOf(reach) on 0–1. Arrow keys step it by ZoomNotch and page keys
        // by four notches.
        _zoomSlider = new()
        {
            Minimum = 0, Maximum = 1,
            SmallChange = ZoomNotch, LargeChange = 4 * ZoomNotch, // The wheel's own notch
            Height = 102, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 1, 0, 1), ToolTip = "Zoom: drag it, or turn the wheel over the earth (+ and −)",
        };
        System.Windows.Automation.AutomationProperties.SetName(_zoomSlider, "Zoom");
        // A move by the user zooms to the matching reach: 0.5 gives ≈2.21. Values set by ZoomBar
        // are skipped by the flag.
        _zoomSlider.ValueChanged += (_, e) => { if (!_zoomSetting) { ZoomTo(ReachOf(e.NewValue)); } };
        _zoomBar = new System.Windows.Controls.Border
        {
            Width = CompassSize, Height = ZoomBarHeight, // Square columns, in the windows' own rhythm — and below the compass
            Padding = new(0, 4, 0, 4),
            Visibility = System.Windows.Visibility.Collapsed,
            Child = new System.Windows.Controls.StackPanel
            {
                Children =
                {
                    Step("+", "Nearer (+)", 120),
                    _zoomSlider,
                    Step("−", "Further (−)", -120),
                    Rule(),
                    MakeLookSwitch(),
                },
            },
        };
        // The zoom bar's own look, from the window's resources.
        if (TryFindResource("EarthZoomBar") is System.Windows.Style chrome) { _zoomBar.Style = chrome; }
        // The wheel over the bar zooms by its delta. Handling the preview event keeps the slider
        // from acting on the same wheel turn.
        _zoomBar.PreviewMouseWheel += (_, e) =>
        {
            Zoom(e.Delta);
            e.Handled = true;
        };
        // Leaving the bar keeps it up for at least another 1.5 s but never shortens a later
        // deadline: with 10 s left, it stays 10 s.
        _zoomBar.MouseLeave += (_, _) =>
        {
            _barUntil = System.Math.Max(_barUntil, System.Diagnostics.Stopwatch.GetTimestamp()
                + (long)(1.5 * System.Diagnostics.Stopwatch.Frequency));
            EarthControls();
        };
        // The bar is this element's own child in both trees. The new measure lets layout take it
        // in.
        AddVisualChild(_zoomBar);
        AddLogicalChild(_zoomBar);
        InvalidateMeasure();
    }

    private System.Windows.Controls.Primitives.RepeatButton Step(string glyph, string tip, int delta)
    {
        // Holding a button repeats its Click after 350 ms and then every 90 ms, zooming by ±120
        // each time.
        var button = new System.Windows.Controls.Primitives.RepeatButton
        {
            Content = glyph, ToolTip = tip, Height = ZoomStepHeight, Delay = 350, Interval = 90,
        };
        if (TryFindResource("EarthZoomStep") is System.Windows.Style flat) { button.Style = flat; }
        System.Windows.Automation.AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => Zoom(delta);
        return button;
    }

    private static System.Windows.Controls.Border Rule()
    {
        var rule = new System.Windows.Controls.Border
        {
            Height = 1, Margin = new(7, 4, 7, 4),
        };
        // A resource reference, so the rule's brush follows theme changes.
        rule.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "StrongBorderBrush");
        return rule;
    }

    // The look switch's own glyph — sun, moon, or half-lit — and one click steps it.
    private System.Windows.Controls.Button MakeLookSwitch()
    {
        _lookGlyph = new() { Width = 18, Height = 18 };
        _lookSwitch = new() { Content = _lookGlyph, Height = ZoomStepHeight };
        if (TryFindResource("EarthZoomStep") is System.Windows.Style flat) { _lookSwitch.Style = flat; }
        // A click steps from the shown look to the next one and hands it to KeepEarthLook.
        // LookSwitch paints the glyph for the first time.
        _lookSwitch.Click += (_, __) => KeepEarthLook(NextLook(LookShown));
        LookSwitch();
        return _lookSwitch;
    }


    /// <summary>The next click's look: day, night, sun, and round again.</summary>
    internal static string NextLook(string look) => look switch
    {
        DayLook => NightLook,
        NightLook => SunLookName,
        _ => DayLook,
    };

    /// <summary>
    /// Any look other than day or night is named as the sun look, as in the glyph's default case.
    /// NextLook sends both the sun look and any unknown look back to day.
    /// </summary>
    internal static string LookName(string look) => look switch
    {
        DayLook => "Day",
        NightLook => "Night",
        _ => "By the sun",
    };

    /// <summary>Paints the switch's glyph: sun for day, moon for night, half-lit for the sun's own look.</summary>
    private void LookSwitch()
    {
        // Nothing to paint until MakeLookSwitch has built the switch.
        if (_lookSwitch is null || _lookGlyph is null) { return; }
        var look = LookShown;
        // The glyph is cleared and rebuilt on every call, so repeated calls never stack shapes.
        _lookGlyph.Children.Clear();
        static System.Windows.Shapes.Path Shape(string data, bool filled)
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = Media.Geometry.Parse(data), Width = 18, Height = 18, Stretch = System.Windows.Media.Stretch.None,
                StrokeThickness = filled ? 0d : 1.5,
            };
            // Filled shapes use TextBrush as their fill with no stroke, and outlines use it as a
            // 1.5 stroke. Stretch None keeps the path coordinates in the 18×18 box.
            path.SetResourceReference(filled ? System.Windows.Shapes.Shape.FillProperty : System.Windows.Shapes.Shape.StrokeProperty, "TextBrush");
            return path;
        }
        switch (look)
        {
            case DayLook:
                _lookGlyph.Children.Add(Shape("M9,5.5 A3.5,3.5 0 1 1 9,12.5 A3.5,3.5 0 1 1 9,5.5 Z", true));
                _lookGlyph.Children.Add(Shape(
                    "M9,1 V3.2 M9,14.8 V17 M1,9 H3.2 M14.8,9 H17 M3.3,3.3 L4.9,4.9 M13.1,13.1 L14.7,14.7 M3.3,14.7 L4.9,13.1 M13.1,4.9 L14.7,3.3", false));
                break;
            case NightLook:
                _lookGlyph.Children.Add(Shape("M8.5,2.5 A6.5,6.5 0 1 0 15.5,9.5 A5,5 0 0 1 8.5,2.5 Z", true));
                break;
            default: // Sun – half-lit
                _lookGlyph.Children.Add(Shape("M9,1.5 A7.5,7.5 0 0 1 9,16.5 Z", true));
                _lookGlyph.Children.Add(Shape("M9,1.5 A7.5,7.5 0 1 1 9,16.5 A7.5,7.5 0 1 1 9,1.5 Z", false));
                break;
        }
        // The tooltip names the look a click will give: when the look is Day, it reads "Click for
        // Night".
        System.Windows.Automation.AutomationProperties.SetName(_lookSwitch, $"The earth's look: {LookName(look)}");
        _lookSwitch.ToolTip = $"The earth: {LookName(look)}\nClick for {LookName(NextLook(look))} (also in Settings, Appearance)";
    }
    private void ArrangeZoomBar(System.Windows.Size final)
    {
        // Placed by the window's own size, whether shown or not.
        if (_zoomBar is null) { return; }
        // Anchored to the bottom right, inset by CompassRight and CompassBottom. The clamp to 0
        // keeps the bar at the left or top edge in a window too small for it.
        double x = System.Math.Max(0d, final.Width - CompassRight - CompassSize),
            y = System.Math.Max(0d, final.Height - CompassBottom - ZoomBarHeight);
        _zoomBar.Arrange(new(x, y, CompassSize, ZoomBarHeight));
    }

    private void Scrolled(object? sender, System.Windows.Controls.ScrollChangedEventArgs e) => PlaceSoon();
    private void OnRebake(object? sender, EventArgs e)
    {
        // Stopped on its first tick, so each burst gives a single run.
        _rebake.Stop();

        // Debounced to the end of a burst of changes: one repaint, or one bake and placement.
        if (_shown is not null) { Paint(PaintFor.Again, false, null); }
        else
        {
            // With nothing shown, the handler bakes and then places instead of repainting.
            Bake(null);
            Place(true);
        }
    }
    private void OnLoaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        // Paired with the removal in OnUnloaded, so theme changes reach this element only while it
        // is loaded.
        ThemeLook.Changed += OnLook;
    }
    private void OnUnloaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        ThemeLook.Changed -= OnLook;
    }

    private void OnEnteredWindow(object? sender, System.Windows.RoutedEventArgs e)
    {
        // Set first, because HideBar and WarmZoomBar both check it.
        _inWindow = true;
        StallWatch.Start(Dispatcher);
        SunStart();
        // The warm-up waits for ApplicationIdle, so building the bar does not delay the window's
        // first appearance.
        Dispatcher.BeginInvoke(new Action(WarmZoomBar), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        AppPresence.Changed += OnPresence;
        UseGpuChanged += OnUseGpuChanged;
        EarthLookChanged += OnEarthLook;
        EarthDetailChanged += OnEarthDetail;
        System.Windows.Media.RenderCapability.TierChanged += OnTierChanged;
        if (System.Windows.Window.GetWindow(this) is { } window) { window.LocationChanged += OnWindowMoved; }
    }

    private void OnLeftWindow(object? sender, System.Windows.RoutedEventArgs e)
    {
        // Cleared first, so a bar hidden from here on retires without a fade.
        _inWindow = false;
        _placeCheck?.Stop();
        AppPresence.Changed -= OnPresence;
        UseGpuChanged -= OnUseGpuChanged;
        EarthLookChanged -= OnEarthLook;
        EarthDetailChanged -= OnEarthDetail;
        System.Windows.Media.RenderCapability.TierChanged -= OnTierChanged;
        if (System.Windows.Window.GetWindow(this) is { } window) { window.LocationChanged -= OnWindowMoved; }
        GpuUnloaded();
        SunStop();
    }

    /// <summary>Repaints once the globe's data has landed.</summary>
    private System.Windows.Threading.DispatcherOperation OnGpuData(System.Threading.Tasks.Task<GlobeData.Made> done)
    {
        // Marshalled to the dispatcher. It clears the waiting flag and repaints only if something
        // is shown; the task's result is not read here.
        return Dispatcher.BeginInvoke(() =>
        {
            _gpuWaitingForData = false;
            if (_shown is not null) { Paint(PaintFor.Again, false, null); }
        });
    }
    private void OnReleaseDue(object? sender, EventArgs e)
    {
        // While a GPU retry is still pending, the timer restarts to check again later. The globe
        // data is released only once no retry is armed.
        _dataRelease.Stop();

        // The backstop holds while a retry is still pending.
        if (_gpuRetry?.IsEnabled == true) { _dataRelease.Start(); } else { GlobeData.Release(); }
    }

    private void OnGpuReset(object? sender, EventArgs e)
    {
        _drawn = null;
        GpuInvalidate();
    }

    /// <summary>
    /// Reported through the same GpuFailed path as other GPU failures.
    /// </summary>
    private void OnGpuRebindFailed(object? sender, Exception ex) => GpuFailed(ex, "bound again");

    public sealed record EarthClick(GeoPoint At, string PinId, bool Add);

    private sealed partial class Piece
    {
        private readonly System.Windows.Controls.Border _border;
        private readonly GlassKind _kind;
        private readonly System.Windows.Media.ImageBrush _blur;
        private readonly System.Windows.Shapes.Rectangle _blurRect;
        private readonly System.Windows.Controls.Canvas _blurBox;
        private readonly System.Windows.Media.RectangleGeometry _tintRect;
        private readonly System.Windows.Media.RectangleGeometry _shine;
        private readonly System.Windows.Controls.Canvas _shadowBox;
        private readonly System.Windows.Shapes.Rectangle _shadow;
        private readonly System.Windows.Shapes.Rectangle _glow;
        private System.Windows.Rect _at;
        private System.Windows.Media.ImageSource? _source;
        private System.Windows.Vector _shift;

        private System.Windows.Rect _view;

        private System.Windows.Size _bakedFor;

        /// <summary>
        /// _kind is readonly, so Kind stays fixed for the piece's whole life.
        /// </summary>
        public GlassKind Kind => _kind;
    }
}
