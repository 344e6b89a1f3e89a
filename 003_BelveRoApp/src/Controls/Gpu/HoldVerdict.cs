namespace BelveRo.App.Controls.Gpu;

/// <summary>Where the active leg's rendering loop goes next.</summary>
internal enum HoldVerdict { Wait, HandOver, Behind }
