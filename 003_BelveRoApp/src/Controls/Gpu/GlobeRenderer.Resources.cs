/*
 * Holds one output set's textures, views, sizes and shared handles, built by Resize and read by
 * the host and by Commands.
 */
using Vortice.Direct3D11;

namespace BelveRo.App.Controls.Gpu;

internal sealed partial class GlobeRenderer
{
    /// <summary>One output set: the full-size target, its quarter-size bloom target and their shared
    /// handles.</summary>
    public sealed class Targets : IDisposable
    {
        public required ID3D11Texture2D Main { get; init; }

        public required ID3D11RenderTargetView MainView { get; init; }

        public required ID3D11ShaderResourceView MainRead { get; init; }

        public required ID3D11Texture2D Soft { get; init; }

        public required ID3D11RenderTargetView SoftView { get; init; }

        public required int Width { get; init; }

        public required int Height { get; init; }

        public required int SoftWidth { get; init; }

        public required int SoftHeight { get; init; }

        public required nint MainShared { get; init; }

        public required nint SoftShared { get; init; }

        /// <summary>
        /// Views are released before the textures they view; MainShared and SoftShared are plain
        /// numbers and are not touched here.
        /// </summary>
        public void Dispose()
        {
            MainRead.Dispose();
            MainView.Dispose();
            Main.Dispose();
            SoftView.Dispose();
            Soft.Dispose();
        }
    }
}
