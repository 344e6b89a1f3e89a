/*
 * Covers the renderer's start and end. Warm draws one frame into set 0, waits up to two seconds
 * for the card and then clears the frame counter and timing. The byte properties report the card
 * memory of the static textures. Dispose releases every object, with the device last.
 */
using System.Diagnostics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BelveRo.App.Controls.Gpu;

internal sealed partial class GlobeRenderer
{
    public void Warm(
        in FrameConstants frame,
        double[] nadir,
        double horizon,
        System.Windows.Size window,
        double margin,
        bool night)
    {
        // Render submits nothing if Resize has not yet built set 0; Busy is then false and the
        // wait below ends at once.
        Render(0, in frame, nadir, horizon, window, margin, night);
        // The deadline is two seconds ahead on the Stopwatch clock; the loop polls every
        // millisecond until Ready collects the frame or time runs out.
        var end = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 2;
        while (Busy && Ready() < 0 && Stopwatch.GetTimestamp() < end)
        {
            Thread.Sleep(1);
        }

        // If the card has not finished, the set stays busy and a later Ready call collects it.
        if (Busy)
        {
            Serilog.Log.ForContext<GlobeRenderer>().Information(
                "The globe's warm-up frame ({Look}) wasn't finished by the card in 2 s",
                night ? "night" : "day");
        }

        // The warm-up frame is not one the user sees; drop its count and its timing before the card
        // is handed over.
        Frames = 0;
        LastGpuMs = null;
    }

    // Card memory of the static ground textures, counted per mip level (BC4 at 8 bytes a 4x4 block,
    // any other format at one byte a texel).
    internal long GroundBytes => Bytes(_urban) + Bytes(_nightLights);
    internal long CoastBytes => Bytes(_coast);
    internal (int Major, int Minor) RoadCounts => (_roadsMajorCount, _roadsMinorCount);

    /// <summary>
    /// Each level halves both sides, floored at one texel. A 1024x512 BC4 level costs 256*128*8 =
    /// 262144 bytes, and its 512x256 next level costs 128*64*8 = 65536.
    /// </summary>
    private static long Bytes(ID3D11ShaderResourceView view)
    {
        // Both the resource and its texture interface are released once the description has been
        // read.
        using var resource = view.Resource;
        using var texture = resource.QueryInterface<ID3D11Texture2D>();
        var d = texture.Description;
        long total = 0;
        for (var mip = 0; mip < (int)d.MipLevels; mip++)
        {
            var w = Math.Max(1, (int)d.Width >> mip);
            var h = Math.Max(1, (int)d.Height >> mip);
            total += d.Format == Format.BC4_UNorm
                ? (long)((w + 3) / 4) * ((h + 3) / 4) * 8
                : (long)w * h;
        }

        return total;
    }

    /// <summary>
    /// Releases targets and per-frame buffers first, then static geometry, pipeline states and
    /// shaders. The context's state is cleared and flushed before the context and the device go, so
    /// nothing is left bound to them.
    /// </summary>
    public void Dispose()
    {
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
        _stars?.Dispose();
        _segments?.Dispose();
        _traffic?.Dispose();
        _fills?.Dispose();
        foreach (var query in _queries ?? [])
        {
            query.Disjoint?.Dispose();
            query.Start?.Dispose();
            query.End?.Dispose();
            query.Done?.Dispose();
        }

        _lights?.Dispose();
        _clouds?.Dispose();
        _coastNight?.Dispose();
        _coastDay?.Dispose();
        _coast?.Dispose();
        _urban?.Dispose();
        _nightLights?.Dispose();
        _roadsMajor?.Dispose();
        _roadsMinor?.Dispose();
        foreach (var set in new[] { _farBorders, _nearBorders, _states })
        {
            set.Near?.Dispose();
            set.Far?.Dispose();
        }

        _over?.Dispose();
        _solid?.Dispose();
        _wrap?.Dispose();
        _clamp?.Dispose();
        _frameCB?.Dispose();
        _blurCB?.Dispose();
        _drawCB?.Dispose();
        _spriteLayout?.Dispose();
        _segmentLayout?.Dispose();
        _fillLayout?.Dispose();
        _fullVS?.Dispose();
        _spriteVS?.Dispose();
        _segmentVS?.Dispose();
        _fillVS?.Dispose();
        _basePS?.Dispose();
        _spritePS?.Dispose();
        _segmentPS?.Dispose();
        _fillPS?.Dispose();
        _blurPS?.Dispose();
        _ctx.ClearState();
        _ctx.Flush();
        _ctx.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Every render target is 32-bit BGRA with one level and no multisampling, bindable as both
    /// output and shader input so a pass can read what the previous one wrote.
    /// </summary>
    private ID3D11Texture2D Texture(int w, int h, bool shared) =>
        _device.CreateTexture2D(new Texture2DDescription
        {
            Format = Format.B8G8R8A8_UNorm,
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            Usage = ResourceUsage.Default,
            SampleDescription = new SampleDescription(1, 0),
            MiscFlags = shared ? ResourceOptionFlags.Shared : ResourceOptionFlags.None,
        });
}
