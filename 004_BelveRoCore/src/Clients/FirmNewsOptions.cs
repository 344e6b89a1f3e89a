/*
 * Poster options for firm news: the constructor sets the inherited Weight to 40, and notices are
 * capped per region each day.
 */
namespace BelveRo.Core.Clients;

using BelveRo.Core.News;

public sealed class FirmNewsOptions : NewsPosterOptions
{
    public FirmNewsOptions() { Weight = 40; }
    /// <summary>The notices one region is shown the same day, at most.</summary>
    public int PublicPerRegionPerDay { get; set; } = 1;
}
