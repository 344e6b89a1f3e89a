/*
 * Builds a pull for each airport region from the world airports, the saved FBOs that have not been
 * sold and a client mix read once from archetypes.json, and caches each pull by region id for ten
 * minutes. ForRegionAsync is the entry point for the cache, and VisitsFactorAsync and
 * ByAirportAsync read through it. AirportOfEntryAsync and ServicesAsync query the same stores
 * directly on every call and never touch the cache. Forget empties the cache, but the client mix
 * stays loaded for the life of the instance.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>Builds — and caches for ten minutes — a <see cref="RegionPull"/> per airport
/// region, so every reader sees one world. Rebuilding is two queries: the region's saved FBOs
/// and the world's airports.</summary>
public sealed class RegionPullService
{
    /// <summary>The FBO service that marks an airport as one where flights arrive from abroad.
    /// A large field always is one; any other field is one when an FBO there offers this.</summary>
    public const string CustomsService = "Customs";

    /// <summary>
    /// Age limit for a cached pull; an entry built at 12:00 is reused until just before 12:10 and
    /// rebuilt from 12:10 on.
    /// </summary>
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(10);

    private readonly IDbContextFactory<SaveDbContext> _save;
    private readonly IDbContextFactory<WorldDbContext> _world;
    private readonly FuelService _fuel;
    private readonly FacilityOptions _options;
    private readonly CharterDataFiles _files;
    private readonly TimeProvider _time;
    private readonly ILogger<RegionPullService> _logger;
    /// <summary>
    /// Region id to build time and pull; ids match without regard to case, so "EU" and "eu" share
    /// one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Built, RegionPull Pull)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The client mix, filled by the first Mix call and kept from then on.
    /// </summary>
    private IReadOnlyDictionary<string, double>? _mix;

    public RegionPullService(
        IDbContextFactory<SaveDbContext> saveFactory,
        IDbContextFactory<WorldDbContext> worldFactory, FuelService fuel,
        FacilityOptions options, CharterDataFiles files, TimeProvider time,
        ILogger<RegionPullService> logger)
    {
        _save = saveFactory;
        _world = worldFactory;
        _fuel = fuel;
        _options = options;
        _files = files;
        _time = time;
        _logger = logger;
    }

    private PullOptions O => _options.Pull;
    /// <summary>
    /// All cache ages are measured in UTC from the injected clock, so a test clock controls expiry.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>Off unless both this side and the FBO-that-offers-it side turned it on.</summary>
    public bool IsOn => RegionPull.On(O) && FboOfferingRules.On(_options.Offerings);

    /// <summary>The pull for one region — its airports' scores now, and the mix it weighs by —
    /// or null while it's off. A region with fewer than two airports has no pull of its own.</summary>
    public async Task<RegionPull?> ForRegionAsync(Region region, CancellationToken ct = default)
    {
        // Nothing is cached on this path, so turning the pull on takes effect at the next call.
        if (!IsOn || region.Airports.Count < 2) return null;
        var now = Now;
        // The age test is strict: an entry exactly ten minutes old counts as expired.
        if (_cache.TryGetValue(region.Id, out var hit) && now - hit.Built < Keep) return hit.Pull;

        // Two readers that miss at the same time may both build; the later write replaces the
        // earlier one.
        var pull = await BuildAsync(region, now, ct);
        _cache[region.Id] = (now, pull);
        return pull;
    }

    /// <summary>The travel factor of an airport's tier — 1 where no pull is on, or no region
    /// holds the airport.</summary>
    public async Task<double> VisitsFactorAsync(string icao, CancellationToken ct = default)
    {
        // Returns before any airport lookup, so a factor costs nothing while the pull is off.
        if (!IsOn) return 1;
        var setup = await _fuel.AirportAsync(icao, ct);
        var region = setup.Region;
        if (region == null) return 1;
        var pull = await ForRegionAsync(region, ct);
        // An airport the pull has no factor for weighs 1, the same as an airport with no pull at
        // all.
        return pull == null ? 1 : pull.VisitsFactor.GetValueOrDefault(icao, 1);
    }

    /// <summary>The pull of every region by each airport it holds, in one request; null while
    /// it's off. An airport in two overlapping regions gets the first one's pull.</summary>
    public async Task<IReadOnlyDictionary<string, RegionPull>?> ByAirportAsync(
        IEnumerable<Region> regions, CancellationToken ct = default)
    {
        if (!IsOn) return null;
        var map = new Dictionary<string, RegionPull>(StringComparer.OrdinalIgnoreCase);
        // Regions with fewer than two airports are skipped here rather than sent to
        // ForRegionAsync, which would only return null.
        foreach (var r in regions.Where(r => r.Airports.Count >= 2))
        {
            var pull = await ForRegionAsync(r, ct);
            if (pull == null) continue;
            // TryAdd keeps the first region's pull, so the order of the regions decides who wins
            // where regions overlap.
            foreach (var icao in r.Airports) map.TryAdd(icao, pull);
        }
        return map;
    }

    /// <summary>Whether an airport is one where flights arrive from abroad — a large field, or
    /// one whose FBO offers customs (<see cref="CustomsService"/>).</summary>
    public async Task<bool> AirportOfEntryAsync(string icao, CancellationToken ct = default)
    {
        // Normalised so " egll" and "EGLL" find the same row.
        icao = icao.Trim().ToUpperInvariant();
        await using var world = await _world.CreateDbContextAsync(ct);
        var airport = await world.Airports.AsNoTracking().FirstOrDefaultAsync(a => a.Icao == icao, ct);
        if (airport == null) return false;
        // A large field answers true without loading its FBO setup.
        if (airport.IsLarge) return true;
        var setup = await _fuel.AirportAsync(icao, ct);
        // The airport's seeded FBO services are checked first, then the customs flag on saved
        // FBOs as ServicesAsync reads them.
        return setup.Fbos.Any(f => f.Services.Contains(CustomsService))
            || (await ServicesAsync(airport, ct)).Any(s => s.Customs);
    }

    /// <summary>What an airport's FBOs offer right now, per FBO — open-all-night and customs,
    /// each the saved FBO's where one is owned and otherwise the tier's default.</summary>
    public async Task<IReadOnlyList<FboServices>> ServicesAsync(Airport airport,
        CancellationToken ct = default)
    {
        var icao = airport.Icao;
        await using var save = await _save.CreateDbContextAsync(ct);
        // Lifts the query filter named Company and leaves out sold FBOs; where one FBO id has
        // several unsold rows, the earliest acquired row is kept.
        var owned = (await save.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(o => o.AirportIcao == icao && o.SoldUtc == null).ToListAsync(ct))
            .GroupBy(o => o.FboId).ToDictionary(g => g.Key, g => g.OrderBy(o => o.AcquiredUtc).First());
        var offerings = _options.Offerings;
        return FuelService.WithOwned(icao, _fuel.SetupOf(airport).Fbos, owned.Values).Select(f =>
        {
            // An FBO that has no saved row falls back to its tier's defaults.
            var own = owned.GetValueOrDefault(f.Id);
            var offered = own != null
                ? FboOfferingRules.Offered(own, f.Tier, offerings)
                : FboOfferingRules.DefaultsFor(f.Tier, offerings);
            return new FboServices(f.Id, FboOfferingRules.OpenAllNight(offered, offerings),
                f.Services.Contains(CustomsService) || own?.Customs == true);
        }).ToList();
    }

    /// <summary>Drops the built pulls, so the very next read rebuilds them.</summary>
    public void Forget() => _cache.Clear();

    private async Task<RegionPull?> BuildAsync(Region region, DateTime now, CancellationToken ct)
    {
        // Upper-cased and de-duplicated so a region listing "kjfk" and "KJFK" asks for one airport
        // once.
        var icaos = region.Airports.Select(i => i.ToUpperInvariant()).Distinct().ToList();
        await using var world = await _world.CreateDbContextAsync(ct);
        var airports = await world.Airports.AsNoTracking().Include(a => a.Runways)
            .Where(a => icaos.Contains(a.Icao)).ToListAsync(ct);
        // A region may list airports the world data lacks; with fewer than two found, there is
        // nothing to weigh one airport against.
        if (airports.Count < 2) return null;

        await using var save = await _save.CreateDbContextAsync(ct);
        // Same rules as ServicesAsync (Company filter lifted, sold rows left out, earliest
        // acquired row per FBO id), applied to every airport of the region at once.
        var owned = (await save.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(o => icaos.Contains(o.AirportIcao) && o.SoldUtc == null).ToListAsync(ct))
            .GroupBy(o => o.FboId).ToDictionary(g => g.Key, g =>
                g.OrderBy(o => o.AcquiredUtc).First());

        // One entry per airport that was found, each carrying its FBO scores, tier visits, longest
        // runway, open hours and entry status.
        var built = new List<PullAirport>();
        foreach (var airport in airports)
        {
            var setup = _fuel.SetupOf(airport);
            var fbos = FuelService.WithOwned(airport.Icao, setup.Fbos,
                owned.Values.Where(o => o.AirportIcao == airport.Icao));
            // Every FBO the airport has: a saved one scored as it stands now, the others by tier.
            var scores = fbos.Select(f => owned.TryGetValue(f.Id, out var own)
                ? FboOfferingRules.ScoresNow(own, f.Tier, now, _options.NewFboRampMonths, _options.Offerings)
                : FboOfferingRules.NpcScores(f.Id, f.Tier, _options.Offerings)).ToList();
            // Which of those are open all night, per the offering rules.
            var openAllNight = fbos.Select(f => owned.TryGetValue(f.Id, out var own)
                ? FboOfferingRules.OpenAllNight(
                    FboOfferingRules.Offered(own, f.Tier, _options.Offerings), _options.Offerings)
                : FboOfferingRules.OpenAllNight(
                    FboOfferingRules.DefaultsFor(f.Tier, _options.Offerings), _options.Offerings)).ToList();
            // An airport of entry: a large field, or one with an FBO, seeded or saved, that
            // offers customs.
            var serves = airport.IsLarge
                || setup.Fbos.Any(f => f.Services.Contains(CustomsService))
                || owned.Values.Any(o => o.AirportIcao == airport.Icao && o.Customs);
            // The scores and open-all-night lists are built from the same FBO sequence in the same
            // order, so their positions line up.
            built.Add(new PullAirport(
                airport.Icao, airport.Latitude, airport.Longitude, scores,
                _options.VisitsPerDay.GetValueOrDefault(setup.Tier.ToString()),
                airport.Runways.Select(r => r.LengthFt).DefaultIfEmpty(0).Max(),
                RegionPull.OpenHoursOf(openAllNight, O), serves));
        }

        // Every region shares the one cached mix from Mix.
        return new RegionPull(built, Mix(), O);
    }

    /// <summary>archetypes.json's clients folded by pull profile, weighed — the pull default
    /// profile alone when the file can't be read or brings no client with it.</summary>
    private IReadOnlyDictionary<string, double> Mix()
    {
        // The file is read at most once per instance; Forget does not clear this field.
        if (_mix != null) return _mix;
        var mix = new Dictionary<string, double>();
        try
        {
            var path = _files.ArchetypesJson;
            if (path != null && File.Exists(path))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                // A missing "archetypes" key throws KeyNotFoundException, and a non-array value
                // throws InvalidOperationException; the catch below handles both.
                foreach (var a in doc.RootElement.GetProperty("archetypes").EnumerateArray())
                {
                    var id = a.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    // A group that is missing or does not parse, case ignored, becomes null rather
                    // than failing the archetype.
                    ClientGroup? group = a.TryGetProperty("group", out var g)
                                         && Enum.TryParse<ClientGroup>(g.GetString(), true, out var parsed)
                        ? parsed : null;
                    // Only a JSON literal true counts; a string "true" or a number leaves it
                    // false.
                    bool anyAirport = a.TryGetProperty("anyAirport", out var any)
                                      && any.ValueKind == System.Text.Json.JsonValueKind.True;
                    // A missing or non-numeric weight counts as 1.
                    double weight = a.TryGetProperty("weight", out var w) && w.TryGetDouble(out var wd)
                        ? wd : 1;
                    var profile = RegionPull.ProfileFor(id, group, anyAirport, O);
                    // Weights add up per profile, so two archetypes of weight 2 and 1.5 that map
                    // to one profile give it 3.5.
                    mix[profile] = mix.GetValueOrDefault(profile) + weight;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                   or InvalidOperationException or KeyNotFoundException)
        {
            _logger.LogWarning(ex, "FBO pull: the client archetypes couldn't be read; every client weighs as {Profile}",
                O.DefaultProfile);
            // Drops any sums already made, so a file that fails partway through adds nothing.
            mix.Clear();
        }
        // An unreadable file, a missing file and an empty archetype list all end here with the
        // default profile at weight 1.
        if (mix.Count == 0) mix[O.DefaultProfile] = 1;
        return _mix = mix;
    }
}
