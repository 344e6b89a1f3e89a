/*
 * Bakes the shadows and blur of every glass panel under this element into one image, and hosts a
 * globe drawn on the graphics card through a GlobeSurface, with a painter used otherwise. Panels
 * register in Glass.Panels and carry a generation number. Layout passes, resizes anywhere in the
 * app, visibility changes and a periodic check all lead to Place, which finds this frame's panels,
 * drops stale pieces, makes new ones and positions each over the baked image. On the card path,
 * GpuAsk waits for a size, for data and for devices before it binds a surface. Redraws are then
 * driven per frame, by a one-second timer at low presence, or by a 50 ms poll while held.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Serilog;
using BelveRo.App.Controls.Gpu;
using BelveRo.App.Themes;

namespace BelveRo.App.Controls;

/// <summary>
/// The whole window's depth, drawn ONCE. Panels declare their kind with <see cref="Glass"/>;
/// this element bakes the strokes and shadows of every piece of glass in its subtree into
/// a single image.
/// </summary>
public sealed partial class GlassFrame : FrameworkElement
{
    /// <summary>
    /// Draws at BakeScale onto a bitmap padded by the blur radius on every side, so the blur
    /// spreads into the margin instead of being clipped, then crops the margin away. For example, a
    /// width of 200.3 at a scale of 1 gives 201 pixels and a sharp bitmap 225 pixels wide.
    /// </summary>
    static BitmapSource Blurred(Size s, Action<DrawingContext, double> draw)
    {
        int width = Math.Max(1, (int)Math.Ceiling(s.Width * BakeScale));
        int height = Math.Max(1, (int)Math.Ceiling(s.Height * BakeScale));
        double radius = 12;
        int pad = (int)Math.Ceiling(radius);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.LowQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new TranslateTransform(pad, pad));
            dc.PushTransform(new ScaleTransform(BakeScale, BakeScale));
            // The callback gets the pad in its own unscaled units, because the scale transform is
            // pushed after the translation.
            draw(dc, pad / BakeScale);
            dc.Pop();
            dc.Pop();
        }

        var sharp = new RenderTargetBitmap(width + 2 * pad, height + 2 * pad, 96, 96, PixelFormats.Pbgra32);
        sharp.Render(visual);
        sharp.Freeze();

        // The blur is applied by rendering an Image that carries a BlurEffect; the Image is never
        // in a visual tree, so it must be measured and arranged by hand or it renders nothing.
        var image = new Image
        {
            Source = sharp,
            Stretch = Stretch.None,
            Effect = new BlurEffect { Radius = radius, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality },
        };
        var full = new Size(sharp.PixelWidth, sharp.PixelHeight);
        image.Measure(full);
        image.Arrange(new Rect(full));

        var blurred = new RenderTargetBitmap(sharp.PixelWidth, sharp.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        blurred.Render(image);
        // Cropping at (pad, pad) returns exactly width by height pixels, matching the unpadded
        // scaled size.
        var result = new WriteableBitmap(new CroppedBitmap(blurred, new Int32Rect(pad, pad, width, height)));
        result.Freeze();
        return result;
    }

    /// <summary>
    /// When there are no pieces yet, a full forced placement is needed; otherwise the existing
    /// pieces only slide over the new image.
    /// </summary>
    void SetGlassSource(ImageSource source)
    {
        if (_pieces.Count == 0)
        {
            Place(true);
            return;
        }
        Slide();
    }

    static GlassFrame()
    {
        // Counts size changes of every FrameworkElement in the app, handled ones included, so
        // OnLayoutUpdated can tell that some layout moved; the frame's own pieces are tagged with
        // PieceTag and skipped, so their resizes don't keep retriggering placement.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), SizeChangedEvent,
            new SizeChangedEventHandler((sender, _) =>
            {
                if (sender is FrameworkElement element && element.Tag == PieceTag)
                    return;
                t_resized++;
            }), true);
    }

    /// <summary>
    /// Walks up the visual tree from the panel's parent and returns the nearest enclosing frame, or
    /// null.
    /// </summary>
    internal static GlassFrame? Around(DependencyObject panel)
    {
        for (var at = VisualTreeHelper.GetParent(panel); at != null; at = VisualTreeHelper.GetParent(at))
        {
            if (at is GlassFrame glass)
                return glass;
        }
        return null;
    }

    /// <summary>
    /// The flag coalesces repeated requests; invalidating arrange forces a layout pass, so
    /// LayoutUpdated fires and acts on the flag.
    /// </summary>
    internal void PlaceSoon()
    {
        if (_placeDue)
            return;
        _placeDue = true;
        _blurs.InvalidateArrange();
    }

    void OnLayoutUpdated(object? sender, EventArgs e)
    {
        // Places at once after a request, after any app-wide resize, after the panel generation
        // changes, or while not yet in a window.
        if (_placeDue || t_resized != _resizedAt || _panelsAt != Glass.Generation || !_inWindow)
        {
            Place(false);
            return;
        }
        if (_pieces.Count == 0)
            return;
        // With nothing changed, pieces are still re-placed at least once every PlaceCheckSeconds.
        // The one-shot timer below catches a layout that goes quiet before that time has passed.
        if (Since(_placedAt) >= PlaceCheckSeconds)
        {
            Place(false);
            return;
        }
        _placeCheck ??= new DispatcherTimer(TimeSpan.FromSeconds(PlaceCheckSeconds), DispatcherPriority.Background, (_, _) =>
        {
            _placeCheck!.Stop();
            if (_inWindow)
                Place(false);
        }, Dispatcher);
        if (!_placeCheck.IsEnabled)
            _placeCheck.Start();
    }

    void OnPanelVisible(object sender, DependencyPropertyChangedEventArgs e) => PlaceSoon();

    void Place(bool force = false)
    {
        using (StallWatch.Time("placing the glass"))
        {
            // Bookkeeping is reset first, so even the early returns count as a placement and don't
            // retrigger at once.
            _placeDue = false;
            _resizedAt = t_resized;
            _placedAt = Stopwatch.GetTimestamp();
            _placeCheck?.Stop();
            if (_baked == null)
                return;
            // When nothing is shown and the bake is for another theme, OnLook handles the rebake
            // instead of placing stale pieces.
            if (_shown == null && _bakedLook != ThemeLook.Current)
            {
                OnLook();
                return;
            }
            if (_panelsAt != Glass.Generation || !_inWindow)
                FindPanels();

            // Stale pieces are gathered first, because removing from _pieces while enumerating it
            // would throw; a piece is stale when its panel left this frame or changed kind.
            List<Border>? gone = null;
            foreach (var (border, piece) in _pieces)
            {
                if (!_mine.Contains(border) || piece.Kind != Glass.GetKind(border))
                    (gone ??= new List<Border>()).Add(border);
            }
            if (gone != null)
            {
                foreach (var border in gone)
                    DropPiece(border);
            }

            foreach (var border in _mine)
            {
                if (!_pieces.TryGetValue(border, out var piece))
                {
                    _pieces[border] = piece = new Piece(border, this, _shadows, _blurs);
                    // Watching visibility makes a panel that is hidden or shown ask for placement;
                    // DropPiece removes this handler again.
                    border.IsVisibleChanged += OnPanelVisible;
                }
                piece.Place(this, _baked, BakedSize, _bakeShift, force);
            }
            PanelsPlaced();
        }
    }

    void FindPanels()
    {
        _panelsAt = Glass.Generation;
        _mine.Clear();
        // Glass.Panels is shared, so it is read under its lock. Dead weak references, panels owned
        // by another dispatcher, panels with the default kind and panels outside this subtree are
        // all skipped.
        lock (Glass.Panels)
        {
            foreach (var weak in Glass.Panels)
            {
                if (weak.TryGetTarget(out var border) && border.CheckAccess()
                    && Glass.GetKind(border) != default && IsAncestorOf(border))
                    _mine.Add(border);
            }
        }
    }

    void DropPiece(Border border)
    {
        if (!_pieces.Remove(border, out var piece))
            return;
        border.IsVisibleChanged -= OnPanelVisible;
        piece.Dispose(_shadows, _blurs);
    }

    void DropPieces()
    {
        // Iterates a snapshot, because DropPiece removes entries from _pieces.
        foreach (var border in _pieces.Keys.ToList())
            DropPiece(border);
    }

    /// <summary>
    /// The cheap path: it only moves existing pieces. If the window, the panel generation or the
    /// panel count changed, or any piece has never been placed, it falls back to a forced full
    /// placement.
    /// </summary>
    void Slide()
    {
        if (_baked == null)
            return;
        bool replace = !_inWindow || _panelsAt != Glass.Generation || _pieces.Count != _mine.Count;
        if (!replace)
        {
            foreach (var piece in _pieces.Values)
            {
                if (!piece.PlacedOnce)
                {
                    replace = true;
                    break;
                }
            }
        }
        if (replace)
        {
            Place(true);
            return;
        }
        foreach (var piece in _pieces.Values)
            piece.Slide(_baked, BakedSize, _bakeShift);
    }

    /// <summary>
    /// On the card the bake follows the current render size; the painter uses the size it last
    /// baked for.
    /// </summary>
    Size BakedSize => OnGpu ? RenderSize : _bakedFor;

    internal Rect? GlassPieceAt(Border panel)
        => _pieces.TryGetValue(panel, out var piece) ? piece.Drawn : null;

    internal (Rect, Rect)? GlassPiece(Border panel)
    {
        if (_pieces.TryGetValue(panel, out var piece) && piece.Drawn is Rect drawn)
            return (drawn, piece.Viewbox);
        return null;
    }

    static ILogger GpuLog => Log.ForContext<GlassFrame>();

    public object Page
    {
        get => GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    internal double? GpuFrameMs => _gpu?.LastGpuMs;

    internal int GpuFrames => _gpu?.Frames ?? 0;

    /// <summary>
    /// A diagnostic string: the surface's counts while bound, otherwise why the card path is off.
    /// </summary>
    internal string GpuCounts
        => _gpu?.Counts.ToString()
           ?? $"off (failures {_gpuFailures}, off for good {_gpuOff}, waiting for data {_gpuWaitingForData}, last failure {_gpuLastFailure ?? "none"})";

    internal bool OnGpu => _gpu != null;

    internal GlobeSurface? GpuSurface => _gpu;

    internal TimeSpan? GpuMadeIn => _devices?.MadeIn;

    internal bool? GpuReduced => _devices?.Renderer.Reduced;

    internal int GpuFailures => _gpuFailures;

    internal bool GpuStallClocksRunning => _gpu?.StallClocksRunning ?? false;

    internal void GpuBackdateStallClocks(TimeSpan by) => _gpu?.BackdateStallClocks(by);

    internal void GpuHeldForTest() => GpuHeld(_gpu, "held by a test");

    internal int GpuHolds => _holds.Count;

    internal TimeSpan? GpuRetryIn => _gpuRetry is { IsEnabled: true } retry ? retry.Interval : null;

    internal bool GpuOffForTheSession => _gpuOff;

    internal EarthMarks GpuMarks => _gpuMarks;

    internal TimeSpan LowRedrawEvery { get; set; }

    internal int LowMarksOnly { get; private set; }

    internal TimeSpan GpuSinceLastFrame
        => _cardDrawnAt != 0 ? Stopwatch.GetElapsedTime(_cardDrawnAt) : TimeSpan.MaxValue;

    /// <summary>
    /// Cities and marks always move together between z-index 3 (above the fades) and 0, so checking
    /// the marks alone is enough to skip a no-op.
    /// </summary>
    void MarksOverFades(bool over)
    {
        int z = over ? 3 : 0;
        if (Panel.GetZIndex(_gpuMarks) == z)
            return;
        Panel.SetZIndex(_gpuCities, z);
        Panel.SetZIndex(_gpuMarks, z);
    }

    internal bool GpuMarksOverFades => Panel.GetZIndex(_gpuMarks) > Panel.GetZIndex(_cover);

    internal int GpuFramesWithoutLines { get; private set; }

    internal Size GpuDrawnSize => _drawnSize;

    /// <summary>
    /// Reports the frames counted during the hold, the time since measuring started (zero if it
    /// never started) and the longest gap between frames.
    /// </summary>
    internal (int, TimeSpan, TimeSpan) GpuHoldMeasure
        => (_holdFrames,
            _holdMeasuredFrom == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_holdMeasuredFrom),
            TimeSpan.FromMilliseconds(_holdLongestGap));

    /// <summary>
    /// Returns true only when a bound surface has been asked to redraw. False means the card isn't
    /// drawing this time, whether it is off for good, waiting, or just made devices.
    /// </summary>
    bool GpuAsk(PaintFor why)
    {
        if (_gpuOff)
        {
            LogPath("the painter", _gpuOffWhy);
            return false;
        }
        // The high word of RenderCapability.Tier is the rendering tier; below 2, WPF has no full
        // hardware rendering.
        if (RenderCapability.Tier >> 16 < 2)
        {
            LogPath("the painter", "WPF renders in software here (a remote desktop, or no graphics driver)");
            return false;
        }

        if (_gpu == null)
        {
            // A pending retry timer owns the next attempt.
            if (_gpuRetry?.IsEnabled ?? false)
                return false;
            if (RenderSize.Width < 1 || RenderSize.Height < 1)
            {
                // With no size yet, a one-shot SizeChanged handler removes itself, clears the flag
                // and repaints once if anything is shown; the flag keeps it from being added
                // twice.
                if (!_gpuWaitingForSize)
                {
                    _gpuWaitingForSize = true;
                    SizeChangedEventHandler? sized = null;
                    sized = (_, _) =>
                    {
                        SizeChanged -= sized;
                        _gpuWaitingForSize = false;
                        if (_shown != null)
                            Paint(PaintFor.Again, false, null);
                    };
                    SizeChanged += sized;
                }
                return false;
            }

            if (_devices is { } moved && GpuDevicesMoved(moved))
            {
                GpuLog.Information("The globe's window is on another adapter now; its card's devices are made again there");
                GpuLetDevicesGo();
            }
            if (_devices is { } kept && PresentationSource.FromVisual(this) is HwndSource source && kept.Lost(source.Handle))
            {
                // Lost devices that drew at least one frame and lived DevicesProvenAfter are taken
                // as a reset or sleep and made again; if they were lost sooner, that counts as a
                // failure.
                bool proven = _devicesFrames >= 1 && Stopwatch.GetElapsedTime(_devicesMadeAt) >= DevicesProvenAfter;
                GpuLetDevicesGo();
                if (!proven)
                {
                    GpuFailed(new InvalidOperationException("The globe's card's devices were lost before they had drawn cleanly"), "kept");
                    return false;
                }
                GpuLog.Information("The globe's card's devices were lost while kept (a driver reset or a sleep); they're made again");
            }

            if (_devices == null)
            {
                GlobeData.Made made;
                bool ready;
                try
                {
                    ready = GlobeData.TryGet(out made);
                }
                catch (Exception ex)
                {
                    GpuLog.Warning(ex, "The globe's data for the graphics card couldn't be made; the painter draws it");
                    GpuOffForGood("the card's data couldn't be made");
                    return false;
                }
                if (!ready)
                {
                    // Warming starts only once; when it finishes, its continuation goes back to
                    // the dispatcher and repaints if something is shown.
                    if (!_gpuWaitingForData)
                    {
                        _gpuWaitingForData = true;
                        GlobeData.Warm().ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _gpuWaitingForData = false;
                            if (_shown != null)
                                Paint(PaintFor.Again, false, null);
                        })), TaskScheduler.Default);
                    }
                    return false;
                }
                // Devices are made here, but the surface binds on a later call, so the painter
                // still draws this time.
                GpuMakeDevices(made);
                return false;
            }

            long bindingFrom = Stopwatch.GetTimestamp();
            try
            {
                using (StallWatch.Time("binding the card's earth"))
                    _gpu = GlobeSurface.Attach(_devices, RenderSize, Dpi);
            }
            catch (Exception ex)
            {
                GpuFailed(ex, "bound");
                return false;
            }

            // Each bind restarts the countdown to releasing the globe data. While a retry is
            // pending the timer re-arms, so the data stays for the retry.
            _dataRelease ??= new DispatcherTimer(DataKeptFor, DispatcherPriority.Background, (_, _) =>
            {
                _dataRelease!.Stop();
                if (_gpuRetry?.IsEnabled ?? false)
                {
                    _dataRelease.Start();
                    return;
                }
                GlobeData.Release();
            }, Dispatcher);
            _dataRelease.Stop();
            _dataRelease.Start();

            LogPath("the graphics card", _gpu.AdapterName);
            GpuLog.Information(
                "The globe's graphics card took the earth in {Ms:0} ms on the window's thread ({Adapter}; its devices made in {Made:0} ms off it)",
                Stopwatch.GetElapsedTime(bindingFrom).TotalMilliseconds, _gpu.AdapterName, _devices.MadeIn.TotalMilliseconds);
            _costs.Clear();

            // Both card images start transparent at children 0 and 1, with cities at 2 and marks
            // at 3; this insertion order sets their stacking.
            for (int i = 0; i < 2; i++)
            {
                _gpuImages[i].Source = _gpu.Image(i);
                _gpuImages[i].Opacity = 0;
                _earthHost.Children.Insert(i, _gpuImages[i]);
            }
            _earthHost.Children.Insert(2, _gpuCities);
            _earthHost.Children.Insert(3, _gpuMarks);
            _citiesWanted = null;
            // The painter's front and back are hidden and cleared, so they no longer show or hold
            // frames.
            _front.Visibility = _back.Visibility = Visibility.Collapsed;
            _front.Frame = _back.Frame = _frame = null;

            _gpu.Restored += (_, _) =>
            {
                // After a restore nothing on the card is current, so the drawn state is forgotten
                // and a redraw is requested.
                _drawn = null;
                GpuInvalidate();
            };
            _gpu.Failed += (_, ex) => GpuFailed(ex, "bound again");
            _drawn = null;
            _pageLines = true;
        }

        BelveRo.App.Controls.Earth.ReadFaces();
        // A glide starts only for a plain request, not while grabbed, when system animations are
        // on and the globe would turn more than 0.05 degrees.
        if (why == default && _drawn is { } drawn && _shown is { } shown && _grabbedAt == null
            && SystemParameters.ClientAreaAnimation
            && BelveRo.App.Controls.Earth.Degrees(drawn.Subject, shown.Subject) > 0.05)
            _gpuGlide = (drawn, Stopwatch.GetTimestamp());
        if (_grabbedAt != null)
            _gpuGlide = null;
        GpuInvalidate();
        return true;
    }

    /// <summary>
    /// Stops a glide where the card last drew, so grabbing doesn't jump to the glide's target.
    /// </summary>
    void GpuGrab()
    {
        if (_gpu == null || _gpuGlide == null || _drawn is not { } drawn)
            return;
        _gpuGlide = null;
        _shown = drawn;
        EarthControls();
    }

    void GpuInvalidate()
    {
        _gpuWanted = true;
        GpuTicks();
    }

    void GpuTicks()
    {
        // At quiet presence nothing ticks; at low presence a one-second background timer steps the
        // globe instead of every frame.
        var level = AppPresence.Level;
        if (level == PresenceLevel.Quiet)
            return;
        if (level == PresenceLevel.Low)
        {
            if (_gpuSlow == null)
            {
                _gpuSlow = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
                _gpuSlow.Tick += (_, _) => GpuStep(true);
            }
            if (!_gpuSlow.IsEnabled)
                _gpuSlow.Start();
            return;
        }
        // The per-frame hook is added only once and never while the held poll is running.
        if (_gpuTicking || (_gpuHeldPoll?.IsEnabled ?? false))
            return;
        _gpuTicking = true;
        _lastTick = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += OnGpuTick;
    }

    /// <summary>
    /// Swaps per-frame ticks for a 50 ms poll at Render priority and starts measuring frame gaps.
    /// </summary>
    void GpuPollWhileHeld()
    {
        if (_gpuTicking)
        {
            _gpuTicking = false;
            CompositionTarget.Rendering -= OnGpuTick;
        }
        if (_gpuHeldPoll == null)
        {
            _gpuHeldPoll = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
            _gpuHeldPoll.Tick += (_, _) => GpuStep(false);
        }
        if (_gpuHeldPoll.IsEnabled)
            return;
        _gpuHeldPoll.Start();
        GpuHoldWatch(true);
    }

    void GpuHoldWatch(bool on)
    {
        // Unhooks before resetting, so the handler is never added twice; with on false the
        // counters stay at zero.
        if (_holdWatching)
        {
            CompositionTarget.Rendering -= OnHoldFrame;
            _holdWatching = false;
        }
        _holdFrames = 0;
        _holdLongestGap = 0;
        _holdLastFrame = 0;
        _holdMeasuredFrom = 0;
        if (!on)
            return;
        _holdMeasuredFrom = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += OnHoldFrame;
        _holdWatching = true;
    }

    void OnHoldFrame(object? sender, EventArgs e)
    {
        // Rendering can fire more than once for the same frame; repeats with the same
        // RenderingTime are ignored.
        if (e is RenderingEventArgs rendering)
        {
            if (rendering.RenderingTime == _holdRenderingTime)
                return;
            _holdRenderingTime = rendering.RenderingTime;
        }
        long now = Stopwatch.GetTimestamp();
        // The first gap is measured from the start of the watch. Frames at 16, 30 and 64 ms after
        // it give a longest gap of 34 ms.
        long from = _holdLastFrame == 0 ? _holdMeasuredFrom : _holdLastFrame;
        _holdLongestGap = Math.Max(_holdLongestGap, Stopwatch.GetElapsedTime(from, now).TotalMilliseconds);
        _holdLastFrame = now;
        _holdFrames++;
    }

    void OnGpuTick(object? sender, EventArgs e)
    {
        // The same per-frame dedupe as OnHoldFrame, so GpuStep runs once per composed frame.
        if (e is RenderingEventArgs rendering)
        {
            if (rendering.RenderingTime == _lastRenderingTime)
                return;
            _lastRenderingTime = rendering.RenderingTime;
        }
        GpuStep(false);
    }
}
