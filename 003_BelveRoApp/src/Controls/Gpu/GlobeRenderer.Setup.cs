/*
 * Builds the fixed pipeline pieces: the blend state for layered drawing, immutable textures and
 * vertex buffers for ground data and border lines, and the per-set timing queries.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BelveRo.App.Controls.Gpu;

internal sealed partial class GlobeRenderer
{
    /// <summary>
    /// Premultiplied-alpha over: the result is source + destination * (1 - source alpha) for colour
    /// and alpha alike, so every source must carry colour already multiplied by its alpha.
    /// </summary>
    private static BlendDescription Over()
    {
        var description = default(BlendDescription);
        description.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = Blend.One,
            DestinationBlend = Blend.InverseSourceAlpha,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        return description;
    }

    /// <summary>Indexes one of the output target sets.</summary>
    public Targets Set(int index) => _sets[index]!;

    // An immutable BC4 texture from a decoded ground texture; the reduced mode skips the top level
    // when the next one is still whole blocks.
    private ID3D11ShaderResourceView Surface(Earth.GroundTexture t, bool reduced)
    {
        // Example: a 4096x2048 texture with several levels halves to 2048x1024, both multiples of
        // four, so first is 1 and the upload starts at 2048x1024 with one level fewer.
        var first = reduced && t.Levels.Count > 1 && t.Width / 2 % 4 == 0 && t.Height / 2 % 4 == 0 ? 1 : 0;
        var data = new SubresourceData[t.Levels.Count - first];
        for (var i = 0; i < data.Length; i++)
        {
            // The first element of each level is an offset into the block memory, and its second
            // is passed as the row pitch.
            data[i] = new SubresourceData(t.Blocks + t.Levels[first + i].Item1, (uint)t.Levels[first + i].Item2);
        }

        // The texture wrapper is released once the view exists; the view holds its own reference
        // to the texture.
        using var texture = _device.CreateTexture2D(new Texture2DDescription
        {
            Format = Format.BC4_UNorm,
            Width = (uint)(t.Width >> first),
            Height = (uint)(t.Height >> first),
            MipLevels = (uint)data.Length,
            ArraySize = 1,
            BindFlags = BindFlags.ShaderResource,
            Usage = ResourceUsage.Immutable,
            SampleDescription = new SampleDescription(1, 0),
        }, data);
        return _device.CreateShaderResourceView(texture);
    }

    // An immutable vertex buffer over native segment memory, or null when there are none.
    private ID3D11Buffer? Grounds(GlobeData.NativeSegments segments)
    {
        if (segments.Count == 0)
        {
            return null;
        }

        // The pointer must cover Count * SegmentData.Stride bytes, which is the size the buffer
        // reads at creation.
        var data = new BufferDescription((uint)(segments.Count * SegmentData.Stride), BindFlags.VertexBuffer, ResourceUsage.Immutable);
        return _device.CreateBuffer(data, new SubresourceData(segments.Pointer));
    }

    private (ID3D11Buffer Near, ID3D11Buffer Far, int Count) Borders(SegmentData[] night, SegmentData[] day)
    {
        // Near is built from the night lines and Far from the day lines, and both are drawn with
        // the night count.
        var near = _device.CreateBuffer(night, BindFlags.VertexBuffer);
        var far = _device.CreateBuffer(day, BindFlags.VertexBuffer);
        return (near, far, night.Length);
    }

    /// <summary>
    /// Four queries per set: a disjoint bracket around the frame, start and end timestamps, and an
    /// event issued last.
    /// </summary>
    private (ID3D11Query Disjoint, ID3D11Query Start, ID3D11Query End, ID3D11Query Done) Queries(int set) => (
        _device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint)),
        _device.CreateQuery(new QueryDescription(QueryType.Timestamp)),
        _device.CreateQuery(new QueryDescription(QueryType.Timestamp)),
        _device.CreateQuery(new QueryDescription(QueryType.Event)));
}
