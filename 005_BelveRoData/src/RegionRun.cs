/*
 * Holds what one region's pass over its firms shares between steps: the save context, the region
 * id, its firm lists, a seed and the pass's clock. The news bag and the Folding set start empty
 * and are filled as the pass runs.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One region's pass over its firms, with the day's news and the firms folding in it.</summary>
internal sealed class RegionRun
{
    public RegionRun(SaveDbContext save, string regionId, List<Firm> firms, List<Firm> trading, long seed, DateTime now)
    {
        Save = save;
        RegionId = regionId;
        Firms = firms;
        Trading = trading;
        Seed = seed;
        Now = now;
        News = new FirmNewsBag();
        Folding = [];
    }

    public SaveDbContext Save { get; }

    public string RegionId { get; }

    public List<Firm> Firms { get; }

    public List<Firm> Trading { get; }

    public long Seed { get; }

    /// <summary>
    /// Steps use Now as the time stamp, for example as a deal's opening time.
    /// </summary>
    public DateTime Now { get; }

    public FirmNewsBag News { get; }

    public HashSet<Guid> Folding { get; }
}
