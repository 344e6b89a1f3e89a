/*
 * Keeps one Direct3D 11 device with the buffers, textures and queries a globe frame needs, and
 * moves each frame through a fixed cycle. The Set methods upload the per-view overlays into
 * dynamic buffers that grow on demand, and Resize builds the output targets and the quarter-size
 * bloom scratch. Render records a frame into a target set, flushes it and marks it in flight in
 * _drawing. Ready later polls that frame's queries, records the card's time and frees the set.
 * Busy, Drain and Removed let the host avoid overlapping frames and notice a lost device.
 */
using System.Windows;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BelveRo.App.Controls.Gpu;

/// <summary>Draws the globe scene with one Direct3D 11 device: every frame is constant buffer updates,
/// instanced draws and a three-pass bloom into shareable textures.</summary>
internal sealed partial class GlobeRenderer : IDisposable
{
    // One device, one immediate context and the pipeline objects they need.
    private readonly ID3D11Device _device;
    /// <summary>
    /// _ctx is the device's immediate context; every upload, draw and query in the class goes
    /// through it, and an immediate context is not thread-safe, so all calls must come from one
    /// thread.
    /// </summary>
    private readonly ID3D11DeviceContext _ctx;
    private readonly ID3D11VertexShader _fullVS, _spriteVS, _segmentVS, _fillVS;
    private readonly ID3D11PixelShader _basePS, _spritePS, _segmentPS, _fillPS, _blurPS;

    // Filled triangles drawn before the segment lines; the buffer is recreated only when the list
    // outgrows it.
    private readonly ID3D11InputLayout _fillLayout;
    private ID3D11Buffer? _fills;
    private int _fillCount, _fillRoom;

    private readonly ID3D11InputLayout _spriteLayout, _segmentLayout;
    /// <summary>
    /// Holds the FrameConstants, written once at the start of each frame and bound to slot 0 of
    /// both shader stages.
    /// </summary>
    private readonly ID3D11Buffer _frameCB;
    /// <summary>
    /// _blurCB carries each bloom pass's BlurConstants in pixel slot 1; _drawCB sits in slot 2 of
    /// both stages and is written only by Fade.
    /// </summary>
    private readonly ID3D11Buffer _blurCB, _drawCB;
    /// <summary>
    /// The fade and strength last written to _drawCB; Commands resets both to -1 each frame, so the
    /// first Fade call always writes.
    /// </summary>
    private float _fade, _strength;

    // Whether the urban texture shows: set once per frame together with the reset of the fade cache,
    // and carried in every write of the draw constants.
    private float _urbanOn;
    private readonly ID3D11SamplerState _wrap, _clamp;
    private readonly ID3D11BlendState _over;
    private readonly ID3D11RasterizerState _solid;
    private readonly ID3D11ShaderResourceView _coast, _urban, _nightLights;

    // Road lines in two buffers, the major drawn first; a zero count draws nothing.
    private readonly ID3D11Buffer? _roadsMajor;
    private readonly ID3D11Buffer? _roadsMinor;
    private readonly int _roadsMajorCount;
    private readonly int _roadsMinorCount;
    private readonly ID3D11Buffer _lights, _clouds;
    private readonly ID3D11Buffer _coastNight, _coastDay;
    private readonly (ID3D11Buffer Near, ID3D11Buffer Far, int Count) _farBorders, _nearBorders, _states;

    // Ranges of the light buffer, one per tile, each with its outward centre so a frame can skip the
    // tiles over the limb and, in the day look, those on the sunlit side.
    private readonly (int Begin, int Count, double[] Centre)[] _lightTiles;
    private readonly int _cloudCount, _coastCount;
    /// <summary>
    /// Stars are rebuilt whenever the window size changes; segments are the caller's lines,
    /// uploaded by SetSegments.
    /// </summary>
    private ID3D11Buffer? _stars, _segments;
    private int _starCount, _segmentCount, _segmentCapacity;
    /// <summary>
    /// The window size the star buffer was built for; any other size makes DrawStars rebuild it.
    /// </summary>
    private Size _starsFor;

    // The output target set and the shared blur scratch at quarter resolution.
    private readonly Targets?[] _sets = new Targets?[1];
    /// <summary>
    /// One query tuple per target set, indexed like _sets: a disjoint bracket, start and end
    /// timestamps, and an event that Ready polls.
    /// </summary>
    private readonly (ID3D11Query Disjoint, ID3D11Query Start, ID3D11Query End, ID3D11Query Done)[] _queries;
    /// <summary>
    /// Index of the set whose frame was submitted and not yet collected, or -1. Render sets it;
    /// Ready, Drain and Resize clear it.
    /// </summary>
    private int _drawing = -1;
    /// <summary>
    /// Two non-shared quarter-size scratch textures the bloom moves through: brightness into _q1,
    /// the horizontal blur into _q2.
    /// </summary>
    private ID3D11Texture2D? _q1, _q2;
    private ID3D11RenderTargetView? _q1View, _q2View;
    private ID3D11ShaderResourceView? _q1Read, _q2Read;
    private ID3D11Buffer? _traffic;
    private int _trafficCount, _trafficRoom;

    /// <summary>The card's last frame in milliseconds (its own clock, which can disagree with the host clock).</summary>
    public double? LastGpuMs { get; private set; }

    /// <summary>
    /// Counts only frames that were actually submitted; Warm resets it to zero.
    /// </summary>
    public int Frames { get; private set; }

    public bool Reduced { get; }

    /// <summary>Resizes the targets; the caller must not have a frame in flight. Returns whether
    /// anything changed.</summary>
    public bool Resize(int width, int height)
    {
        // Only set 0 is compared, because all sets are always rebuilt together at one size.
        var first = _sets[0];
        if (first is not null && first.Width == width && first.Height == height)
        {
            return false;
        }

        // The old targets and scratch are released before the new ones are made, which is why no
        // frame may be in flight. _drawing is cleared so that Ready never polls a dropped frame.
        foreach (var set in _sets)
        {
            set?.Dispose();
        }

        _q1Read?.Dispose();
        _q1View?.Dispose();
        _q1?.Dispose();
        _q2Read?.Dispose();
        _q2View?.Dispose();
        _q2?.Dispose();
        _drawing = -1;

        // Quarter size, rounded up and never below one texel: a width of 1001 gives (1001+3)/4 =
        // 251, and a width of 0 still gives 1.
        var softWidth = Math.Max(1, (width + 3) / 4);
        var softHeight = Math.Max(1, (height + 3) / 4);
        for (var i = 0; i < _sets.Length; i++)
        {
            // Main and soft textures are created shareable, so each carries a handle another
            // device can open; the handle is read once here and kept in the set.
            var main = Texture(width, height, shared: true);
            var soft = Texture(softWidth, softHeight, shared: true);
            _sets[i] = new Targets
            {
                Main = main,
                MainView = _device.CreateRenderTargetView(main),
                MainRead = _device.CreateShaderResourceView(main),
                Soft = soft,
                SoftView = _device.CreateRenderTargetView(soft),
                Width = width,
                Height = height,
                SoftWidth = softWidth,
                SoftHeight = softHeight,
                MainShared = Shared(main),
                SoftShared = Shared(soft),
            };
        }

        // The scratch textures are used only on this device, so they are not shared, and one pair
        // serves every set.
        var q1 = Texture(softWidth, softHeight, shared: false);
        var q2 = Texture(softWidth, softHeight, shared: false);
        _q1 = q1; _q2 = q2;
        _q1View = _device.CreateRenderTargetView(q1);
        _q1Read = _device.CreateShaderResourceView(q1);
        _q2View = _device.CreateRenderTargetView(q2);
        _q2Read = _device.CreateShaderResourceView(q2);
        return true;

        static nint Shared(ID3D11Texture2D tex)
        {
            // The handle comes from the texture's DXGI interface; the interface wrapper is
            // released and only the handle value is kept.
            using var idxgi = tex.QueryInterface<IDXGIResource>();
            return idxgi.SharedHandle;
        }
    }

    /// <summary>Uploads the fill triangles to one dynamic buffer, grown only when the list outgrows
    /// the room it had.</summary>
    public void SetFills(ReadOnlySpan<FillData> fills)
    {
        // The count is stored even when it is zero, so an empty list stops the fills being drawn
        // while the old buffer stays for reuse.
        _fillCount = fills.Length;
        if (fills.Length == 0)
        {
            return;
        }

        if (_fills is null || _fillRoom < fills.Length)
        {
            _fills?.Dispose();
            // Room is half again the request, at least 768: 1000 fills allocate room for 1500, so
            // small growth does not recreate the buffer every frame.
            _fillRoom = Math.Max(768, fills.Length * 3 / 2);
            _fills = _device.CreateBuffer(new BufferDescription((uint)(_fillRoom * FillData.Stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        }

        // WriteDiscard hands back fresh memory, so only the first Length entries are valid;
        // Commands draws exactly _fillCount of them.
        var map = _ctx.Map(_fills, MapMode.WriteDiscard);
        try
        {
            fills.CopyTo(map.AsSpan<FillData>(fills.Length));
        }
        finally
        {
            _ctx.Unmap(_fills);
        }
    }

    internal int FillCount => _fillCount;

    /// <summary>Uploads the traffic sprites to their buffer, grown like <see cref="SetFills"/>'.</summary>
    public void SetTraffic(ReadOnlySpan<SpriteData> traffic)
    {
        _trafficCount = traffic.Length;
        if (traffic.Length == 0)
        {
            return;
        }

        if (_traffic is null || _trafficRoom < traffic.Length)
        {
            _traffic?.Dispose();
            // At least 64 entries, otherwise half again the request: 100 sprites make room for
            // 150.
            _trafficRoom = Math.Max(64, traffic.Length * 3 / 2);
            _traffic = _device.CreateBuffer(new BufferDescription((uint)(_trafficRoom * SpriteData.Stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        }

        var map = _ctx.Map(_traffic, MapMode.WriteDiscard);
        try
        {
            traffic.CopyTo(map.AsSpan<SpriteData>(traffic.Length));
        }
        finally
        {
            _ctx.Unmap(_traffic);
        }
    }

    internal int TrafficCount => _trafficCount;

    public void SetSegments(ReadOnlySpan<SegmentData> segments)
    {
        // An empty list sets the count to zero and keeps the buffer, so nothing is drawn but no
        // memory is freed.
        _segmentCount = segments.Length;
        if (segments.Length == 0)
        {
            return;
        }

        if (_segments is null || _segmentCapacity < segments.Length)
        {
            _segments?.Dispose();
            // Segments double instead of growing by half, with a floor of 256: 300 segments
            // allocate room for 600.
            _segmentCapacity = Math.Max(256, segments.Length * 2);
            _segments = _device.CreateBuffer(new BufferDescription((uint)(_segmentCapacity * SegmentData.Stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        }

        var map = _ctx.Map(_segments, MapMode.WriteDiscard);
        try
        {
            segments.CopyTo(map.AsSpan<SegmentData>(segments.Length));
        }
        finally
        {
            _ctx.Unmap(_segments);
        }
    }

    /// <summary>Whether a submitted frame has not yet been collected by <see cref="Ready"/>.</summary>
    public bool Busy => _drawing >= 0;

    internal int SegmentCount => _segmentCount;

    /// <summary>Whether the card itself has been lost (driver reset, sleep).</summary>
    public bool Removed => _device.DeviceRemovedReason.Failure;

    public void Drain()
    {
        if (_drawing < 0)
        {
            return;
        }

        // Ready collects the frame only if the card has finished it; _drawing is cleared either
        // way, so an unfinished frame is given up and its timing is never read.
        Ready();
        _drawing = -1;
    }

    /// <summary>The drawn frame's set number once the card has finished it, or -1 when nothing is
    /// ready.</summary>
    public int Ready()
    {
        if (_drawing < 0)
        {
            return -1;
        }

        if (_device.DeviceRemovedReason.Failure)
        {
            throw new InvalidOperationException($"The graphics device was removed ({_device.DeviceRemovedReason})");
        }

        var queries = _queries[_drawing];
        // The done flag is the frame's last command; if it isn't done the others aren't either.
        if (!_ctx.IsDataAvailable(queries.Done))
        {
            return -1;
        }

        // Timing is taken only when the disjoint query reports a steady clock; otherwise LastGpuMs
        // keeps the previous frame's value.
        if (_ctx.IsDataAvailable(queries.Disjoint)
            && _ctx.GetData<QueryDataTimestampDisjoint>(queries.Disjoint, out var disjoint)
            && !disjoint.Disjoint
            && _ctx.GetData<ulong>(queries.Start, out var start)
            && _ctx.GetData<ulong>(queries.End, out var end))
        {
            // Ticks become milliseconds through the reported frequency: 5,000,000 ticks at
            // 1,000,000,000 Hz give 5 ms.
            LastGpuMs = (double)(end - start) * 1000.0 / disjoint.Frequency;
        }

        // Clearing _drawing frees the set, so the caller may draw into it again.
        var readySet = _drawing;
        _drawing = -1;
        return readySet;
    }

    /// <summary>
    /// Records one frame into the given set: the scene at full resolution, then the three-pass bloom
    /// at quarter resolution, and flushes it to the card. Nothing is submitted when the set has no
    /// targets yet.
    /// </summary>
    public void Render(
        int into,
        in FrameConstants frame,
        double[] nadir,
        double horizon,
        Size window,
        double margin,
        bool night,
        (bool Near, bool Far)? borders = null,
        (bool Night, float Veil)? fades = null,
        bool urban = true,
        bool roads = true)
    {
        bool drawn;
        using (StallWatch.Time("the card's draw commands"))
        {
            // Commands returns false when the set has no targets yet; recording and flushing are
            // timed separately under StallWatch.
            drawn = Commands(into, in frame, nadir, horizon, window, margin, night, borders, fades, urban, roads);
        }

        if (!drawn)
        {
            return;
        }

        using (StallWatch.Time("the card's flush"))
        {
            // Flush submits the recorded commands now, so the Done event can complete before later
            // polls of Ready.
            _ctx.Flush();
        }

        // The set is marked busy only after a submission, so Ready never polls queries that were
        // never issued.
        _drawing = into;

        Frames++;
    }
}
