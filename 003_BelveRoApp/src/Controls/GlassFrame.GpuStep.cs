/*
 * Draws the globe on the graphics card one frame at a time and decides when the card should stop,
 * wait, or hand the drawing back to the painter. GpuStep runs on each tick. It picks a camera view
 * through Camera and Blend, starts a background line build through GpuLines when the routes or
 * areas change, and calls the card's Tick. It then shows whichever of the two images the card
 * handed over and places the marks and city labels over it. State shared across these calls
 * records what was last drawn and which lines are on the card (_drawn, _segmentsFor, _linesKept,
 * _linesChanged, _gpuWanted). Presence and render-tier events stop the ticks, release the devices
 * or remake them, and GpuMakeDevices builds the devices off the window's thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BelveRo;
using BelveRo.App.Controls.Gpu;
using BelveRo.App.Themes;
using Point = System.Windows.Point;
using Size  = System.Windows.Size;

namespace BelveRo.App.Controls;

public sealed partial class GlassFrame : FrameworkElement
{
    /// <summary>
    /// With slow set, any glide is dropped and the shown view is used as it is instead of being
    /// eased. The card may then be skipped so that only the marks move over the image already on
    /// screen.
    /// </summary>
    private void GpuStep(bool slow)
    {
        using var watch = StallWatch.Time("the card's frame");
        try
        {
            var gpu = _gpu;
            // Any of these cases stops the ticks so nothing keeps firing with nothing to draw.
            // viewNow holds the view reference read once, for the whole frame.
            if (gpu is null || _shown is not { } viewNow || RenderSize.Width < 1 || AppPresence.Level == PresenceLevel.Quiet)
            { StopGpuTicks(); return; }
            if (!gpu.FrontBufferAvailable)
            { StopGpuTicks(); return; }
            // When the frame is throttled, the code returns before _lastTick is updated, so the
            // elapsed time keeps growing. For example, with a frequency of 10,000,000 the gap must
            // reach 333,333 ticks, about 33 ms.
            var now = Stopwatch.GetTimestamp();
            // While the sim runs the card draws at most 30 times a second.
            if (!slow && AppPresence.SimRunning && now - _lastTick < Stopwatch.Frequency / 30)
                return;
            // The step is capped at 0.1 s so a long pause can't make the camera leap. A gap of 2 s
            // still counts as 0.1 s in Camera's catch-up.
            var seconds = Math.Clamp((double)(now - _lastTick) / Stopwatch.Frequency, 0, 0.1);
            _lastTick = now;
            var (warm, mirrorWarm, dark, mirrorDark, sunline) = Looks(viewNow);
            var dpi = Dpi;
            EarthView? target = null;
            var moving = false;
            var still = false;
            // Only when a new frame is wanted is a target chosen. Otherwise target stays null and
            // the card's Tick gets nothing new to draw.
            if (_gpuWanted)
            {
                if (slow) _gpuGlide = null;
                target = slow ? viewNow : Camera(viewNow, seconds, out moving);
                // The lines already sent to the card can stay if they were built for the same
                // night flag, legs and areas, compared by value.
                var reuse = _segmentsFor is { } k && k.Night == dark
                    && Same(k.Legs, viewNow.Legs)
                    && SameAreas(k.Areas ?? [], viewNow.Areas ?? []);
                // Equal by value but held in a different list object: the key takes the new list,
                // so the next frame's check succeeds at the reference test.
                if (reuse && !ReferenceEquals(_segmentsFor!.Value.Areas, viewNow.Areas))
                    _segmentsFor = (viewNow.Legs, viewNow.Areas!, dark);
                // A build that failed for these same lines is not set off again until its time is up.
                var retry = !reuse && _linesRetryAt != 0 && Stopwatch.GetTimestamp() < _linesRetryAt
                    && _linesFailedFor is { } failed
                    && SameLines(failed, (viewNow.Legs, viewNow.Areas!, dark));
                if (!reuse && !retry)
                    GpuLines(gpu, viewNow.Legs, viewNow.Areas, dark, _pageLines);
                // _pageLines is cleared once a build has been started. Only that build empties the
                // card's lines first, through GpuLines' clear.
                if (retry) reuse = true; else _pageLines = false;
                // still requires that no line build is waiting to be drawn and that the sun hasn't
                // moved.
                still = reuse && !_linesChanged && !_sunMoved;
                // When the camera, size, dpi, pins and labels all match the last drawn frame and
                // nothing moves, there is nothing new. The frame stops wanting, and Tick receives
                // null.
                if (still && _drawn is { } drawn
                    && BelveRo.App.Controls.Earth.SameCamera(drawn, target) && _drawnSize == RenderSize
                    && Math.Abs(_drawnDpi - dpi) < 1e-6 && !moving
                    && Same(drawn.Pins, target.Pins) && Same(drawn.Labels, target.Labels))
                { target = null; _gpuWanted = false; }
            }
            // The card already shows this camera at this size and dpi, so only the marks may need
            // moving.
            if (slow && target is not null
                && gpu.ShownView is { } showing && BelveRo.App.Controls.Earth.SameCamera(showing, target)
                && _drawnSize == RenderSize && Math.Abs(_drawnDpi - dpi) < 1e-6)
            {
                // The card is redrawn only when the view isn't still and LowRedrawEvery has passed
                // since its last drawn frame. Until then the marks and city labels are moved over
                // the old image and LowMarksOnly counts the skip.
                if (still || Stopwatch.GetElapsedTime(_cardDrawnAt) < LowRedrawEvery)
                {
                    using (StallWatch.Time("the card's marks, behind the sim"))
                    {
                        var camera = new Earth.Camera(target, RenderSize, new Vector());
                        // worn is true when dark differs from mirrorDark. It is passed to the
                        // marks and, further down, to MarksOverFades.
                        var worn = dark != mirrorDark;

                        // Set rebuilds the marks when they were made for another view, dark flag
                        // or worn flag. Otherwise Place only moves them for the new camera.
                        if (!_gpuMarks.IsSetFor(target, dark, worn))
                            _gpuMarks.Set(target, RenderSize, dark, dpi, worn);
                        else
                            _gpuMarks.Place(target, RenderSize, camera);

                        _gpuCities.Place(camera);
                    }
                    ++LowMarksOnly;
                    // A view that isn't still keeps a frame wanted, so a later step redraws the
                    // card once LowRedrawEvery has passed.
                    _gpuWanted = !still;
                    if (!_gpuWanted) StopGpuTicks();
                    return;
                }
            }
            // The timestamp is taken before Traffic and Tick so the cost measured below covers
            // both calls.
            var poured = Stopwatch.GetTimestamp();
            if (target is not null)
                gpu.Traffic(target.Pins, dark);
            var tick = gpu.Tick(target, RenderSize, dpi,
                warm, BelveRo.App.Controls.Earth.Subsolar(AppClock.UtcNow), mirrorWarm,
                BordersHere, (mirrorDark, (float)sunline), UrbanHere, RoadsHere);
            // By the log messages, HeldFor above zero means WPF is holding the card's images.
            // GlobeHolds.Judge weighs how long, how many frames were counted and the longest gap.
            var holding = gpu.HeldFor > TimeSpan.Zero;
            if (holding)
            {
                // since stays zero until _holdMeasuredFrom has been set.
                var since = _holdMeasuredFrom == 0 ? TimeSpan.Zero
                    : Stopwatch.GetElapsedTime(_holdMeasuredFrom);
                switch (GlobeHolds.Judge(AppPresence.Level, gpu.HeldFor, _holdFrames,
                            since, TimeSpan.FromMilliseconds(_holdLongestGap)))
                {
                    // The rest of the frame is skipped once GpuHeld has been given the hold's
                    // description.
                    case HoldVerdict.HandOver:
                        GpuHeld(gpu, gpu.Holding());
                        return;

                    case HoldVerdict.Behind:
                        // This is logged once per hold. Both flags are cleared below when HeldFor
                        // returns to zero, so the next hold is logged again.
                        if (!_holdBehindSaid)
                            GpuLog.Information("WPF's render thread is behind: {Frames} frames in {Seconds:0.0} s while the globe's images were held; the card waits, uncounted",
                                _holdFrames, since.TotalSeconds);
                        _holdBehindSaid = true;
                        GpuHoldWatch(true);
                        break;
                }
            }
            // Past HoldSaidAfter the hold is logged once, and the message is paired with the one
            // written when the images are let go.
            if (gpu.HeldFor > HoldSaidAfter)
            {
                if (!_holdSaid)
                    GpuLog.Information("WPF has held the globe's images over a second ({What})", gpu.Holding());
                _holdSaid = true;
            }
            else if (gpu.HeldFor == TimeSpan.Zero && _holdSaid)
            { GpuLog.Information("WPF let the globe's images go again"); _holdSaid = false; _holdBehindSaid = false; }
            if (!slow)
            {
                // Only the normal tick path switches modes. An undrawn frame during a hold longer
                // than PollAfter moves to polling, and when the poll runs but the hold has ended,
                // ticking resumes.
                if (!tick.Drew && gpu.HeldFor > PollAfter) GpuPollWhileHeld();
                else if (_gpuHeldPoll?.IsEnabled == true) { _gpuHeldPoll.Stop(); GpuHoldWatch(false); GpuTicks(); }
            }
            if (tick.Drew)
            {
                // _cardDrawnAt feeds the LowRedrawEvery check in the slow path.
                _cardDrawnAt = Stopwatch.GetTimestamp();
                // This counts drawn frames whose view has legs or areas while the card has no
                // segments, for example while a line build is still running.
                if (gpu.SegmentCount == 0 && (viewNow.Legs.Count > 0 || viewNow.Areas is { Count: > 0 }))
                    ++GpuFramesWithoutLines;
                _devicesFrames++;
                _linesChanged = _sunMoved = false;
                _holds.Drew(TimeSpan.FromMilliseconds(Environment.TickCount64));
            }
            // The first 30 frames on the window's thread are judged once: a slow card hands over to the painter.
            if (tick.Drew && _costs.Count < 30 && AppPresence.Level == PresenceLevel.Normal)
            {
                // The costs are sorted and index 15 is taken, so the check fails only when at
                // least 15 of the 30 frames cost over 6 ms. _costs is never cleared in this code.
                _costs.Add(Stopwatch.GetElapsedTime(poured).TotalMilliseconds);
                if (_costs.Count == 30 && _costs.OrderBy(c => c).ElementAt(15) is var median
                    && median > 6)
                {
                    GpuLog.Warning("The globe's graphics card frames cost {Ms:0.0} ms each on the window's thread; the painter draws it", median);
                    GpuRelease("its frames were slow on the window's thread", true);
                    // The third slow verdict turns the card off for good. Before that, a later
                    // retry is arranged. Either way the painter draws at once.
                    if (++_gpuSlowJudged >= 3)
                        GpuOffForGood($"the card's frames cost {median:0.0} ms each on the window's thread "
                            + "(another adapter's copy?)");
                    else
                        GpuRetryLater();
                    Paint(PaintFor.Again);
                    return;
                }
            }
            if (tick.Drew && target is not null)
                (_drawn, _drawnSize, _drawnDpi, _gpuWanted) = (target, RenderSize, dpi, moving);
            if (tick.Handed >= 0 && gpu.ShownView is { } shown)
            {
                // tick.Handed is 0 or 1 and picks one of two images. The handed one becomes opaque
                // and the other hidden.
                _gpuImages[tick.Handed].Opacity = 1;
                _gpuImages[1 - tick.Handed].Opacity = 0;
                // The marks follow gpu.ShownView, the view actually on screen, which can differ
                // from target.
                var camera = new Earth.Camera(shown, RenderSize, new Vector());
                var worn = dark != mirrorDark;

                using (StallWatch.Time("the card's marks"))
                {
                    if (!_gpuMarks.IsSetFor(shown, dark, worn))
                        _gpuMarks.Set(shown, RenderSize, dark, dpi, worn);
                    else
                        _gpuMarks.Place(shown, RenderSize, camera);

                    _gpuCities.Place(camera);
                }
                CitiesFor(shown, dark);
                _cover.Night = mirrorDark;
                _cover.Fades = true;
                MarksOverFades(worn);
                var baked = gpu.Soft(tick.Handed);
                // The glass source is replaced only when the soft image object or the size
                // changed, not on every frame.
                if (!ReferenceEquals(_baked, baked) || _bakedFor != RenderSize)
                {
                    (_baked, _bakedFor, _bakedLook, _bakeShift) = (baked, RenderSize, ThemeLook.Current, new Vector());
                    SetGlassSource(baked);
                }
            }
            // Ticking stops when no frame is wanted, nothing was drawn or handed, and the card
            // isn't busy.
            if (!_gpuWanted && !tick.Drew && tick.Handed < 0 && !gpu.Busy)
                StopGpuTicks();
        }
        catch (Exception error) { GpuFailed(error, "drawing"); }
    }

    /// <summary>
    /// Returns the view to draw this frame and sets moving while it differs from the target. Before
    /// anything is drawn, or while _grabbedAt is set, the target is used directly.
    /// </summary>
    private EarthView Camera(EarthView target, double dt, out bool moving)
    {
        moving = false;
        if (_drawn is not { } at || _grabbedAt is not null)
            return target;
        // A glide to another view: eased between where it started and the new view.
        if (_gpuGlide is { } fly)
        {
            // A glide runs from the view it started at, not from the last drawn one, over
            // CameraGlideSeconds.
            var on = Math.Clamp(Since(fly.At) / CameraGlideSeconds, 0, 1);
            if (on >= 1)
            {
                _gpuGlide = null;
                return target;
            }

            // This is a cubic ease-in-out. At on = 0.25 it gives e = 0.0625, and at on = 0.75 it
            // gives e = 0.9375.
            var e = on < 0.5 ? 4 * on * on * on : 1 - Math.Pow(-2 * on + 2, 3) / 2;
            moving = true;
            return Blend(fly.From, target, e);
        }

        // The catch-up closes a fixed share of the remaining gap per second whatever the frame
        // rate: two steps of dt equal one of 2·dt. When dt equals CatchUpSeconds, t is about
        // 0.632.
        var t = 1 - Math.Exp(-dt / CatchUpSeconds);
        var next = Blend(at, target, t);
        // Arrived when the subject sits within a tenth of a pixel and the reach has all but settled.
        var now = target;
        // If the subject can't be placed on screen by either camera, the view keeps moving. Once
        // settled, returning target exactly lets moving turn false and the ticks stop.
        if (new Earth.Camera(now, RenderSize, new Vector()).At(target.Subject) is { } wantAt
            && new Earth.Camera(next, RenderSize, new Vector()).At(target.Subject) is { } onAt
            && (wantAt - onAt).Length < 0.1
            && Math.Abs(Math.Log(next.Reach / target.Reach)) < 0.001)
            return target;
        moving = true;
        return next;
    }

    /// <summary>
    /// Moves the subject along the great circle and the reach geometrically. Other fields of the
    /// result come from to.
    /// </summary>
    private static EarthView Blend(EarthView from, EarthView to, double t)
    {
        (double fx, double fy, double fz) = UnitOf(from.Subject);
        (double x, double y, double z) = UnitOf(to.Subject);
        // The dot product is clamped because rounding can push it just past ±1, and Acos would
        // return NaN.
        var angle = Math.Acos(Math.Clamp(fx * x + fy * y + fz * z, -1, 1));
        double bx = x, by = y, bz = z;
        // For nearly identical points, sin(angle) is close to zero, so the destination is used as
        // it is.
        if (angle >= 1e-9)
        {
            // From (0,0) to (0,90) at t = 0.5, the angle is π/2 and a = b ≈ 0.707, which gives
            // latitude 0, longitude 45.
            var a = Math.Sin((1 - t) * angle) / Math.Sin(angle);
            var b = Math.Sin(t * angle) / Math.Sin(angle);
            (bx, by, bz) = (fx * a + x * b, fy * a + y * b, fz * a + z * b);
        }

        var subject = new GeoPoint(Math.Asin(Math.Clamp(bz, -1, 1)) * 180 / Math.PI,
            Math.Atan2(by, bx) * 180 / Math.PI);
        // Reach blends in log space, so from 1000 to 10 at t = 0.5 it gives 100, not 505.
        var reach = Math.Exp(Math.Log(from.Reach)
                             + (Math.Log(to.Reach) - Math.Log(from.Reach)) * t);
        return to.Moved(subject, reach);
    }

    /// <summary>
    /// Converts degrees to a unit vector, with x toward latitude 0 longitude 0 and z toward the
    /// north pole.
    /// </summary>
    private static (double X, double Y, double Z) UnitOf(GeoPoint p)
    {
        var lat = p.Lat * Math.PI / 180;
        var lon = p.Lon * Math.PI / 180;
        return (Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat));
    }

    /// <summary>
    /// Compares two line keys the way the reuse check does, treating null areas as empty.
    /// </summary>
    private static bool SameLines(
        (IReadOnlyList<EarthLeg>, IReadOnlyList<EarthArea>?, bool) a,
        (IReadOnlyList<EarthLeg>, IReadOnlyList<EarthArea>?, bool) b)
        => a.Item3 == b.Item3 && Same(a.Item1, b.Item1)
           && GlassFrame.SameAreas(a.Item2 ?? [], b.Item2 ?? []);

    internal int GpuLinesFailForTest { get; set; }
    internal TimeSpan GpuLinesDelayForTest { get; set; }
    internal int FillsMade { get; private set; }

    /// <summary>
    /// Same list object, or equal element by element and in order.
    /// </summary>
    private static bool Same<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
        => ReferenceEquals(a, b) || a.SequenceEqual(b);

    /// <summary>
    /// Order matters. Each area is compared by kind, id, centre and radius, then each outline array
    /// by reference and then by its points. One null outline list against a non-null one counts as
    /// different.
    /// </summary>
    internal static bool SameAreas(IReadOnlyList<EarthArea> a, IReadOnlyList<EarthArea> b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            var x = a[i];
            var y = b[i];
            if (ReferenceEquals(x, y)) continue;
            if (x.Kind != y.Kind || x.Id != y.Id || x.Centre != y.Centre || x.RadiusNm != y.RadiusNm)
                return false;
            if (ReferenceEquals(x.Outlines, y.Outlines)) continue;
            if (x.Outlines is not { } xs || y.Outlines is not { } ys || xs.Count != ys.Count)
                return false;
            for (var j = 0; j < xs.Count; j++)
                if (xs[j] != ys[j] && !new ReadOnlySpan<GeoPoint>(xs[j]).SequenceEqual(ys[j]))
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Points the card at lines for these legs and areas. It restores a finished build when one
    /// matches, and otherwise builds in the background.
    /// </summary>
    private void GpuLines(
        BelveRo.App.Controls.Gpu.GlobeSurface gpu,
        IReadOnlyList<EarthLeg> legs, IReadOnlyList<EarthArea>? areas, bool night, bool clear)
    {
        var key = (legs, areas!, night);
        // The key is recorded before the build finishes, so the next frame's reuse check doesn't
        // start a second build. _linesChanged keeps the frame from counting as still.
        _segmentsFor = key;
        _linesChanged = true;
        // The same lines as were last built: what was built for them goes up again.
        if (_linesKept is { Night: var was } kept && was == night
            && Same(kept.Legs, legs)
            && SameAreas(kept.Areas ?? [], areas ?? []))
        {
            gpu.SetSegments(kept.Data);
            gpu.SetFills(kept.Fills);
            return;
        }

        if (clear) { gpu.SetSegments([]); gpu.SetFills([]); }

        // The test counter is decremented here on the window thread. The thrown failure then
        // happens inside the task.
        var fail = GpuLinesFailForTest > 0;
        if (fail) GpuLinesFailForTest--;

        var held = GpuLinesDelayForTest;
        var kept2 = _linesKept;
        // Earlier fills are a candidate only when the night flag and areas match the last finished
        // build, even if the legs changed.
        var fills = kept2 is { Night: var was2 } last && was2 == night
                    && SameAreas(last.Areas ?? [], areas ?? [])
            ? last.Fills : null;
        if (fills == null) ++FillsMade;
        Task.Run(() =>
        {
            if (fail) throw new InvalidOperationException("a synthetic test failure");
            // The legs' arcs and the areas' rims as line pieces, and the areas' fills as triangles
            // (GlobeMarks); an earlier build's fills are kept when they are element-equal.
            var segments = BelveRo.App.Controls.Gpu.GlobeMarks.Segments(legs, areas ?? [], night);
            BelveRo.App.Controls.Gpu.FillData[] made = areas is null ? [] : BelveRo.App.Controls.Gpu.GlobeMarks.Fills(areas, night);
            var madeFills = fills is not null && fills.SequenceEqual(made) ? fills : made;
            if (held > TimeSpan.Zero) Thread.Sleep(held);
            return (segments, madeFills);
        }).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            // A faulted, cancelled or overtaken build leaves the card's lines and _linesKept as they were.
            // One that failed for the lines still wanted gives up their key and holds them back for
            // ten seconds, after which a frame is wanted and builds them again.
            if (!t.IsCompletedSuccessfully)
            {
                if (_segmentsFor is not { } wanted || !SameLines(wanted, key)) return;
                (_segmentsFor, _linesFailedFor) = (null, key);
                _linesRetryAt = Stopwatch.GetTimestamp() + 10 * Stopwatch.Frequency;
                _linesRetry ??= new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background, (_, _) =>
                {
                    _linesRetry!.Stop();
                    GpuInvalidate();
                }, Dispatcher);
                _linesRetry.Stop();
                _linesRetry.Start();
                return;
            }
            if (_segmentsFor is not { } current || !SameLines(current, key)) return;
            var (segments, madeFills) = t.Result;
            gpu.SetSegments(segments);
            gpu.SetFills(madeFills);
            _linesKept = (legs, areas, night, segments, madeFills);
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// The timers, hold watch and stall clocks are stopped on every call. Rendering is unsubscribed
    /// only while subscribed, so each -= pairs with one +=.
    /// </summary>
    private void StopGpuTicks()
    {
        _gpuSlow?.Stop();
        _gpuHeldPoll?.Stop();
        GpuHoldWatch(false);
        _gpu?.ResetStallClocks();
        if (!_gpuTicking) return;
        _gpuTicking = false;
        CompositionTarget.Rendering -= OnGpuTick;
    }

    private void OnPresence(object? sender, EventArgs e)
    {
        // Events can arrive from other threads, so the handler re-posts itself onto the window's
        // thread.
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => OnPresence(sender, e)); return; }
        // A hidden window: the frames are dropped and the card is let go on a timer,
        // later while the sim or a flight is running.
        if (AppPresence.Level == PresenceLevel.Quiet)
        {
            StopGpuTicks();
            EndGlide();
            _frame = null;
            _front.Frame = null;
            _back.Frame = null;
            bool working = AppPresence.SimRunning || AppPresence.FlightActive;

            // The timer is made once and reused. When it fires, it releases the card only if the
            // window is still hidden, and lets go of the devices only when neither the sim nor a
            // flight is running.
            _quietRelease ??= new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background, (_, _) =>
            {
                _quietRelease!.Stop();
                var stillWorking = AppPresence.SimRunning || AppPresence.FlightActive;
                if (AppPresence.Level == PresenceLevel.Quiet)
                    GpuRelease(stillWorking ? "the window was hidden beside the sim" : "the window was hidden a minute",
                        keepDevices: stillWorking);
            }, Dispatcher);
            // Stopping before setting Interval and starting again restarts the countdown from now.
            _quietRelease.Stop();
            _quietRelease.Interval = working ? HiddenWithSimFor : TimeSpan.FromMinutes(1);
            _quietRelease.Start();
            return;
        }

        _quietRelease?.Stop();
        // Devices made reduced for the sim are made again at full size once the sim has closed.
        if (!AppPresence.SimRunning && _devices is { Renderer.Reduced: true })
        {
            if (_gpu is not null)
                GpuRelease("the sim closed: the earth's ground at its full size again");
            else
                GpuLetDevicesGo();
            if (_shown is not null) Paint(PaintFor.Again);
            return;
        }

        if (_shown is null) return;
        StopGpuTicks();
        var hadGpu = _gpu is not null;
        // For a surface already on the card, the adapter check runs first because it can drop
        // _gpu. Otherwise the painter repaints only when it has no frame or a paint was skipped
        // while hidden.
        if (hadGpu) GpuCheckAdapter();
        if (_gpu is not null) GpuInvalidate();
        else if (!hadGpu && (_frame is null || _quietSkipped)) Paint(PaintFor.Again);
        _quietSkipped = false;
    }

    private void OnTierChanged(object? sender, EventArgs e)
    {
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => OnTierChanged(sender, e)); return; }
        // Software rendering: the card's devices go and the painter draws instead.
        if (RenderCapability.Tier >> 16 < 2)
        {
            GpuLetDevicesGo();
            if (_gpu is not null) { GpuRelease("WPF went to software rendering", false); Paint(PaintFor.Again); }
        }
        else if (_gpu == null && !_gpuOff && _shown is { })
            Paint(PaintFor.Again);
    }

    // Off the window's thread: making the devices is the expensive part.
    private void GpuMakeDevices(GlobeData.Made data)
    {
        // Only one making runs at a time, and a window handle is required. _shown must be set when
        // this is called.
        if (_making is not null || PresentationSource.FromVisual(this) is not HwndSource source)
            return;
        // The small device window is made once and kept for later makings.
        _deviceWindow ??= new HwndSource(new HwndSourceParameters("Contoso globe")
            { Width = 1, Height = 1, WindowStyle = 0 });
        var window = source.Handle;
        var deviceWindow = _deviceWindow.Handle;
        // Size, dpi, view and the reduced flag are read on the window's thread before the task
        // starts.
        var size = RenderSize;
        var dpi = Dpi;
        var view = _shown!;
        var reduced = AppPresence.SimRunning;
        _making = Task.Run(() => GlobeDevices.Make(window, deviceWindow, data, size, dpi, view, reduced));
        _making.ContinueWith(made => Dispatcher.BeginInvoke(() =>
        {
            // If _making was replaced or cleared meanwhile, this result is stale. Its devices are
            // disposed, or its error is logged.
            if (!ReferenceEquals(_making, made))
            {
                if (made.IsCompletedSuccessfully) made.Result.Dispose();
                else if (made.Exception is { } late)
                    GpuLog.Debug(late, "A making of the globe's card's devices ended after its window closed");
                return;
            }

            _making = null;
            if (!made.IsCompletedSuccessfully)
            { GpuFailed(made.Exception?.InnerException ?? (Exception?)made.Exception ?? new InvalidOperationException("The card's devices weren't made"), "made"); return; }
            _devices = made.Result;
            _devicesMadeAt = Stopwatch.GetTimestamp();
            _devicesFrames = 0;
            GpuLog.Information("The globe's graphics card devices were made in {Ms:0} ms off the window's thread ({Adapter})",
                _devices.MadeIn.TotalMilliseconds, _devices.AdapterName);
            // The devices are adopted only if the card is still allowed, is hidden only without
            // the sim or a flight, and is reduced only while the sim is running. Otherwise they
            // are let go.
            if (!UseGpu || _gpuOff || RenderCapability.Tier >> 16 < 2)
            { GpuLetDevicesGo(); return; }

            if (AppPresence.Level == PresenceLevel.Quiet && (AppPresence.SimRunning || AppPresence.FlightActive))
            { GpuLetDevicesGo(); return; }

            if (_devices.Renderer.Reduced && !AppPresence.SimRunning)
            {
                GpuLetDevicesGo();
                if (_shown is not null) Paint(PaintFor.Again);
                return;
            }

            if (_shown is not null) Paint(PaintFor.Again);
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// When the check itself throws, it answers true so the devices are made again. Without a
    /// window handle it answers false.
    /// </summary>
    private bool GpuDevicesMoved(BelveRo.App.Controls.Gpu.GlobeDevices devices)
    {
        try
        {
            return PresentationSource.FromVisual(this) is HwndSource source
                && devices.Moved(source.Handle);
        }
        catch (Exception error)
        {
            GpuLog.Debug(error, "The globe's adapter couldn't be checked; its devices are made again");
            return true;
        }
    }

    /// <summary>
    /// Calling this again with no devices held does nothing.
    /// </summary>
    private void GpuLetDevicesGo()
    {
        _devices?.Dispose();
        _devices = null;
    }
}
