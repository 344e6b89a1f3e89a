/*
 * Records one frame's commands. Commands binds the frame constants and ground textures and draws
 * the base globe with one covering triangle. It then layers coastlines, borders, roads, stars,
 * clouds and city lights according to the look and the zoom, adds the caller's fills, segments and
 * traffic, and finally runs the bloom through the two scratch textures into the set's soft target.
 * Fade caches the draw constants so repeated values are not rewritten, and every layer is drawn by
 * DrawSprites or DrawSegments as instanced quads.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BelveRo.App.Controls.Gpu;

internal sealed partial class GlobeRenderer
{
    private bool Commands(
        int into,
        in FrameConstants frame,
        double[] nadir,
        double horizon,
        Size window,
        double margin,
        bool night,
        (bool Near, bool Far)? borders,
        (bool Night, float Veil)? fades,
        bool urban,
        bool roadsOn)
    {
        var set = _sets[into];
        // Without targets nothing is recorded and no query is started, so Ready has nothing to
        // wait for.
        if (set is null || _q1View is null || _q2View is null)
        {
            return false;
        }

        if (_device.DeviceRemovedReason.Failure)
        {
            throw new InvalidOperationException("The graphics device was removed");
        }

        var queries = _queries[into];
        // The disjoint bracket and the start timestamp come before any draw, so the measured span
        // covers the whole frame.
        _ctx.Begin(queries.Disjoint);
        _ctx.End(queries.Start);

        _ctx.UpdateSubresource(frame, _frameCB);
        _ctx.RSSetState(_solid);
        _ctx.OMSetBlendState(null);

        // ── Pass 1: the full-resolution scene ──
        _ctx.RSSetViewport(0, 0, set.Width, set.Height);
        _ctx.OMSetRenderTargets(set.MainView);
        _ctx.VSSetConstantBuffer(0, _frameCB);
        _ctx.PSSetConstantBuffer(0, _frameCB);
        _ctx.VSSetConstantBuffer(2, _drawCB);
        _ctx.PSSetConstantBuffer(2, _drawCB);
        // Forcing the cache to -1 makes the next Fade call write _drawCB, and that write also
        // carries this frame's urban flag.
        float fade = -1, strength = -1;
        var urbanValue = urban ? 1f : 0f;
        (_fade, _strength, _urbanOn) = (fade, strength, urbanValue);
        Fade(0);
        _ctx.PSSetSampler(0, _wrap);
        _ctx.PSSetSampler(1, _clamp);
        _ctx.PSSetShaderResource(0, _coast);
        _ctx.PSSetShaderResource(2, _urban);
        _ctx.PSSetShaderResource(3, _nightLights);

        // The ground ramps for this zoom: the lights' strength and the two road strengths, the roads
        // zero when they are switched off.
        var (topoRamp, majorRamp, minorRamp) = Earth.GroundRamps(frame.ViewZoom);
        var topo = (float)topoRamp;
        var major = roadsOn ? (float)majorRamp : 0f;
        var minor = roadsOn ? (float)minorRamp : 0f;

        // Three vertices with no input layout or vertex buffer: the vertex shader builds the
        // covering triangle from the vertex index.
        _ctx.IASetInputLayout(null);
        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _ctx.VSSetShader(_fullVS);
        _ctx.PSSetShader(_basePS);
        _ctx.Draw(3, 0);

        // Everything after the base is blended over it, and strips of four vertices form each
        // segment or sprite quad.
        _ctx.OMSetBlendState(_over);
        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        // The day look draws coastlines twice, day lines then night lines, each with its own fade;
        // otherwise one buffer is chosen by the night flag.
        var detailed = frame.SunLook > 0.5f;
        if (detailed)
        {
            Fade(2);
            DrawSegments(_coastDay, _coastCount);
            Fade(1);
            DrawSegments(_coastNight, _coastCount);
        }
        else
        {
            DrawSegments(night ? _coastNight : _coastDay, _coastCount);
        }

        if (borders is { } visible)
        {
            if (visible.Far)
            {
                DrawBorders(_states, night, detailed);
            }

            DrawBorders(visible.Near ? _nearBorders : _farBorders, night, detailed);
        }

        // The roads, on the night side or in the day look.
        if ((night || detailed) && _roadsMajor is not null && _roadsMinor is not null)
        {
            // The fade is written even when the strength is zero, but nothing is drawn then; the
            // later Fade(0) restores full strength for the layers that follow.
            Fade(detailed ? 1 : 4, major);
            if (major > 0)
            {
                DrawSegments(_roadsMajor, _roadsMajorCount);
            }

            Fade(detailed ? 1 : 4, minor);
            if (minor > 0)
            {
                DrawSegments(_roadsMinor, _roadsMinorCount);
            }

            Fade(0);
        }

        // DrawSegments leaves the segment layout and shaders bound, so the sprite pipeline is
        // bound again here.
        _ctx.IASetInputLayout(_spriteLayout);
        _ctx.VSSetShader(_spriteVS);
        _ctx.PSSetShader(_spritePS);
        if (detailed)
        {
            Fade(3);
            DrawStars(window, margin);
            Fade(2);
            DrawSprites(_clouds, 0, _cloudCount);
            Fade(1, topo);
            if (topo > 0)
            {
                // Only the day look passes the sun, so only then are the sunlit tiles skipped.
                DrawLights(nadir, horizon, (frame.SunX, frame.SunY, frame.SunZ));
            }
        }
        else if (night)
        {
            DrawStars(window, margin);
            Fade(0, topo);
            if (topo > 0)
            {
                DrawLights(nadir, horizon, null);
            }
        }
        else
        {
            DrawSprites(_clouds, 0, _cloudCount);
        }

        Fade(0);

        // The fills, then the segment lines and the traffic sprites on top.
        if (_fillCount > 0 && _fills is not null)
        {
            // Each FillData entry is one vertex of a triangle list, so the topology switches to a
            // list here and back to strips for the segments that follow.
            _ctx.IASetInputLayout(_fillLayout);
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            _ctx.VSSetShader(_fillVS);
            _ctx.PSSetShader(_fillPS);
            _ctx.IASetVertexBuffer(0, _fills, (uint)FillData.Stride, 0);
            _ctx.Draw((uint)_fillCount, 0);
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
        }

        if (_segmentCount > 0 && _segments is not null)
        {
            DrawSegments(_segments, _segmentCount);
        }

        if (_trafficCount > 0 && _traffic is not null)
        {
            // The segments have just bound their own pipeline, so the sprite pipeline is restored
            // before traffic is drawn.
            _ctx.IASetInputLayout(_spriteLayout);
            _ctx.VSSetShader(_spriteVS);
            _ctx.PSSetShader(_spritePS);
            DrawSprites(_traffic, 0, _trafficCount);
        }

        // ── Bloom: brightness, horizontal blur, vertical blur at quarter resolution ──
        _ctx.OMSetBlendState(null);
        _ctx.IASetInputLayout(null);
        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _ctx.VSSetShader(_fullVS);
        _ctx.PSSetShader(_blurPS);
        _ctx.PSSetConstantBuffer(1, _blurCB);
        // Every bloom pass writes to a quarter-size target.
        _ctx.RSSetViewport(0, 0, set.SoftWidth, set.SoftHeight);

        // Pass one (Mode 1) reads the full-size scene, so its steps are full-size texels.
        var texel = new BlurConstants
        {
            StepX = 1f / set.Width,
            StepY = 1f / set.Height,
            OutW = set.SoftWidth,
            OutH = set.SoftHeight,
            Mode = 1,
        };
        Pass(_q1View, set.MainRead, texel);

        // Pass two blurs across only, one quarter-size texel per step, into _q2.
        texel.StepX = 1f / set.SoftWidth;
        texel.StepY = 0;
        texel.Mode = 0;
        Pass(_q2View, _q1Read!, texel);

        texel.StepX = 0;
        texel.StepY = 1f / set.SoftHeight;
        // Only the last pass sets Fades and the night and veil values; with no fades given, the
        // night flag follows the frame's look and the veil is zero.
        texel.Fades = 1;
        texel.Night = (fades?.Night ?? night) ? 1 : 0;
        texel.Veil = fades?.Veil ?? 0;
        Pass(set.SoftView, _q2Read!, texel);

        // The disjoint bracket closes after the end timestamp, because both timestamps must fall
        // inside it to be valid.
        _ctx.End(queries.End);
        _ctx.End(queries.Disjoint);
        _ctx.End(queries.Done);
        return true;
    }

    private void Pass(ID3D11RenderTargetView target, ID3D11ShaderResourceView source, BlurConstants c)
    {
        // Slot 1 is cleared before the target is bound because it may still hold the texture about
        // to be written, and a resource cannot be bound as input and output at once.
        _ctx.PSUnsetShaderResource(1);
        _ctx.OMSetRenderTargets(target);
        _ctx.UpdateSubresource(c, _blurCB);
        _ctx.PSSetShaderResource(1, source);
        _ctx.Draw(3, 0);
        // Clearing again after the draw leaves no scratch texture bound as input when it becomes
        // the next target.
        _ctx.PSUnsetShaderResource(1);
    }

    // One set in one colour, or in the day look the far lines then the near lines, each with its fade.
    private void DrawBorders((ID3D11Buffer Near, ID3D11Buffer Far, int Count) lines, bool night, bool detailed)
    {
        if (!detailed)
        {
            DrawSegments(night ? lines.Near : lines.Far, lines.Count);
            return;
        }

        Fade(2);
        DrawSegments(lines.Far, lines.Count);
        Fade(1);
        DrawSegments(lines.Near, lines.Count);
        Fade(0);
    }

    private void DrawStars(Size window, double margin)
    {
        // Only a new window size rebuilds the star buffer from GlobeData.Stars; a changed margin
        // alone does not.
        if (_stars is null || _starsFor != window)
        {
            _stars?.Dispose();
            var array = GlobeData.Stars(window, margin);
            _stars = _device.CreateBuffer(array, BindFlags.VertexBuffer);
            (_starCount, _starsFor) = (array.Length, window);
        }

        DrawSprites(_stars, 0, _starCount);
    }

    private void DrawLights(double[] nadir, double horizon, (float X, float Y, float Z)? sun)
    {
        // A tile is kept when its centre lies within horizon plus edge of the nadir. With a
        // horizon of pi/2, cut is cos(pi/2 + edge) = -sin(edge), so tiles just past the limb still
        // draw; capping the angle at pi keeps cut at -1 or above.
        const double edge = 0.12566370614359174;
        var cut = Math.Cos(Math.Min(Math.PI, horizon + edge));
        var dawn = Math.Sin(edge);
        foreach (var (begin, count, centre) in _lightTiles)
        {
            if (centre[0] * nadir[0] + centre[1] * nadir[1] + centre[2] * nadir[2] < cut)
            {
                continue; // wholly over the limb
            }

            // A tile is dropped as day side only when the dot product of its centre with the sun
            // vector exceeds sin(edge), which leaves a band past the terminator drawn.
            if (sun is { } s && centre[0] * s.X + centre[1] * s.Y + centre[2] * s.Z > dawn)
            {
                continue; // day side
            }

            // Each tile is one instance range of the shared light buffer.
            DrawSprites(_lights, begin, count);
        }
    }

    // The fade and the strength change a few times per frame; only write the draw constants when
    // they do.
    private void Fade(float fade, float strength = 1)
    {
        // Equal values skip the upload. _urbanOn travels with every write, so it reaches the card
        // only when fade or strength changes, which the -1 reset in Commands forces once per
        // frame.
        if (fade != _fade || strength != _strength)
        {
            (_fade, _strength) = (fade, strength);
            _ctx.UpdateSubresource(new DrawConstants { Fade = fade, Strength = strength, Urban = _urbanOn }, _drawCB);
        }
    }

    internal byte[] ReadBackForTest(int set)
    {
        var target = _sets[set] ?? throw new InvalidOperationException("No frame drawn into that set");
        using var staging = _device.CreateTexture2D(new Texture2DDescription
        {
            Format = Format.B8G8R8A8_UNorm,
            Width = (uint)target.Width,
            Height = (uint)target.Height,
            MipLevels = 1,
            ArraySize = 1,
            CPUAccessFlags = CpuAccessFlags.Read,
            BindFlags = BindFlags.None,
            Usage = ResourceUsage.Staging,
            SampleDescription = new SampleDescription(1, 0),
        });
        // Mapping the staging copy for reading waits until the card has finished the copy.
        _ctx.CopyResource(staging, target.Main);
        var map = _ctx.Map(staging, 0, MapMode.Read);
        try
        {
            var bytes = new byte[target.Width * target.Height * 4];
            // Rows are copied one at a time because the mapped row pitch can exceed Width * 4; the
            // result is tightly packed BGRA.
            for (var row = 0; row < target.Height; row++)
            {
                Marshal.Copy(map.DataPointer + (nint)((nint)row * map.RowPitch), bytes, row * target.Width * 4, target.Width * 4);
            }

            return bytes;
        }
        finally
        {
            _ctx.Unmap(staging, 0);
        }
    }

    // ── Drawing primitives ──

    /// <summary>Instanced sprites (lights, stars, clouds, traffic).</summary>
    private void DrawSprites(ID3D11Buffer buffer, int start, int count)
    {
        if (count == 0)
        {
            return;
        }

        _ctx.IASetVertexBuffer(0, buffer, (uint)SpriteData.Stride, 0);
        // Four strip vertices per instance make a quad; start is the first instance, so a range of
        // a buffer can be drawn without rebinding.
        _ctx.DrawInstanced(4, (uint)count, 0, (uint)start);
    }

    /// <summary>Instanced line segments, four strip vertices each.</summary>
    private void DrawSegments(ID3D11Buffer buffer, int count)
    {
        if (count == 0)
        {
            return;
        }

        // The whole segment pipeline is bound on every call, so callers need not restore it, but
        // they must rebind their own pipeline afterwards.
        _ctx.IASetInputLayout(_segmentLayout);
        _ctx.IASetVertexBuffer(0, buffer, (uint)SegmentData.Stride, 0);
        _ctx.VSSetShader(_segmentVS);
        _ctx.PSSetShader(_segmentPS);
        _ctx.DrawInstanced(4, (uint)count, 0, 0);
    }
}
