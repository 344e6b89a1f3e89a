/*
 * Holds configuration for world figures under the WorldFigures section.
 */
namespace BelveRo.Core.Market;

/// <summary>What is covered, and how large it likely is.</summary>
/// <remarks>
/// OFF by default. <see cref="KeepDays"/> is how long figures are kept. <see cref="PriceBandEdges"/>
/// is a CHOICE of bands for display.
/// </remarks>
public sealed class WorldFiguresOptions
{
    public const string SectionName = "WorldFigures";

    public bool Enabled { get; set; }
    /// <summary>
    /// Values are kept for 180 days unless the configuration overrides it. No band edges are set by
    /// default.
    /// </summary>
    public int KeepDays { get; set; } = 180;
    public double[] PriceBandEdges { get; set; } = [];
}
