/*
 * Holds the settings bound from the "Vatsim" section. URLs default to empty and numbers to zero,
 * so an unset radius yields zero-radius airport areas.
 */
namespace BelveRo.Core.Vatsim;

public sealed class VatsimOptions
{
    public const string SectionName = "Vatsim";

    public string DataFeedUrl { get; set; } = "";
    public string VatSpyUrl { get; set; } = "";
    public string FirBoundariesUrl { get; set; } = "";
    public string TraconBoundariesUrl { get; set; } = "";
    public double RefreshSeconds { get; set; }
    public double BoundaryCacheDays { get; set; }
    public double ApproachRadiusNm { get; set; }
    public double TowerRadiusNm { get; set; }
    public double GroundRadiusNm { get; set; }
}
