/*
 * Gathers the inputs behind the demand map, previews regional job volume, and ranks an airport's
 * share of demand. EstimateInputs merges three optional CSV files from the app's data directory
 * with the geo data. It yields one estimate input per region airport. DemandPreviewAsync clears
 * the cached map and inputs, rebuilds the map from those inputs and turns its weights into
 * per-region job counts. The remaining helpers re-price trips, copy a client profile, and flush
 * the queued final-call state held in the service's fields after a save.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// The map's estimate inputs: for each region airport its tier override,
    /// its curated weight (from the destination list, else from
    /// charter-destinations.csv) and the heaviest population-grid weight within
    /// 40 nm of it, if any.
    /// </summary>
    private static IReadOnlyList<DemandEstimateInput> EstimateInputs(
        IReadOnlyList<Region> regions, WorldGeo geo)
    {
        // Each data file is optional. A missing file leaves its lookup empty, so the matching
        // field of every input is null.
        var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        var overrides = new Dictionary<string, AirportTier?>(StringComparer.OrdinalIgnoreCase);
        var tiersPath = Path.Combine(dataDir, "airport-tiers.csv");
        if (File.Exists(tiersPath))
        {
            using var reader = File.OpenText(tiersPath);
            foreach (var o in AirportTierRules.ParseOverrides(reader))
            {
                // Keys ignore case, and a later row for the same ICAO replaces an earlier one.
                overrides[o.Icao] = o.Tier;
            }
        }

        // Grid rows: latitude, longitude and spawn weight from the CSV's last
        // three columns.
        var grid = new List<(double Latitude, double Longitude, double Weight)>();
        var csv = Path.Combine(dataDir, "un-agglomerations-2018.csv");
        if (File.Exists(csv))
        {
            // Skip(1) drops the header row. Rows whose last three fields don't parse are skipped
            // silently.
            foreach (var line in File.ReadLines(csv).Skip(1))
            {
                // Fields are read from the end with ^ indexes. Extra columns earlier in a row
                // therefore don't shift latitude, longitude or weight. Invariant culture makes
                // "51.5" parse the same on any machine locale.
                var f = line.Split(',');
                if (f.Length >= 7
                    && double.TryParse(f[^3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                    && double.TryParse(f[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
                    && double.TryParse(f[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var w))
                {
                    grid.Add((lat, lon, w));
                }
            }
        }

        // When the curated list names an ICAO more than once, only its first weight is kept.
        var curatedPax = geo.Curated.GroupBy(
                d => d.Icao, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => (double?)g.First().Weight,
                StringComparer.OrdinalIgnoreCase);
        var tfrRatesPath = Path.Combine(dataDir, "charter-destinations.csv");
        if (File.Exists(tfrRatesPath))
        {
            foreach (var line in File.ReadLines(tfrRatesPath).Skip(1))
            {
                var f = line.Split(',');
                // A row needs at least two fields and an ICAO of exactly four characters. Any
                // other row is ignored.
                if (f is not [var icao, var rate, ..]
                    || icao.Length != 4
                    || !double.TryParse(rate, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var value))
                {
                    continue;
                }

                // TryAdd lets the curated list win. The CSV only fills airports not already
                // present, and for repeated CSV rows the first one counts.
                curatedPax.TryAdd(icao, value);
            }
        }
        var inputs = new List<DemandEstimateInput>();
        foreach (var region in regions)
        {
            foreach (var icao in region.Airports)
            {
                // heaviest grid candidate within 40 nm, else null
                double? trafficScore = null;
                // An airport missing from geo.Usable has no coordinates, so its traffic score
                // stays null.
                if (geo.Usable.TryGetValue(icao, out var meta))
                {
                    var near = grid
                        .Where(c => Math.Abs(c.Latitude - meta.Latitude) < 1.0) // ≥ ~60 nm
                        .Select(c => (c.Weight,
                            Nm: GeoMath.DistanceNm(meta.Latitude, meta.Longitude,
                                c.Latitude, c.Longitude)))
                        .Where(c => c.Nm <= 40.0)
                        .ToList();
                    if (near.Count > 0)
                    {
                        // The heaviest candidate wins, not the nearest. For example, weight 3 at
                        // 10 nm and weight 8 at 35 nm gives 8.
                        trafficScore = near.MaxBy(c => c.Weight).Weight;
                    }
                }

                // An input is added per region membership, so an airport listed in two regions
                // yields two inputs.
                inputs.Add(new DemandEstimateInput(
                    icao,
                    region.Id,
                    overrides.GetValueOrDefault(icao),
                    curatedPax.TryGetValue(icao, out var pax) ? pax : null,
                    trafficScore));
            }
        }

        return inputs;
    }

    public async Task<(IReadOnlyList<Region> Regions,
        IReadOnlyDictionary<string, double> JobsByRegion, DemandMap Map)>
        DemandPreviewAsync(CancellationToken ct = default)
    {
        // Without client data, the preview returns empty regions, empty jobs and DemandMap.Empty.
        // It never loads geo data in that case.
        var data = LoadClientData();
        IReadOnlyList<Region> regions = data?.Regions ?? Array.Empty<Region>();
        if (data is null)
        {
            return (regions, new Dictionary<string, double>(), DemandMap.Empty);
        }

        var geo = await GeoAsync(ct);

        // A deliberate re-measurement: drop the cached map and estimate inputs.
        _demand = null;
        // Both cached fields are cleared before DemandMapAsync runs, and the preview returns the
        // freshly built map.
        _estimateInputs = null;
        var fresh = await DemandMapAsync(data.Regions, geo, ct);
        // RegionJobs is only called when the map has weights. An empty map gives an empty job
        // table.
        IReadOnlyDictionary<string, double> jobs = fresh.Weights.Count > 0
            ? AirportDemand.RegionJobs(data.Regions, fresh.Weights, _options.Market)
            : new Dictionary<string, double>();

        return (data.Regions, jobs, fresh);
    }

    /// <summary>
    /// An airport's place among the given origins by demand weight: its rank,
    /// the number of origins, its share in percent and whether it shares its
    /// weight with another origin. Null when the map has no weights, there are
    /// fewer than two origins, the airport is not one of them or carries no
    /// weight, or all origins weigh the same.
    /// </summary>
    internal static (int Rank, int Count, double Percent, bool Tied)? FieldDemand(
        string icao, IReadOnlyList<string> origins, DemandMap map)
    {
        if (map.Weights.Count == 0 || origins.Count < 2
            || !origins.Contains(icao, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!map.Weights.TryGetValue(icao, out var weight) || weight <= 0)
        {
            return null;
        }

        // Only the listed origins take part, so total and rank ignore every other airport in the
        // map.
        var weights = AirportDemand.AirportWeights(origins, map.Weights);
        var total = weights.Values.Sum();
        // Equal weights across all origins carry no ranking, so the result is null.
        if (total <= 0 || weights.Values.Distinct().Count() == 1)
        {
            return null;
        }

        var mine = weights[icao];
        // Rank is one plus the number of strictly heavier origins, so tied origins share a rank.
        // For example, weights 5, 3, 3 and 1 give the airport weighing 3 rank 2, tied true and 3 /
        // 12 * 100 = 25 percent.
        var rank = 1 + weights.Count(kv => kv.Value > mine);
        var tied = weights.Count(kv => kv.Value == mine) > 1;
        return (rank, weights.Count, mine / total * 100, tied);
    }

    /// <summary>
    /// After a save: commits the pending finals day and posts the queued
    /// final-call notices to the news log.
    /// </summary>
    private void FinalCallsSaved(DateTime now)
    {
        // The finals day only moves forward when a pending day was recorded. Otherwise it keeps
        // its old value.
        if (_finalsPendingDay is { } day)
        {
            _finalsDay = day;
        }

        // Every queued notice gets the same timestamp. When _companyNews is null, nothing is posted, but
        // the queue is still cleared below.
        foreach (var (id, message) in _finalToasts)
        {
            _companyNews?.Add(id, message, now);
        }

        // Resetting both pending values keeps the next save from committing or posting them again.
        _finalsPendingDay = null;
        _finalToasts.Clear();
    }

    /// <summary>
    /// Re-prices a trip at a new payout percentage, keeping its market price
    /// and the client's original percentage. Trips without a payout are left
    /// as they are.
    /// </summary>
    private static void Premium(Trip job, double percent)
    {
        // A payout of zero or below returns early. This also keeps the division on the ratio line
        // from dividing by zero.
        if (job.PayoutPercent <= 0m)
        {
            return;
        }

        // Market price and the client's own percentage are recorded before re-pricing changes the
        // trip.
        job.MarketPrice = job.Price;
        job.ClientPayoutPercent = job.PayoutPercent;
        // The multiplier is the new percentage over the old one. For example, a payout of 10
        // re-priced at 15 passes 1.5 to ForAircraft.
        CharterPricing.ForAircraft(job, percent / (double)job.PayoutPercent);
        // PayoutPercent is overwritten last because the ratio above needs its old value.
        job.PayoutPercent = (decimal)percent;
    }

    /// <summary>
    /// A colleague's profile: the firm's industry (when it has one) and
    /// headquarters, the firm's offices ahead of the client's meeting airports
    /// (at most four), and everything else copied from the client.
    /// </summary>
    internal static ClientProfile ColleagueProfile(ClientProfile p, Firm firm) => new()
    {
        Industry = firm.Industry.Length > 0 ? firm.Industry : p.Industry,
        Role = p.Role,
        HqIcao = firm.HqIcao,
        MeetingIcaos = firm.OfficeList.Concat(p.MeetingIcaos).Distinct().Take(4).ToList(),
        SecondHomes = p.SecondHomes,
        HolidayIcaos = p.HolidayIcaos,
        Teams = p.Teams,
        Ties = p.Ties,
        TiesChecked = p.TiesChecked,
        Interests = p.Interests,
        InterestsChecked = p.InterestsChecked,
        Motives = p.Motives,
        LeisureInterests = p.LeisureInterests,
        LeisureInterestsChecked = p.LeisureInterestsChecked,
        LeisureStrengths = p.LeisureStrengths,
        Styles = p.Styles,
        MotiveFactors = p.MotiveFactors,
        CultureChecked = p.CultureChecked,
        PartyMin = p.PartyMin,
        PartyMax = p.PartyMax,
        Punctuality = p.Punctuality,
        LeadTimeDaysMin = p.LeadTimeDaysMin,
        LeadTimeDaysMax = p.LeadTimeDaysMax,
        BooksForGroup = p.BooksForGroup,
    };
}
