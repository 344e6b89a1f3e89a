/*
 * Adds up rival takes and wait times per aircraft class in memory, and each RecordAsync call
 * writes them, with current open-trip counts, as one MarketSnapshot row. This class only ever adds
 * to the take and wait tallies, so snapshots carry running totals; per-class Open is overwritten
 * each call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The game's own record of its interventions, kept so the tuner can judge
/// them: in-hours during play, out-of-hours while the game was away.
///
/// One board is one save (each save has its own database), so there is exactly
/// one row per hour and no keys to contend over.
/// </summary>
internal sealed class MarketTally
{
    public double Hours { get; set; }

    public int SeededRegions { get; set; }
    public int Target { get; set; }
    public int GigsPosted { get; set; }
    public int GigsExpired { get; set; }
    private readonly Dictionary<AircraftClass, MarketClassCounts> _classes = new();


    public const int KeepDays = 30;

    /// <summary>
    /// Creates an empty entry on first use, so callers always get a stored object whose changes
    /// stay in the tally.
    /// </summary>
    public MarketClassCounts Of(AircraftClass c)
        => _classes.TryGetValue(c, out var v) ? v : _classes[c] = new MarketClassCounts();

    public void NpcTook(Trip job, DateTime now)
    {
        var counts = Of(job.MinClass);
        // Clamped at zero in case PostedUtc is after now; posted 10:00 and taken 13:30 gives 3.5
        // hours, which also counts as within 6.
        var waited = Math.Max(0, (now - job.PostedUtc).TotalHours);
        counts.NpcTaken++;
        counts.NpcWaitHours += waited;
        if (waited < 6) counts.NpcWithin6Hours++;
    }

    /// <summary>
    /// Write the running tallies as one snapshot row, together with the current
    /// open market, then drop snapshots older than <see cref="KeepDays"/>.
    /// </summary>
    public async Task RecordAsync(SaveDbContext save, int regions,
        DateTime now, CancellationToken ct)
    {
        // Counts open trips that have a region, are not direct-to-player and are not tendered, one
        // row per class and freelance flag.
        var open = await save.Trips
    .AsNoTracking()
    .Where(t => t.Status == TripStatus.Open
             && t.RegionId != null
             && !t.DirectToPlayer
             && t.TenderKind == TenderKind.None)
    .GroupBy(t => new { t.MinClass, t.IsFreelance })
    .Select(g => new
    {
        g.Key.MinClass,
        g.Key.IsFreelance,
        Count = g.Count()
    })
    .ToListAsync(ct);

        // Zeroed first so a class with no open trips now reports 0, not the previous count;
        // freelance groups feed only OpenGigs.
        foreach (var counts in _classes.Values)
            counts.Open = 0;
        foreach (var g in open.Where(g => !g.IsFreelance))
            Of(g.MinClass).Open = g.Count;


        save.MarketSnapshots.Add(new MarketSnapshot
        {
            TakenUtc = now,
            Hours = Hours,
            Regions = regions,
            SeededRegions = SeededRegions,
            Target = Target,

            OpenMarket = open.Where(g => !g.IsFreelance).Sum(g => g.Count),
            OpenGigs = open.Where(g => g.IsFreelance).Sum(g => g.Count),
            GigsPosted = GigsPosted, GigsExpired = GigsExpired,
            ClassesJson = JsonSerializer.Serialize(
                _classes.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value))
        });
        await save.SaveChangesAsync(ct);

        // Prune here, in the writer that knows it ran.
        var before = now.AddDays(-KeepDays);
        // The new row has TakenUtc equal to now, so it is never older than the cutoff.
        await save.MarketSnapshots.Where(s => s.TakenUtc < before).ExecuteDeleteAsync(ct);

    }
}

/// <summary>
/// One aircraft class's running market counts: jobs posted, taken by rivals (with the hours they
/// waited and how many went within six), expired, and open at the last snapshot. Stored as JSON in
/// each MarketSnapshot, keyed by class name.
/// </summary>
public sealed class MarketClassCounts
{
    public int Posted { get; set; }
    public int NpcTaken { get; set; }
    public double NpcWaitHours { get; set; }
    public int NpcWithin6Hours { get; set; }
    public int Expired { get; set; }
    public int Open { get; set; }
}
