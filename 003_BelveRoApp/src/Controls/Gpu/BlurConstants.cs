/*
 * Three structs copied byte for byte into GPU constant buffers. Sequential layout with 4-byte
 * packing keeps fields in declared order. Their sizes are 32, 16 and 96 bytes, all multiples of
 * 16.
 */
using System.Runtime.InteropServices;

namespace BelveRo.App.Controls.Gpu;

/// <summary>Per-draw blur constants — 8 floats, 32 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct BlurConstants
{
	public float StepX, StepY;
	public float OutW, OutH;
	public float Fades, Night;
	public float Mode;
	public float Veil;
}

/// <summary>Per-draw earth constants — 4 floats, 16 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct DrawConstants
{
	public float Fade;
	public float Strength;
	public float Urban;
	/// <summary>
	/// Brings the struct from 12 to 16 bytes, the size step constant buffers use.
	/// </summary>
	public float Pad;
}

/// <summary>Per-frame camera + sun constants.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct FrameConstants
{
	/// <summary>Eye in Earth radii.</summary>
	public float CamX, CamY, CamZ;
	/// <summary>Focal length in viewport pixels.</summary>
	public float Focal;
	/// <summary>
	/// Each three-float vector is followed by one scalar (Px, Py, Dpi, ViewZoom) so it fills one
	/// 16-byte register; reordering fields shifts every offset the shader reads.
	/// </summary>
	public float FwdX, FwdY, FwdZ;
	/// <summary>Principal point, pixels.</summary>
	public float Px, RightX, RightY, RightZ, Py;
	public float UpX, UpY, UpZ;
	public float Dpi;
	public float Width, Height;
	public float Night;
	/// <summary>Viewport pixels the screen quad extends past each edge — matches <c>Margin</c>
	/// in Earth.hlsl.</summary>
	public float Margin;
	public float CosRho;
	/// <summary>Camera distance from the Earth's centre, in Earth radii.</summary>
	public float CamLen;
	public float SunShade;
	public float SunLook;
	public float SunX, SunY, SunZ;
	public float ViewZoom;
}
