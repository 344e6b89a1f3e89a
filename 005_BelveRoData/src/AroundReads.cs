/*
 * Builds the closure list for the Around-You board from the open disruptions, keyed by ICAO.
 * Closures at the departure and arrival come first, followed by other closed airports measured by
 * distance from the arrival. When no disruption service is registered, it is disabled, or nothing
 * is open, the result is empty and the database is never opened. AroundYouRules.Alternates ranks
 * the alternates using the injected options.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// "Around You" reads: the airport closures shown on the in-sim who-else-flies board. Open
/// disruptions come from the disruption service. Airport coordinates are read only when
/// alternates need ranking.
/// </summary>
public sealed class AroundReads
{
    private readonly IDbContextFactory<WorldDbContext> world; private readonly AroundYouOptions options;
    private readonly DisruptionService? disruptions; private readonly EventSlotService? slots;
    public AroundReads(IDbContextFactory<WorldDbContext> world, AroundYouOptions options, DisruptionService? disruptions = null, EventSlotService? slots = null)
    { this.world = world; this.options = options; this.disruptions = disruptions; this.slots = slots; }
    public AroundYouOptions Options => options;
    internal EventSlotService? Slots => slots;

    /// <summary>Closures for the Around-You banner: the departure and the arrival, then other
    /// closed airports as ranked alternates, joined through the cached airport coordinates only
    /// when a disruption is actually open. Null service / nothing open → empty.</summary>
    internal async System.Threading.Tasks.Task<IReadOnlyList<AroundClosure>> ClosuresAsync(string from, string to, CancellationToken ct)
    {
        if (disruptions is null || !disruptions.Enabled) return [];
        var open = await disruptions.OpenAsync(ct);
        if (open.Count == 0) return [];
        var avoid = new List<AroundClosure>();
        // When departure and arrival are the same airport it is checked only once, so its closure
        // is not listed twice; route entries carry false and no distance.
        foreach (var icao in from == to ? new[] { from } : [from, to])
            if (open.GetValueOrDefault(icao) is { } d) avoid.Add(new AroundClosure(icao, d.Kind == DisruptionKind.Closed, d.Headline, d.ExpectedEndUtc, false, null));
        // Every open airport except the route's own is a candidate alternate.
        var others = open.Keys.Where(k => k != from && k != to).ToList();
        if (others.Count == 0) return avoid;                       // nothing open beyond the route's own airports
        await using var ctx = await world.CreateDbContextAsync(ct);
        // A single read-only query fetches coordinates for the arrival and all candidates, keyed
        // by ICAO.
        var points = await ctx.Airports.AsNoTracking()
            .Where(a => a.Icao == to || others.Contains(a.Icao))
            .Select(a => new { a.Icao, a.Latitude, a.Longitude })
            .ToDictionaryAsync(a => a.Icao, ct);
        if (!points.TryGetValue(to, out var arrival)) return avoid;                 // no coordinates → no alternates
        // Candidates with no airport row are dropped; each remaining one gets its DistanceNm from
        // the arrival rounded to a whole number, so 42.6 becomes 43.
        var ranked = others.Where(points.ContainsKey).Select(icao =>
        {
            var d = points[icao]; var disruption = open[icao];
            return new AroundClosure(icao, disruption.Kind == DisruptionKind.Closed, disruption.Headline, disruption.ExpectedEndUtc, true,
                System.Math.Round(GeoMath.DistanceNm(arrival.Latitude, arrival.Longitude, d.Latitude, d.Longitude)));
        });
        // Alternates are appended after the route closures, so those always lead the list.
        avoid.AddRange(AroundYouRules.Alternates(ranked, options));
        return avoid;
    }
}
