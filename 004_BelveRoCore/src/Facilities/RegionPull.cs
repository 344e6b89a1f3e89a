/*
 * Prices how private-aviation demand spreads among a region's airports using a logit choice. The
 * constructor builds everything once: a drive-minute matrix between airports, each profile's
 * best-FBO worth per airport, and the normalised profile mix. Each origin's chances over
 * destinations come from damping times worth minus the profile's cost per drive minute, and
 * unreachable or gated-out airports are dropped. Shares average these chances over all origins
 * equally and over the mix. A bisection finds the largest damping whose shares stay within the
 * limit above the distance-only shares, and balanced visit factors follow. The public Chances and
 * Choose reuse the same logit at the fitted damping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Facilities;

/// <summary>
/// The calibrated airport pull. See <see cref="PullOptions"/> for the model and its knobs.
/// </summary>
public sealed class RegionPull
{
    private readonly PullOptions _o;
    private readonly IReadOnlyList<PullAirport> _airports;
    private readonly Dictionary<string, int> _index;
    /// <summary>
    /// Drive minutes from row airport to column airport. The diagonal is 0, and a pair beyond the
    /// drive limit holds positive infinity, which later marks the pair as unreachable.
    /// </summary>
    private readonly double[,] _drive;
    /// <summary>
    /// Per profile, one worth per airport, in the same order as the airport list.
    /// </summary>
    private readonly Dictionary<string, double[]> _worth = new();

    /// <summary>Computes the pull for a region: the destination model and its damping.</summary>
    /// <param name="airports">The airports.</param>
    /// <param name="profileMix">What each profile seeks (weights, rescaled to sum to 1).</param>
    /// <param name="o">The pull options.</param>
    public RegionPull(IReadOnlyList<PullAirport> airports, IReadOnlyDictionary<string, double> profileMix, PullOptions o)
    {
        _o = o;
        _airports = airports;
        // ToDictionary throws if two airports share an ICAO, even when they differ only by case.
        _index = airports.Select((a, i) => (a.Icao, i)).ToDictionary(x => x.Icao, x => x.i, StringComparer.OrdinalIgnoreCase);

        int n = airports.Count;
        _drive = new double[n, n];
        for (int a = 0; a < n; a++)
        {
            for (int b = 0; b < n; b++)
            {
                double minutes = a == b ? 0 : DriveMinutes(airports[a], airports[b], o);
                // With a 90-minute limit, a 120-minute drive is stored as infinity, so that
                // destination's utility becomes negative infinity and its chance 0.
                _drive[a, b] = minutes <= o.MaxDriveMinutes ? minutes : double.PositiveInfinity;
            }
        }

        foreach (var (name, profile) in o.Profiles)
        {
            // An airport is worth as much as its best FBO for this profile. An airport with no
            // FBOs is worth 0, so only drive time can draw traffic to it.
            _worth[name] = airports.Select(a => a.Fbos.Count == 0 ? 0.0 : a.Fbos.Max(profile.Worth)).ToArray();
        }

        // Only profiles that exist count, and negative weights are treated as 0. For example,
        // {A:3, B:1, C:-2} gives a total of 4, so A gets 0.75 and B gets 0.25. With no positive
        // weight, the first profile gets all of it, and Mix is empty if there are no profiles.
        double total = profileMix.Where(kv => o.Profiles.ContainsKey(kv.Key)).Sum(kv => Math.Max(0.0, kv.Value));
        Mix = total > 0
            ? profileMix.Where(kv => o.Profiles.ContainsKey(kv.Key) && kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value / total)
            : o.Profiles.Keys.Take(1).ToDictionary(k => k, _ => 1.0);

        // Damping 0 removes worth from every utility, so this baseline depends on drive time
        // alone.
        ShareByDistance = Shares(0);
        // FindDamping reads ShareByDistance, and Visits reads both shares, so these four
        // assignments must stay in this order.
        Damping = FindDamping();
        Share = Damping == 0 ? ShareByDistance : Shares(Damping);
        VisitsFactor = Visits();
    }

    /// <summary>Whether the pull is on for these options (on, and at least one profile).</summary>
    /// <param name="o">The pull options.</param>
    public static bool On(PullOptions o) => o.Enabled && o.Profiles.Count > 0;

    /// <summary>The drive between two airports, in minutes: great-circle distance converted to statute miles,
    /// times <see cref="PullOptions.DriveMinutesPerMile"/>.</summary>
    public static double DriveMinutes(PullAirport a, PullAirport b, PullOptions o)
        => GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude) * 1.150779 * o.DriveMinutesPerMile;

    /// <summary>What each profile seeks, its weights rescaled to sum to 1.</summary>
    public IReadOnlyDictionary<string, double> Mix { get; }

    /// <summary>The concentration multiplier fit to <see cref="PullOptions.MaxPointsAboveDistance"/>: 1 if none
    /// is needed, otherwise the largest below it.</summary>
    public double Damping { get; }

    /// <summary>The share of the pull each airport takes under the distance-only model.</summary>
    public IReadOnlyDictionary<string, double> ShareByDistance { get; }

    /// <summary>The share of the pull each airport takes under the damped model.</summary>
    public IReadOnlyDictionary<string, double> Share { get; }

    /// <summary>The post-pull visits factor per airport, rescaled so the total pulled-in equals the total
    /// pulled-out; the host multiplies its model by it.</summary>
    public IReadOnlyDictionary<string, double> VisitsFactor { get; }

    /// <summary>Whether an airport is open at this UTC moment, by its own local hour; a missing or malformed
    /// schedule reads as open.</summary>
    /// <param name="icao">The airport.</param>
    /// <param name="utc">The moment, in UTC.</param>
    public bool IsOpenAt(string icao, DateTime utc)
        => _index.TryGetValue(icao, out var i) && _airports[i].OpenHours is { Length: 24 } oh
            ? oh[WorldMarket.LocalHour(utc, _airports[i].Longitude)]
            : true;

    /// <summary>Whether an airport has customs (is an international airport).</summary>
    /// <param name="icao">The airport.</param>
    public bool HasCustoms(string icao) => _index.TryGetValue(icao, out var i) && _airports[i].HasCustoms;

    /// <summary>The open hours of an airport whose FBOs know their own (<c>fbosOpenAllNight</c>, one flag each,
    /// 24-hour = open all night): null if any FBO is open all night or no FBO is known or the nights are
    /// unknown or degenerate, else per local hour whether it is open, with the nights' end exclusive; an
    /// airport is as open as its longest-hours FBO.</summary>
    /// <param name="fbosOpenAllNight">One flag per known FBO.</param>
    /// <param name="o">The pull options.</param>
    public static bool[]? OpenHoursOf(IReadOnlyCollection<bool> fbosOpenAllNight, PullOptions o)
    {
        // Returns null when the hours can't be restricted: no FBOs are known, any FBO is open all
        // night, the options don't give exactly two night hours, or the start equals the end.
        if (fbosOpenAllNight.Count == 0 || fbosOpenAllNight.Any(x => x) || o.NightHours is not [var start, var end] || start == end)
            return null;
        var h = new bool[24];
        // For start 22 and end 6, hours 6 through 21 are open. For start 2 and end 5, hours 2, 3
        // and 4 are closed, and hour 5 is open because the end is exclusive.
        for (int i = 0; i < 24; i++)
            h[i] = start > end ? i < start && i >= end : i < start || i >= end;

        return h;
    }

    /// <summary>The profile a flight seeks: the archetype's mapped profile, else the
    /// sites-anywhere profile for a construction flight, else the group's, else the default.</summary>
    /// <param name="archetypeId">The archetype id, if the order has one.</param>
    /// <param name="group">The client's group, if known.</param>
    /// <param name="sitesAnywhere">Whether the correspondence is site-by-site.</param>
    public string ProfileOf(string? archetypeId, ClientGroup? group, bool sitesAnywhere)
        => ProfileFor(archetypeId, group, sitesAnywhere, _o);

    /// <summary>The profile a flight seeks, by the options alone (the model's own rule).</summary>
    /// <param name="archetypeId">The archetype id, if the order has one.</param>
    /// <param name="group">The client's group, if known.</param>
    /// <param name="sitesAnywhere">Whether the correspondence is site-by-site.</param>
    /// <param name="o">The pull options.</param>
    public static string ProfileFor(string? archetypeId, ClientGroup? group, bool sitesAnywhere, PullOptions o)
    {
        // A mapping is used only if it names an existing profile. Otherwise the checks fall
        // through to the next rule.
        if (archetypeId != null && o.ProfileByArchetype.TryGetValue(archetypeId, out var mapped) && o.Profiles.ContainsKey(mapped))
            return mapped;
        if (sitesAnywhere && o.Profiles.ContainsKey(o.SitesAnywhereProfile))
            return o.SitesAnywhereProfile;
        // The group enum's name is the lookup key.
        if (group is { } g && o.ProfileByGroup.TryGetValue(g.ToString(), out var gm) && o.Profiles.ContainsKey(gm))
            return gm;

        // Returns an empty string only when no profiles exist at all.
        return o.Profiles.ContainsKey(o.DefaultProfile) ? o.DefaultProfile : o.Profiles.Keys.FirstOrDefault() ?? "";
    }

    /// <summary>The per-airport chances a craft departs from here on a profile's day, under the calibrated model:
    /// the region's damping, the profile's appetite for its own minutes, and the eligible airports within reach.
    /// Nothing reachable means a standing stay, a chance of 1 for here.</summary>
    /// <param name="fromIcao">Where the craft is.</param>
    /// <param name="profile">What the craft seeks.</param>
    /// <param name="minRunwayFt">The shortest runway a candidate may have, in ft (0 = no floor): the host's gate for
    /// what its craft can land on.</param>
    /// <param name="counts">An eligibility gate by ICAO (operational, in range, open, intake space); null counts every airport.
    /// The gate is what breaks a standing stay: with somewhere else eligible the craft moves; with nowhere else,
    /// it waits here whatever the model says.</param>
    public IReadOnlyDictionary<string, double> Chances(string fromIcao, string profile, double minRunwayFt = 0, Func<string, bool>? counts = null)
    {
        // An unknown origin or profile means the craft stays where it is, with certainty.
        if (!_index.TryGetValue(fromIcao, out int f) || !_o.Profiles.ContainsKey(profile))
            return new Dictionary<string, double> { [fromIcao] = 1 };

        double[] c = Chances(f, profile, Damping, minRunwayFt, counts);

        // Airports with chance 0 are omitted. This includes excluded ones and any whose
        // exponential underflowed.
        return Enumerable.Range(0, _airports.Count).Where(i => c[i] > 0)
            .ToDictionary(i => _airports[i].Icao, i => c[i]);
    }

    /// <summary>Draws where a craft departs from, under the same eligibility-gated model as <see cref="Chances(string, string, double, Func{string, bool})"/>.</summary>
    /// <param name="fromIcao">Where the craft is.</param>
    /// <param name="profile">What the craft seeks.</param>
    /// <param name="random">The randomness to draw from.</param>
    /// <param name="minRunwayFt">The shortest runway a candidate may have, in ft (0 = no floor): the host's gate for
    /// what its craft can land on.</param>
    /// <param name="counts">An eligibility gate by ICAO (operational, in range, open, intake space); null counts every airport.</param>
    public string Choose(string fromIcao, string profile, Random random, double minRunwayFt = 0, Func<string, bool>? counts = null)
    {
        if (!_index.TryGetValue(fromIcao, out var f) || !_o.Profiles.ContainsKey(profile))
            return fromIcao;

        var c = Chances(f, profile, Damping, minRunwayFt, counts);
        // Roulette draw. With chances [0.2, 0.5, 0.3] and a draw of 0.6, the running value goes
        // 0.4 then -0.1, so the second airport is picked.
        double stop = random.NextDouble();
        for (int i = 0; i < c.Length; i++)
        {
            stop -= c[i];
            if (stop < 0)
                return _airports[i].Icao;
        }

        // Reached only if rounding leaves the running value at or above 0 after every chance is
        // subtracted.
        return fromIcao;
    }

    private double[] Chances(int from, string profile, double damping, double minRunwayFt = 0, Func<string, bool>? counts = null)
    {
        int n = _airports.Count;
        var p = _o.Profiles[profile];
        var worth = _worth[profile];
        var u = new double[n];
        double topUtility = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            // The runway floor never excludes the origin. An unknown runway (0) falls below any
            // positive floor, so such a candidate is excluded.
            bool tooSmall = i != from && minRunwayFt > 0 && _airports[i].RunwayFt < minRunwayFt;
            // Unlike the runway floor, the gate can also exclude the origin itself.
            bool notEligible = counts is not null && !counts(_airports[i].Icao);
            u[i] = double.IsPositiveInfinity(_drive[from, i]) || tooSmall || notEligible ? double.NegativeInfinity : damping * worth[i] - p.HurryPerMinute * _drive[from, i];
            topUtility = Math.Max(topUtility, u[i]);
        }

        // With nothing eligible, the craft stays at the origin even if the gate excluded the
        // origin.
        if (double.IsNegativeInfinity(topUtility))
        {
            var stay = new double[n];
            stay[from] = 1;

            return stay;
        }

        var e = new double[n];
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            // Subtracting the top utility keeps Exp from overflowing. The best airport gets
            // exactly 1, so the sum is at least 1. For utilities [2, 1] this gives [1, 0.368],
            // which normalises to about [0.731, 0.269].
            e[i] = double.IsNegativeInfinity(u[i]) ? 0 : Math.Exp(u[i] - topUtility);
            sum += e[i];
        }

        for (int i = 0; i < n; i++)
            e[i] /= sum;

        return e;
    }

    private Dictionary<string, double> Shares(double damping)
    {
        int n = _airports.Count;
        var share = new double[n];
        // Every origin gets weight 1/n and every profile its mix weight. Since each chance row and
        // the mix each sum to 1, the shares sum to 1 whenever Mix is non-empty. No runway floor or
        // gate applies here.
        foreach (var (name, weight) in Mix)
        {
            for (int c = 0; c < n; c++)
            {
                var p = Chances(c, name, damping);
                for (int d = 0; d < n; d++)
                    share[d] += weight * p[d] / n;
            }
        }

        return Enumerable.Range(0, n).ToDictionary(i => _airports[i].Icao, i => share[i], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The most any single airport gains in share over the distance-only model, as a fraction.
    /// </summary>
    private double Excess(IReadOnlyDictionary<string, double> shares)
        => _airports.Max(a => shares[a.Icao] - ShareByDistance[a.Icao]);

    private double FindDamping()
    {
        // The limit is in percentage points, so 5 becomes 0.05.
        double limit = _o.MaxPointsAboveDistance / 100;
        // Full damping is kept when there is only one airport, when no positive limit is set, or
        // when undamped worth already stays within the limit.
        if (_airports.Count < 2 || limit <= 0 || Excess(Shares(1)) <= limit)
            return 1;

        double low = 0, high = 1;
        // Damping 0 always has an excess of 0, so low always satisfies the limit. Thirty halvings
        // narrow the bracket to about 1e-9.
        for (int i = 0; i < 30; i++)
        {
            double mid = (low + high) / 2;
            if (Excess(Shares(mid)) <= limit)
                low = mid;
            else
                high = mid;
        }

        return low;
    }

    private Dictionary<string, double> Visits()
    {
        int n = _airports.Count;
        // The ratio of damped share to distance-only share. An airport with no distance-only share
        // keeps a ratio of 1.
        var ratio = _airports.Select(a => ShareByDistance[a.Icao] > 0 ? Share[a.Icao] / ShareByDistance[a.Icao] : 1.0).ToArray();
        double gain = 0, loss = 0;
        for (int i = 0; i < n; i++)
        {
            // The visits this airport would gain (if positive) or lose under the raw ratio.
            double d = _airports[i].BaseVisits * (ratio[i] - 1);
            if (d > 0)
                gain += d;
            else
                loss -= d;
        }

        // The larger side is scaled down to match the smaller, so total visits gained equal total
        // visits lost. For a gain of 30 and a loss of 20, gains scale by 2/3 and losses stay
        // whole. If either side is 0, every factor becomes 1.
        double gainScale = gain > 0 ? Math.Min(1, loss / gain) : 0;
        double lossScale = loss > 0 ? Math.Min(1, gain / loss) : 0;

        // For a ratio of 1.3 and a gain scale of 0.5, the factor is 1.15. For a ratio of 0.8 and a
        // loss scale of 1, it is 0.8.
        return Enumerable.Range(0, n).ToDictionary(
            i => _airports[i].Icao,
            i => ratio[i] >= 1 ? 1 + (ratio[i] - 1) * gainScale : 1 - (1 - ratio[i]) * lossScale,
            StringComparer.OrdinalIgnoreCase);
    }
}
