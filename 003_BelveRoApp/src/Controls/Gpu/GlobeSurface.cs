/*
 * Binds the renderer's shared Direct3D 9 targets to WPF D3DImages and draws one frame per Tick.
 * Each Tick checks the renderer's busy state, the front buffer and the pixel size, then takes both
 * image locks, renders, marks the images dirty and unlocks them. Bind reopens the shared targets
 * as textures when the size changes, when the renderer resizes, or when the front buffer comes
 * back, and it clears what is shown. Two timestamps turn a card that stays busy into a
 * TimeoutException and stop waiting on locks that keep being refused. Disposal unbinds the images,
 * retrying on a dispatcher timer while their locks are held, before it frees the textures and,
 * unless kept, the devices.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Serilog;
using System.Windows.Interop;
using System.Windows.Media;
using Vortice.Mathematics;
using VorticeColor = Vortice.Mathematics.Color4;
using Size = System.Windows.Size;
using Vortice.Direct3D9;

namespace BelveRo.App.Controls.Gpu;

/// <summary>
/// The earth on the card: Direct3D 9 images that WPF shows, backed by the
/// renderer's shared targets. One image carries the earth, the other its blur.
/// </summary>
internal sealed class GlobeSurface : IDisposable
{
    private readonly GlobeDevices _devices;
    /// <summary>
    /// Only index 0 of each pair is opened by Bind and drawn by Tick: _images[0] carries the earth
    /// and _softs[0] the blur.
    /// </summary>
    private readonly D3DImage[] _images = [new(), new()];
    private readonly D3DImage[] _softs = [new(), new()];
    /// <summary>
    /// _views[0] is the view last drawn into the bound images; Bind clears it, so ShownView stays
    /// null until the next completed draw.
    /// </summary>
    private readonly EarthView[] _views = new EarthView[2];
    /// <summary>
    /// Slots are set*2 for the earth and set*2+1 for the blur, the same index in both arrays; each
    /// surface is level 0 of the texture in its slot.
    /// </summary>
    private readonly IDirect3DTexture9[] _textures = new IDirect3DTexture9[2 * 2];
    private readonly IDirect3DSurface9[] _surfaces = new IDirect3DSurface9[2 * 2];

    /// <summary>
    /// While true, Free leaves _devices alive; Dispose(bool) overwrites it with its argument.
    /// </summary>
    private bool _keepDevices;
    /// <summary>
    /// Pixel size of the last Bind; it stays (0,0) until the first one, which OnFrontBuffer relies
    /// on to skip rebinding.
    /// </summary>
    private (int Width, int Height) _size;
    private bool _disposed;

    /// <summary>
    /// The last list passed to Traffic, compared by reference; _trafficPins holds its on-card
    /// subset, which is compared by content.
    /// </summary>
    private IReadOnlyList<EarthPin>? _trafficFor;
    private List<EarthPin>? _trafficPins;
    private bool _trafficNight;

    /// <summary>
    /// Stopwatch timestamps for when the card became busy and when the locks began to be refused; 0
    /// means that clock isn't running.
    /// </summary>
    private long _busySince;
    private long _heldSince;

    /// <summary>The buffer handed to XAML, or -1 when none is shown yet.</summary>
    public int Shown { get; private set; } = -1;

    private GlobeSurface(GlobeDevices devices)
    {
        _devices = devices;
        foreach (var image in _images.Concat(_softs)) image.IsFrontBufferAvailableChanged += OnFrontBuffer;
    }

    /// <summary>Rebinds the surfaces when WPF gets its front buffer back.</summary>
    private void OnFrontBuffer(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a returning front buffer matters, and only after a first bind; force rebinds even
        // at an unchanged size because the bound surfaces aren't trusted after the buffer was
        // lost.
        if (_disposed || e.NewValue is not true || _size.Width == 0) return;
        // Bind runs without locked here, so each Open takes its image's lock for up to 100 ms; any
        // throw goes to Failed instead of escaping the WPF event.
        try { Bind(_size.Width, _size.Height, force: true); Restored?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { Failed?.Invoke(this, ex); }
    }

    public event EventHandler? Restored;
    public event EventHandler<Exception>? Failed;

    public GlobeDevices Devices => _devices;
    private IDirect3D9Ex _d3d9 => _devices.D3d9;
    private IDirect3DDevice9Ex _device9 => _devices.Device9;
    private GlobeRenderer _renderer => _devices.Renderer;

    public string AdapterName => _devices.AdapterName;

    /// <summary>The luid of the card that renders this earth.</summary>
    public long AdapterLuid => _devices.AdapterLuid;

    /// <summary>
    /// The view the shown image was drawn from. <c>null</c> until a frame has
    /// been drawn after the surfaces were bound.
    /// </summary>
    public EarthView? ShownView => Shown >= 0 ? _views[Shown] : null;

    /// <summary>Opens both images and gives WPF their textures' surfaces.</summary>
    public static GlobeSurface Attach(GlobeDevices devices, Size window, double dpi)
    {
        devices.Renderer.Drain();

        // _keepDevices starts true, so a failure during Bind never releases the caller's devices;
        // it is cleared only after Bind succeeds, so a later plain Dispose frees them.
        var surface = new GlobeSurface(devices) { _keepDevices = true };
        // Pixel sizes round up: a width of 801.5 at dpi 1.25 is 1001.875 and is bound as 1002.
        try { surface.Bind((int)Math.Ceiling(window.Width * dpi), (int)Math.Ceiling(window.Height * dpi), force: true); surface._keepDevices = false; return surface; }
        catch { surface.Dispose(keepDevices: true); throw; }
    }

    public D3DImage Image(int set) => _images[set];
    public D3DImage Soft(int set) => _softs[set];

    /// <summary>
    /// Tells the devices the window the earth is displayed in has moved -- the
    /// monitor it stands on may have changed (<see cref="GlobeDevices.Moved"/>).
    /// </summary>
    public bool Moved(Visual on)
        => PresentationSource.FromVisual(on) is System.Windows.Interop.HwndSource source && _devices.Moved(source.Handle);

    // ── Diagnostics ────────────────────────────────────────────────────

    /// <summary>The card's time of the last frame it finished, milliseconds.</summary>
    public double? LastGpuMs => _renderer.LastGpuMs;
    public int Frames => _renderer.Frames;
    public bool Busy => _renderer.Busy;
    public bool FrontBufferAvailable => _images[0].IsFrontBufferAvailable;

    /// <summary>Which adapter drives the monitor the window stands on.</summary>
    internal static uint AdapterOf(IDirect3D9Ex d3d9, nint hwnd)
    {
        // The nearest monitor is used, so a window lying off every screen still maps to one;
        // adapters are scanned in order and the first matching monitor handle wins.
        var monitor = MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */);
        for (uint a = 0; a < d3d9.AdapterCount; a++)
            if (d3d9.GetAdapterMonitor(a) == monitor) return a;
        throw new InvalidOperationException("No Direct3D 9 adapter drives the earth's monitor");
    }

    internal static long Luid(IDirect3D9Ex d3d9, uint adapter)
    {
        var luid = d3d9.GetAdapterLuid(adapter);
        // Packs both halves into one 64-bit value: HighPart 1 and LowPart 5 give 0x1_0000_0005.
        return (long)luid.HighPart << 32 | luid.LowPart;
    }

    // ── Data the renderer holds ───────────────────────────────────────────

    /// <summary>The segments the renderer holds (<see cref="GlobeRenderer.SegmentCount"/>).</summary>
    internal int SegmentCount => _renderer.SegmentCount;

    /// <summary>Hands the routes to the renderer to hold (<see cref="SegmentData"/>).</summary>
    public void SetSegments(ReadOnlySpan<SegmentData> segments) => _renderer.SetSegments(segments);

    /// <summary>Hands the coverage's country looks to the renderer to hold (<see cref="FillData"/>).</summary>
    public void SetFills(ReadOnlySpan<FillData> fills) => _renderer.SetFills(fills);

    /// <summary>The fills the renderer holds (<see cref="GlobeRenderer.FillCount"/>).</summary>
    internal int FillCount => _renderer.FillCount;

    /// <summary>
    /// Hands the renderer the marks for the pins that go on the card
    /// (<see cref="GlobeMarks.Traffic"/>) -- once per new set, not once a frame.
    /// </summary>
    public void Traffic(IReadOnlyList<EarthPin> pins, bool night)
    {
        // Fast path: the same list instance with the same night flag returns before any filtering.
        if (ReferenceEquals(pins, _trafficFor) && night == _trafficNight) return;
        var onCard = pins.Where(EarthMarks.OnCard).ToList();

        // The same pins again: the card keeps what it already holds.
        var remade = !(night == _trafficNight && _trafficPins is not null && _trafficPins.SequenceEqual(onCard));
        (_trafficFor, _trafficPins, _trafficNight) = (pins, onCard, night);
        if (!remade) return;

        TrafficMade++;
        _renderer.SetTraffic(GlobeMarks.Traffic(onCard, night));
    }

    /// <summary>How many times the marks on the card were made.</summary>
    internal int TrafficMade { get; private set; }

    /// <summary>The marks the renderer holds (<see cref="GlobeRenderer.TrafficCount"/>).</summary>
    internal int TrafficCount => _renderer.TrafficCount;

    // ── Drawing ───────────────────────────────────────────────────────────

    /// <summary>Every Tick, by how it ended (<see cref="TickResult"/>).</summary>
    public (int Ticks, int Handed, int Drew, int NoFront, int Busy, int Held) Counts
        => (_ticks, _handedCount, _drewCount, _noFront, _busyCount, _heldCount);
    /// <summary>
    /// Every Tick bumps _ticks, and each early exit bumps the counter for its reason; _handedCount
    /// counts ticks on which Ready() returned a non-negative value.
    /// </summary>
    private int _ticks, _handedCount, _drewCount, _noFront, _busyCount, _heldCount;

    /// <summary>
    /// The longest the card may stay busy with a frame before Tick reports it
    /// as not answering.
    /// </summary>
    private static readonly TimeSpan StuckAfter = TimeSpan.FromSeconds(2);

    /// <summary>How long the images may refuse their locks before they are no longer waited on.</summary>
    private static readonly TimeSpan HeldLong = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The wait tried on the earth image is 2 ms normally and none once the locks have been refused
    /// for longer than HeldLong.
    /// </summary>
    private static readonly Duration LockWait = new(TimeSpan.FromMilliseconds(2));
    private static readonly Duration NoWait = new(TimeSpan.Zero);

    /// <summary>How long disposal keeps retrying to unbind the images before freeing regardless.</summary>
    private static readonly TimeSpan UnbindFor = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long the images have refused their locks, or zero while they are
    /// being taken.
    /// </summary>
    public TimeSpan HeldFor => _heldSince == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_heldSince);

    /// <summary>Which of the two images is currently held elsewhere.</summary>
    public string Holding() => $"the earth's image {Holding(_images[0])}, the blur's {Holding(_softs[0])}";

    /// <summary>Clears the busy and held clocks.</summary>
    public void ResetStallClocks() { _busySince = _heldSince = 0; }

    // ── Stall instrumentation ─────────────────────────────────────────────

    internal bool StallClocksRunning => _busySince != 0 || _heldSince != 0;

    internal void BackdateStallClocks(TimeSpan by)
    {
        // Converts the span to Stopwatch ticks: 3 s at a frequency of 10,000,000 is 30,000,000
        // ticks back, so the next busy Tick throws and TryLockBoth stops waiting.
        var ticks = (long)(by.TotalSeconds * Stopwatch.Frequency);
        var stamped = Stopwatch.GetTimestamp();
        _busySince = stamped - ticks;
        _heldSince = stamped - ticks;
    }

    /// <summary>Whether the image's lock can be taken right now.</summary>
    private static string Holding(D3DImage image)
    {
        // Probes without waiting and hands the lock straight back, so the report leaves nothing
        // held.
        if (!Take(image, NoWait)) return "held";
        image.Unlock();
        return "free";
    }

    /// <summary>
    /// Takes a lock, unlocking straight away when WPF didn't grant it.
    /// </summary>
    internal static bool Take(D3DImage image, Duration wait)
    {
        if (image.TryLock(wait)) return true;
        image.Unlock();                   // WPF takes the lock even when TryLock fails
        return false;
    }

    private static void Stuck(ref long since, TimeSpan limit, string what)
    {
        // The first call only starts the clock, and later calls throw once the limit has passed;
        // the caller sets since back to 0 when the stall ends.
        if (since == 0) { since = Stopwatch.GetTimestamp(); return; }
        if (Stopwatch.GetElapsedTime(since) > limit) throw new TimeoutException($"{what} in {limit.TotalSeconds:0} s");
    }

    private bool TryLockBoth()
    {
        // Past HeldLong the locks stop being waited on at all.
        var quick = _heldSince != 0 && Stopwatch.GetElapsedTime(_heldSince) > HeldLong ? NoWait : LockWait;
        // The earth image is tried first with the possibly short wait, and the blur only without
        // waiting; if the blur is refused, the earth's lock is given back so neither stays held.
        if (Take(_images[0], quick))
        {
            if (Take(_softs[0], NoWait)) { _heldSince = 0; return true; }
            _images[0].Unlock();
        }
        // Every refusal is counted and starts the held clock if it isn't running; only a full
        // success clears it.
        _heldCount++;
        if (_heldSince == 0) _heldSince = Stopwatch.GetTimestamp();
        return false;
    }

    /// <summary>What Tick did with the frame.</summary>
    public readonly record struct TickResult(int Handed, bool Drew);

    /// <summary>Draws a frame of the earth into the images when the card and WPF allow it.</summary>
    public TickResult Tick(
        EarthView view, Size window, double dpi, bool night, GeoPoint? sun = null, bool sunLook = false, bool borders = false,
        (bool Day, float Horizon)? fades = null, bool urban = true, bool roads = true)
    {
        _ticks++;

        // Ready is asked before the busy check, so a frame the card has finished is counted even
        // on ticks that draw nothing.
        if (_renderer.Ready() >= 0) _handedCount++;

        // The card hasn't finished the last frame handed to it.
        if (_renderer.Busy)
        {
            // After two seconds of busy ticks this throws TimeoutException to the caller; the next
            // free tick restarts the clock at zero.
            Stuck(ref _busySince, StuckAfter, "The graphics card hasn't finished a frame");
            _busyCount++;
            return new TickResult(-1, false);
        }
        _busySince = 0;

        // WPF has no front buffer to show the card's work in.
        if (!_images[0].IsFrontBufferAvailable) { _noFront++; return new TickResult(-1, false); }

        if (view is null) return new TickResult(-1, false);
        // This rounds the same way as Attach, so a width of 0.4 at dpi 1 still gets 1 pixel; only
        // a zero or negative size gives up.
        var w = (int)Math.Ceiling(window.Width * dpi);
        var h = (int)Math.Ceiling(window.Height * dpi);
        if (w < 1 || h < 1) return new TickResult(-1, false);

        if (_size != (w, h))
        {
            // Bind gets locked: true, so Open sets the back buffers under these locks instead of
            // taking its own; the locks are released and taken again before drawing.
            if (!TryLockBoth()) return new TickResult(-1, false);
            try { Bind(w, h, false, locked: true); }
            finally { _softs[0].Unlock(); _images[0].Unlock(); }
        }

        // A refused lock just skips this frame; the next Tick tries again.
        if (!TryLockBoth()) return new TickResult(-1, false);
        var locked = true;
        try
        {
            var cam = new Earth.Camera(view, window);
            var (c, camUnit, rho) = Constants(cam, window, dpi, night, sun, sunLook);
            // The scale from MapZoom sets ViewZoom and also picks the border band passed to
            // Render.
            var scale = Earth.MapZoom(cam, view, window);
            c.ViewZoom = (float)scale;
            // Set(0) supplies the blur target's size for its dirty rect, while the earth's rect
            // uses the bound _size.
            var targets = _renderer.Set(0);
            _renderer.Render(0, in c, camUnit, rho, window, 160, night, borders ? Earth.BorderBand(scale) : null, fades, urban, roads);
            using (StallWatch.Time("WPF's copy of the card's frame (its dirty rects and unlocks)"))
            {
                _images[0].AddDirtyRect(new Int32Rect(0, 0, _size.Width, _size.Height));
                _softs[0].AddDirtyRect(new Int32Rect(0, 0, targets.SoftWidth, targets.SoftHeight));
                // locked is cleared before the unlocks, so if one of them throws, the finally
                // doesn't unlock a second time.
                locked = false;
                _softs[0].Unlock();
                _images[0].Unlock();
            }
        }
        finally { if (locked) { _softs[0].Unlock(); _images[0].Unlock(); } }
        // Shown and _views change only after a completed draw, so ShownView always names a view
        // that was rendered.
        _views[0] = view;
        Shown = 0;
        _drewCount++;

        return new TickResult(0, true);
    }

    /// <summary>
    /// Makes both images at the given pixel size, rebinding them when the size
    /// changed, the renderer resized its targets, or <paramref name="force"/>
    /// says the surfaces can't be trusted.
    /// </summary>
    private void Bind(int w, int h, bool force, bool locked = false)
    {
        // Resize is always called; the early return needs no target change, no force and an
        // unchanged size.
        if (!_renderer.Resize(w, h) && !force && _size == (w, h)) return;

        // Old surfaces are released before their textures, and the slots are nulled so that a
        // throw in Open leaves nothing for Free to release twice.
        for (var i = 0; i < 2 * 2; i++)
        {
            _surfaces[i]?.Dispose();
            _textures[i]?.Dispose();
            _surfaces[i] = null!;
            _textures[i] = null!;
        }

        // Only set 0 is opened: slots 0 and 1 are filled and slots 2 and 3 stay null.
        for (var set = 0; set < 1; set++)
        {
            var targets = _renderer.Set(set);
            Open(set * 2, (uint)w, (uint)h, targets.MainShared, _images[set], locked);
            Open(set * 2 + 1, (uint)targets.SoftWidth, (uint)targets.SoftHeight, targets.SoftShared, _softs[set], locked);
        }

        _size = (w, h); Shown = -1; Array.Clear(_views);
    }

    /// <summary>The frame constants for a view, the camera's unit vector and rho.</summary>
    internal static (FrameConstants C, double[] CamUnit, double Rho) Constants(
        EarthView view, Size window, double dpi, bool night, GeoPoint? sun = null, bool sunLook = false)
        => Constants(new Earth.Camera(view, window), window, dpi, night, sun, sunLook);

    internal static (FrameConstants C, double[] CamUnit, double Rho) Constants(
        Earth.Camera cam, Size window, double dpi, bool night, GeoPoint? sun, bool sunLook)
    {
        var (cam3, fwd, right, up, focal, px, py, rho) = cam.Axes;

        // len is the camera position's length, and CosRho = sqrt(1 - 1/len²), so len 2 gives
        // sqrt(0.75) ≈ 0.866; Focal, Px and Py are scaled by dpi into pixels, and Width and Height
        // round up to match the bound surface.
        var len = Math.Sqrt(cam3.X * cam3.X + cam3.Y * cam3.Y + cam3.Z * cam3.Z);
        var c = new FrameConstants
        {
            CamX = (float)cam3.X, CamY = (float)cam3.Y, CamZ = (float)cam3.Z, Focal = (float)(focal * dpi),
            FwdX = (float)fwd.X, FwdY = (float)fwd.Y, FwdZ = (float)fwd.Z, Px = (float)(px * dpi),
            RightX = (float)right.X, RightY = (float)right.Y, RightZ = (float)right.Z, Py = (float)(py * dpi),
            UpX = (float)up.X, UpY = (float)up.Y, UpZ = (float)up.Z, Dpi = (float)dpi,
            Width = (float)Math.Ceiling(window.Width * dpi), Height = (float)Math.Ceiling(window.Height * dpi),
            Night = night ? 1 : 0, Margin = 160f,
            CosRho = (float)Math.Sqrt(1 - 1 / (len * len)), CamLen = (float)len,
        };
        // The sun fields are set only when a sun point is given, and sunLook only matters then.
        if (sun is { } s)
        {
            var (sx, sy, sz) = Earth.SunWay(s);
            c.SunShade = 1; c.SunX = (float)sx; c.SunY = (float)sy; c.SunZ = (float)sz;
            c.SunLook = sunLook ? 1 : 0;
        }
        // CamUnit is the camera position divided by len, which makes it a unit vector.
        return (c, new[] { cam3.X / len, cam3.Y / len, cam3.Z / len }, rho);
    }

    private void Open(int slot, uint w, uint h, nint shared, D3DImage image, bool locked)
    {
        // Opens the renderer's shared target as a Direct3D 9 texture.
        var handle = shared;
        // A non-zero shared handle passed by ref makes CreateTexture open the renderer's existing
        // target instead of allocating a new one.
        _textures[slot] = _device9.CreateTexture(w, h, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default, ref handle);
        _surfaces[slot] = _textures[slot].GetSurfaceLevel(0);
        // When the caller already holds the lock, the back buffer is set directly; otherwise the
        // lock is taken for up to 100 ms and a refusal throws.
        if (locked) { image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surfaces[slot].NativePointer); return; }
        if (!Take(image, new Duration(TimeSpan.FromMilliseconds(100)))) throw new InvalidOperationException("WPF kept the earth's image locked");
        try { image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surfaces[slot].NativePointer); }
        finally { image.Unlock(); }
    }

    /// <summary>Dispose(false) also lets the card's devices go.</summary>
    public void Dispose() => Dispose(false);

    /// <param name="keepDevices">
    /// Whether the devices are kept for another surface instead of being
    /// disposed with this one.
    /// </param>
    public void Dispose(bool keepDevices)
    {
        if (_disposed) return;
        _disposed = true;
        _keepDevices = keepDevices;
        // Unsubscribing first keeps a late front-buffer return from rebinding surfaces that are
        // about to be freed.
        foreach (var image in _images.Concat(_softs)) image.IsFrontBufferAvailableChanged -= OnFrontBuffer;
        Restored = null; Failed = null;

        // An image whose lock is held elsewhere can't be unbound yet; those are
        // retried on a timer before the surfaces are freed.
        List<D3DImage> bound;
        try
        {
            // Images whose lock is held come back false from Unbind and are kept for retrying.
            bound = [.. _images.Concat(_softs).Where(image => !Unbind(image))];
        }
        catch (Exception exception)
        {
            Log.ForContext<GlobeSurface>().Warning(exception, "Letting the earth's images go failed; the card's devices are freed all the same");
            // After an exception no image is retried and Free runs at once.
            bound = [];
        }
        if (bound.Count == 0) { Free(); return; }

        var since = Stopwatch.GetTimestamp();
        // The timer runs on the images' dispatcher, because a D3DImage may only be touched on its
        // own thread.
        var later = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, _images[0].Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        later.Tick += (_, _) =>
        {
            try
            {
                bound.RemoveAll(Unbind);
                if (bound.Count > 0 && Stopwatch.GetElapsedTime(since) < UnbindFor)
                {
                    // The interval doubles up to one second (50, 100, 200, 400, 800, then 1000
                    // ms); once UnbindFor has passed, the surfaces are freed even if images are
                    // still bound.
                    later.Interval = TimeSpan.FromMilliseconds(Math.Min(1000, later.Interval.TotalMilliseconds * 2));
                    return;
                }
            }
            catch (Exception exception)
            {
                Log.ForContext<GlobeSurface>().Warning(exception, "Letting the earth's images go failed; the card's devices are freed all the same");
            }
            // This is reached on success, on timeout or after an exception, so Free runs exactly
            // once from the timer.
            later.Stop(); Free();
        };
        later.Start();
    }

    /// <summary>
    /// Takes an image's lock and sets its back buffer to nothing, so the
    /// surfaces may go. <c>false</c> when something else holds the lock.
    /// </summary>
    private static bool Unbind(D3DImage image)
    {
        // Nothing is waited on: a held lock returns false for Dispose's timer to retry, while a
        // failing SetBackBuffer still counts as unbound.
        if (!Take(image, NoWait)) return false;
        try { image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero); }
        catch (Exception exception) { Log.ForContext<GlobeSurface>().Debug(exception, "An earth image's surface couldn't be let go"); }
        finally { image.Unlock(); }
        return true;
    }

    /// <summary>
    /// Releases the surfaces and textures, and the devices unless they are kept.
    /// </summary>
    private void Free()
    {
        // Surfaces are released before textures, and each release is caught on its own, so one
        // failure doesn't stop the rest or the device release.
        foreach (var owned in _surfaces.Concat<IDisposable>(_textures))
        {
            try { owned?.Dispose(); } catch (Exception exception) { Log.ForContext<GlobeSurface>().Warning(exception, "Letting a piece of the globe's card go failed"); }
        }

        // The devices go only when they aren't kept, as set by Dispose(bool) or by Attach while
        // binding.
        if (!_keepDevices) _devices.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);
}
