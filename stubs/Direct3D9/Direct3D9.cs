/*
 * STAND-IN for the Vortice.Direct3D9 package (no registry serves it), with only the members that
 * 003_BelveRoApp/src/Controls/Gpu/GlobeDevices.cs and GlobeSurface.cs call. It stands in for the
 * Direct3D 9Ex object, its device and the render-target textures the globe shares with WPF: each
 * monitor of the desktop is one adapter, a device hands out textures whose one surface level is a
 * block of memory of the asked size and format, and a disposed device fails its state check. It
 * draws nothing on a card; it is not the real library.
 */
using System.Runtime.InteropServices;

namespace Vortice.Direct3D9;

/// <summary>Where the Direct3D 9Ex object comes from.</summary>
public static class D3D9
{
    public static IDirect3D9Ex Direct3DCreate9Ex() => new();
}

public enum DeviceType { Hardware = 1, Reference = 2, Software = 3, NullReference = 4 }

[Flags]
public enum CreateFlags
{
    FpuPreserve = 0x2,
    Multithreaded = 0x4,
    HardwareVertexProcessing = 0x40,
    NoWindowChanges = 0x800,
}

public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }

public enum PresentInterval : uint { Default = 0, One = 1, Immediate = 0x80000000 }

public enum Format { Unknown = 0, A8R8G8B8 = 21, X8R8G8B8 = 22 }

[Flags]
public enum Usage { None = 0, RenderTarget = 0x1 }

public enum Pool { Default = 0, Managed = 1, SystemMemory = 2 }

/// <summary>How a device presents: only the fields the globe sets.</summary>
public struct PresentParameters
{
    public uint BackBufferWidth;
    public uint BackBufferHeight;
    public Format BackBufferFormat;
    public SwapEffect SwapEffect;
    public nint DeviceWindowHandle;
    public bool Windowed;
    public PresentInterval PresentationInterval;
}

/// <summary>An adapter's locally unique id, in two halves.</summary>
public struct Luid
{
    public uint LowPart;
    public int HighPart;
}

/// <summary>What an adapter calls itself.</summary>
public sealed class AdapterIdentifier
{
    public string Description { get; init; } = "";
}

/// <summary>The Direct3D 9Ex object: the desktop's monitors, one adapter each, and the devices made on them.</summary>
public sealed class IDirect3D9Ex : IDisposable
{
    private readonly nint[] _monitors = Monitors();
    private bool _disposed;

    public uint AdapterCount => (uint)_monitors.Length;

    /// <summary>The monitor the adapter drives.</summary>
    public nint GetAdapterMonitor(uint adapter) => _monitors[Checked(adapter)];

    /// <summary>The adapter's id, for as long as the desktop keeps its monitors.</summary>
    public Luid GetAdapterLuid(uint adapter) => new() { LowPart = Checked(adapter) + 1, HighPart = 0 };

    public AdapterIdentifier GetAdapterIdentifier(uint adapter) =>
        new() { Description = $"Direct3D 9 stand-in, display {Checked(adapter) + 1}" };

    public IDirect3DDevice9Ex CreateDeviceEx(uint adapter, DeviceType type, nint focusWindow, CreateFlags flags, PresentParameters presentation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Checked(adapter);
        if (type != DeviceType.Hardware) throw new NotSupportedException("Only a hardware device is stood in for.");
        return new IDirect3DDevice9Ex(this);
    }

    internal bool Disposed => _disposed;

    public void Dispose() => _disposed = true;

    private uint Checked(uint adapter)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return adapter < AdapterCount ? adapter : throw new ArgumentOutOfRangeException(nameof(adapter));
    }

    private static nint[] Monitors()
    {
        var found = new List<nint>();
        if (OperatingSystem.IsWindows())
            EnumDisplayMonitors(0, 0, (monitor, _, _, _) => { found.Add(monitor); return true; }, 0);
        return found.ToArray();
    }

    private delegate bool MonitorFound(nint monitor, nint dc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorFound found, nint data);
}

/// <summary>A device on one adapter: it makes render-target textures.</summary>
public sealed class IDirect3DDevice9Ex : IDisposable
{
    private readonly IDirect3D9Ex _owner;
    private bool _disposed;

    internal IDirect3DDevice9Ex(IDirect3D9Ex owner) => _owner = owner;

    /// <summary>Throws when the device can no longer be used: disposed, or its Direct3D object is.</summary>
    public void CheckDeviceState(nint window)
    {
        if (_disposed || _owner.Disposed) throw new ObjectDisposedException(nameof(IDirect3DDevice9Ex), "The device is lost.");
    }

    /// <summary>
    /// A texture of one level. A non-zero shared handle opens the texture shared under it (one the
    /// globe's Direct3D 11 renderer made stands as a new surface kept under its handle); a zero one
    /// makes a new texture and gives its handle back.
    /// </summary>
    public IDirect3DTexture9 CreateTexture(uint width, uint height, uint levels, Usage usage, Format format, Pool pool, ref nint sharedHandle)
    {
        CheckDeviceState(0);
        if (width == 0 || height == 0) throw new ArgumentException("A texture needs an area.");
        if (format != Format.A8R8G8B8 && format != Format.X8R8G8B8) throw new NotSupportedException($"{format} isn't stood in for.");
        var texture = IDirect3DTexture9.Open(sharedHandle, width, height);
        sharedHandle = texture.SharedHandle;
        return texture;
    }

    public void Dispose() => _disposed = true;
}

/// <summary>A texture: its one surface level and the handle others open it by.</summary>
public sealed class IDirect3DTexture9 : IDisposable
{
    private static readonly Dictionary<nint, IDirect3DSurface9> Shared = [];
    /// <summary>Handles this stand-in makes count down from -1, apart from those others make.</summary>
    private static nint _lastHandle;
    private readonly IDirect3DSurface9 _surface;

    private IDirect3DTexture9(nint handle, IDirect3DSurface9 surface) { SharedHandle = handle; _surface = surface; }

    internal nint SharedHandle { get; }

    internal static IDirect3DTexture9 Open(nint handle, uint width, uint height)
    {
        lock (Shared)
        {
            if (handle != 0)
            {
                if (!Shared.TryGetValue(handle, out var surface) || surface.NativePointer == 0)
                    Shared[handle] = surface = new IDirect3DSurface9(width, height);
                else if (surface.Width != width || surface.Height != height)
                    throw new ArgumentException("The texture shared under that handle has another size.");
                return new IDirect3DTexture9(handle, surface);
            }
            var made = new IDirect3DSurface9(width, height);
            var next = --_lastHandle;
            Shared[next] = made;
            return new IDirect3DTexture9(next, made);
        }
    }

    public IDirect3DSurface9 GetSurfaceLevel(uint level) =>
        level == 0 ? _surface : throw new ArgumentOutOfRangeException(nameof(level), "The texture has one level.");

    public void Dispose() { }
}

/// <summary>A surface: width by height pixels of four bytes, in memory of its own.</summary>
public sealed unsafe class IDirect3DSurface9 : IDisposable
{
    internal IDirect3DSurface9(uint width, uint height)
    {
        Width = width; Height = height;
        NativePointer = (nint)NativeMemory.AllocZeroed((nuint)width * height * 4);
    }

    internal uint Width { get; }
    internal uint Height { get; }

    /// <summary>Where the pixels are; zero once let go.</summary>
    public nint NativePointer { get; private set; }

    public void Dispose()
    {
        if (NativePointer == 0) return;
        NativeMemory.Free((void*)NativePointer);
        NativePointer = 0;
    }
}
