/*
 * Creates and owns one set of Direct3D 9Ex objects for the globe, and judges when to give them up.
 * GlobeDevices.Make builds the Direct3D object, a device on the card that shows the window, and a
 * GlobeRenderer. The caller then polls Lost and Moved to learn when that set must be disposed and
 * made again. GlobeHolds keeps separate counts: Judge decides from frame statistics whether
 * stalled drawing should hand over to another card, Counted records each such asking and spaces
 * out the next, and Drew forgets them after a long clean run.
 */
using System.Diagnostics;
using Serilog;
using Vortice.Direct3D9;

namespace BelveRo.App.Controls.Gpu;

/// <summary>
/// One round of the globe's graphics — the card's Direct3D 9Ex pair and the drawing's own copies
/// of the world.
/// </summary>
internal sealed class GlobeDevices : IDisposable
{
    /// <summary>
    /// Set by the first Dispose, so later calls release nothing a second time.
    /// </summary>
    private bool _disposed;

    public IDirect3D9Ex D3d9 { get; }
    public IDirect3DDevice9Ex Device9 { get; }
    public GlobeRenderer Renderer { get; }

    /// <summary>
    /// The adapter LUID read when the devices were made; Moved compares the window's current
    /// adapter against it.
    /// </summary>
    public long AdapterLuid { get; }
    /// <summary>The card's name as the system calls it.</summary>
    public string AdapterName { get; }
    /// <summary>
    /// How long Make took, from its first step to the finished set, including resizing and warming.
    /// </summary>
    public TimeSpan MadeIn { get; }

    private GlobeDevices(IDirect3D9Ex d3d9, IDirect3DDevice9Ex device9, GlobeRenderer renderer, long luid, string name, TimeSpan madeIn)
    {
        D3d9 = d3d9; Device9 = device9; Renderer = renderer;
        AdapterLuid = luid; AdapterName = name; MadeIn = madeIn;
    }

    /// <summary>A device pair on the card the window is on, and the drawing's own copies of the world.</summary>
    public static GlobeDevices Make(nint window, nint deviceWindow, GlobeData.Made data, System.Windows.Size size, double dpi, EarthView? view, bool reduced = false)
    {
        // Started before anything is created, so MadeIn covers device creation, resizing and
        // warming.
        var began = Stopwatch.GetTimestamp();
        IDirect3D9Ex? d3d9 = null;
        IDirect3DDevice9Ex? device9 = null;
        GlobeRenderer? renderer = null;
        try
        {
            d3d9 = D3D9.Direct3DCreate9Ex();
            var ordinal = GlobeSurface.AdapterOf(d3d9, window);
            var luid = GlobeSurface.Luid(d3d9, ordinal);
            var name = d3d9.GetAdapterIdentifier(ordinal).Description;
            // The swap chain is a windowed 1 by 1 back buffer with an unknown format, which in
            // windowed mode takes the display's current format.
            var presentation = new PresentParameters
            {
                Windowed = true, SwapEffect = SwapEffect.Discard,
                DeviceWindowHandle = deviceWindow, PresentationInterval = PresentInterval.Default,
                BackBufferWidth = 1, BackBufferHeight = 1, BackBufferFormat = Format.Unknown,
            };
            // FpuPreserve keeps Direct3D from switching the thread's floating-point unit to single
            // precision, which would change double arithmetic elsewhere in the process.
            // Multithreaded lets the device be called from more than one thread.
            device9 = d3d9.CreateDeviceEx(ordinal, Vortice.Direct3D9.DeviceType.Hardware, deviceWindow,
                CreateFlags.Multithreaded | CreateFlags.FpuPreserve | CreateFlags.HardwareVertexProcessing | CreateFlags.NoWindowChanges, presentation);
            renderer = new GlobeRenderer(luid, data, reduced);
            // The size is in device-independent units; multiplying by dpi and rounding up gives
            // whole pixels. For example, a width of 300.5 at 1.25 gives 375.625, so 376.
            var backingWidth = (int)Math.Ceiling(size.Width * dpi);
            var backingHeight = (int)Math.Ceiling(size.Height * dpi);
            // A window with no area yet, with either side under one pixel, gets no resize and no
            // warming, but the renderer is still returned.
            if (backingWidth >= 1 && backingHeight >= 1)
            {
                renderer.Resize(backingWidth, backingHeight);
                // Warm runs once for night and once for day, each with that look's constants, and
                // runs only when a view is given.
                if (view is not null) foreach (var night in new[] { true, false })
                {
                    var (constants, axis, scale) = GlobeSurface.Constants(view, size, dpi, night);
                    renderer.Warm(in constants, axis, scale, size, 160, night);
                }
            }
            return new GlobeDevices(d3d9, device9, renderer, luid, name, Stopwatch.GetElapsedTime(began));
        }
        catch
        {
            // Whatever was made before the failure is released, newest first, and the original
            // exception is rethrown unchanged.
            renderer?.Dispose();
            device9?.Dispose();
            d3d9?.Dispose();
            throw;
        }
    }

    /// <summary>Whether the card's devices are gone — taken, or the window's end moved on to another card.</summary>
    public bool Lost(nint window)
    {
        try
        {
            // A renderer that reports its device removed settles the answer without asking
            // Direct3D.
            if (Renderer.Removed)
            {
                return true;
            }

            // The result depends only on whether this call throws; if it returns normally, the
            // devices are kept.
            Device9.CheckDeviceState(window);
            return false;
        }
        catch (Exception ex)
        {
            // A check that can't be made means the devices must be remade; not an error to report.
            Log.ForContext<GlobeDevices>().Debug(ex, "The globe's card's devices couldn't be checked; they're made again");
            return true;
        }
    }

    /// <summary>Whether the window's end has moved to another card.</summary>
    public bool Moved(nint window) => GlobeSurface.Luid(D3d9, GlobeSurface.AdapterOf(D3d9, window)) != AdapterLuid;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // The renderer is released first, then the device, then the Direct3D object that made it.
        // Each failure is logged and the loop goes on, so one failed release doesn't keep the rest
        // alive.
        foreach (var piece in new IDisposable[] { Renderer, Device9, D3d9 })
        {
            try { piece.Dispose(); }
            catch (Exception ex) { Log.ForContext<GlobeDevices>().Warning(ex, "Letting a device of the globe's card go failed"); }
        }
    }
}

/// <summary>Counts the askings for another card, and judges when frames coming up empty are for good.</summary>
internal sealed class GlobeHolds
{
    /// <summary>How many askings within the window count as for good.</summary>
    public const int ForGood = 5;

    /// <summary>How many frames a second count as drawing steadily.</summary>
    public const double SteadyFramesPerSecond = 20d;

    /// <summary>How long frames may come up empty before it's for good — to say so, and for another card to be asked for.</summary>
    public static readonly TimeSpan TooLong = TimeSpan.FromSeconds(3);

    /// <summary>How long apart the globe asks again.</summary>
    public static readonly TimeSpan[] BackOff =
        [TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10)];

    /// <summary>How far back the globe remembers it asked.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    /// <summary>How long drawing clean lets the count of askings go.</summary>
    public static readonly TimeSpan ForgottenAfter = TimeSpan.FromMinutes(10);

    /// <summary>The longest gap between frames that still counts as drawing steadily.</summary>
    public static readonly TimeSpan SteadyMaxGap = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The times of askings within the last Window, in the order they were counted; Counted prunes
    /// this list and appends to it.
    /// </summary>
    private readonly List<TimeSpan> _counted = [];
    /// <summary>
    /// When the current run of clean drawing began; null while no run is being timed.
    /// </summary>
    private TimeSpan? _cleanSince;

    public int Count => _counted.Count;

    /// <summary>Whether frames have come up empty for long enough to hand over, or the globe has only fallen behind.</summary>
    public static HoldVerdict Judge(PresenceLevel level, TimeSpan heldFor, int frames, TimeSpan measured, TimeSpan longestGap)
    {
        // Returns Wait unless presence is Full, frames have been held for more than TooLong, and
        // the measuring span is at least TooLong.
        if (level != PresenceLevel.Normal || heldFor <= TooLong || measured < TooLong)
        {
            return HoldVerdict.Wait;
        }

        // Steady drawing means at least 20 frames per measured second with no gap over 250 ms; for
        // example, a 4 s measurement needs 80 frames. Held frames during steady drawing give
        // HandOver, and otherwise the globe is only Behind.
        return frames >= SteadyFramesPerSecond * measured.TotalSeconds && longestGap <= SteadyMaxGap
            ? HoldVerdict.HandOver
            : HoldVerdict.Behind;
    }

    /// <summary>Registers an asking — whether it was for good — and says how long before the next.</summary>
    public TimeSpan? Counted(TimeSpan now)
    {
        // Askings older than an hour are dropped before this one is added, so the count covers
        // only the last hour.
        _counted.RemoveAll(at => now - at > Window);
        _counted.Add(now);
        // Any asking breaks the clean run, so Drew starts its timing again.
        _cleanSince = null;
        // The first asking returns 10 s, the second 30 s, the third 2 min and the fourth 10 min. A
        // fifth within the hour returns null, with no wait given.
        return _counted.Count >= 5 ? null : BackOff[Math.Min(_counted.Count, BackOff.Length) - 1];
    }

    /// <summary>Lets the count of askings go again once the globe has been drawn clean for long enough.</summary>
    public void Drew(TimeSpan now)
    {
        // With nothing counted there is nothing to forget, so no clean run is timed.
        if (_counted.Count == 0)
        {
            return;
        }

        // The first clean frame after an asking starts the run. For example, a run that starts at
        // 5 min clears the count on the first Drew at 15 min or later.
        _cleanSince ??= now;
        if (now - _cleanSince.Value >= ForgottenAfter)
        {
            Clear();
        }
    }

    /// <summary>Lets the count of askings go.</summary>
    public void Clear()
    {
        _counted.Clear();
        _cleanSince = null;
    }
}
