/*
 * The three kinds of vertex the globe's renderer draws from, copied byte for byte into its vertex
 * buffers. Sequential layout with 4-byte packing keeps the fields in declared order; Stride is each
 * one's size in bytes. Positions are on the unit sphere (Earth radii), colours premultiplied by
 * their alpha.
 */
using System.Runtime.InteropServices;

namespace BelveRo.App.Controls.Gpu;

/// <summary>One line piece from A to B: its width in pixels, its colour, and where it falls along its line for dashing.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct SegmentData
{
    public static readonly int Stride = Marshal.SizeOf<SegmentData>();

    public float Ax, Ay, Az;
    public float Bx, By, Bz;
    public float Width;
    public float R, G, B, A;
    /// <summary>1 for a piece drawn into the soft (blurred) layer as well, 0 for the sharp one only.</summary>
    public float Soft;
    /// <summary>The distance along the whole line at A; with DashOn and DashOff (0: solid) it places the dashes.</summary>
    public float Along, DashOn, DashOff;
}

/// <summary>One sprite (a light, a cloud, a star, an aircraft): its centre, its radii, how it grows with the zoom, its colour and kind.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct SpriteData
{
    public static readonly int Stride = Marshal.SizeOf<SpriteData>();

    public float X, Y, Z;
    public float Rx, Ry;
    public float Grow;
    public float R, G, B, A;
    public uint Kind;
}

/// <summary>One corner of a filled triangle (a covered country), with its colour.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct FillData
{
    public static readonly int Stride = Marshal.SizeOf<FillData>();

    public float X, Y, Z;
    public float R, G, B, A;
}
