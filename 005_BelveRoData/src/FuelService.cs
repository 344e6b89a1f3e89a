/*
 * Prices, orders and records fuel for the player's active aircraft, reading fleet, contract and
 * usage rows from the save database and airports and runways from the world database.
 * BenchmarkAsync picks a daily cost basis from the spot points in FuelBenchmarkStore and caches it
 * by UTC day and store version, while SpotTrendAsync returns the raw points. Airport setups come
 * from the FBO catalog, given facts about runways and towers, and the quotes built for an airport
 * feed the default FBO pick, the crew price and purchase records. RecordFuelAsync adds one FboUse
 * row per purchase, judged against the company's active FBO contract, and then passes on to
 * handling waivers. JetFuelAsync and ClearOrderAsync take the GameLock before they load and change
 * the tracked jet.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// Where fuel is priced, bought and ordered. The order sits on the jet (<see cref="Aircraft"/>).
///
/// The benchmark comes from the EIA spot series, unless the fuel mode is fixed.
/// </summary>
public sealed partial class FuelService : IFuelService
{
    private IDbContextFactory<SaveDbContext> _saveFactory;
    private IDbContextFactory<WorldDbContext> _worldFactory;
    private FuelBenchmarkStore _store;
    private EconomyOptions _economy;
    private AirportTierOptions _tierOptions;
    private CharterOptions _charterOptions;
    private FuelDataFiles _files;
    private TimeProvider _time;
    private ILogger<FuelService> _logger;
    private EventCrowdService? _crowds;
    private FacilityOptions? _facilities;
    private IMetarHistory? _metars;
    private readonly GameLock _game;
    private FboCatalog? _catalog;

    // Resolved once for the life of a day, and again when new EIA data arrives. The pilot never watches a
    // price that changes between one click and the next.
    private Cached<FuelBenchmark>? _benchmark;
    private Cached<SpotHistory>? _history;
    /// <summary>
    /// Holds the source that was logged last, so the information line is written on the first call
    /// and again only when the source changes.
    /// </summary>
    private BenchmarkSource? _lastLoggedSource;
    /// <summary>
    /// Holds the UTC day of the last stale warning, so that warning is logged at most once a day.
    /// </summary>
    private DateOnly? _staleWarnedOn;

    public FuelService(IDbContextFactory<SaveDbContext> saveFactory,
                       IDbContextFactory<WorldDbContext> worldFactory,
                       FuelBenchmarkStore store,
                       EconomyOptions economy,
                       AirportTierOptions tierOptions,
                       CharterOptions charterOptions,
                       FuelDataFiles files,
                       TimeProvider time,
                       ILogger<FuelService> logger,
                       GameLock? game = null,
                       EventCrowdService? crowds = null,
                       // Charter partners for the fuel-discount clause; null in tests that don't exercise it.
                       FacilityOptions? facilities = null,
                       IMetarHistory? metars = null)
    {
        this._saveFactory = saveFactory; this._worldFactory = worldFactory; this._store = store; this._economy = economy; this._tierOptions = tierOptions;
        this._charterOptions = charterOptions; this._files = files; this._time = time; this._logger = logger; this._crowds = crowds;
        this._facilities = facilities; this._metars = metars;
        // Without a shared lock, a new GameLock is made here, and it serializes only the callers
        // of this instance.
        _game = game ?? new GameLock();
    }

    /// <summary>Charter partner discounts (null in tests that don't set them).</summary>
    internal FacilityOptions? Facilities => _facilities;

    internal IReadOnlyList<Fbo> CuratedFbos => LoadCatalog().Curated;

    internal EventCrowdService? Crowds => _crowds;

    /// <summary>The airport's own longitude.</summary>
    internal async Task<double?> LongitudeAsync(string icao, CancellationToken ct)
    {
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        // Matches icao exactly as given, while TierAsync and AirportAsync upper-case the code
        // first.
        return await world.Airports.AsNoTracking().Where(a => a.Icao == icao)
            .Select(a => a.Longitude).FirstOrDefaultAsync(ct);
    }

    private FuelOptions Fuel => _economy.Fuel;

    // UTC: the benchmark changes on the same day for every pilot.
    private DateOnly Today => DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime);

    public async Task<FuelBenchmark> BenchmarkAsync(CancellationToken ct = default)
    {
        // Today and the store version are read once, so one call never mixes two days or two data
        // loads.
        var today = Today;
        var version = _store.Version;
        FuelBenchmark b;
        // A cache hit needs both the same day and the same store version, so a fresh EIA load
        // forces a new selection on the same day.
        if (_benchmark is { } c && c.Day == today && c.Version == version)
        {
            b = c.Value;
        }
        else
        {
            // In fixed mode an empty list goes to FuelBenchmark.Select. Otherwise at least one
            // point is requested, so a CostBasisDays of 0 or less still asks for 1 and a value of
            // 30 asks for 30.
            var spot = Fuel.IsFixed
                ? (IReadOnlyList<BenchmarkPoint>)[]
                : await _store.LatestAsync("EER_EPJK_PF4_RGC_DPG", Math.Max(1, Fuel.CostBasisDays), ct);
            b = FuelBenchmark.Select(spot, today, Fuel);
            _benchmark = new Cached<FuelBenchmark>(today, version, b);
        }

        // This runs on cache hits too, and since _lastLoggedSource starts as null the first call
        // always logs.
        if (b.Source != _lastLoggedSource)
        {
            _lastLoggedSource = b.Source;
            _logger.LogInformation("Fuel benchmark: {Source}, cost basis {Spot:0.000} USD/gal, newest value {AsOf}",
                b.Source, b.SpotPerUsGallon, b.AsOf?.ToString("yyyy-MM-dd") ?? "n/a");
        }
        // The stale check runs on every call, but _staleWarnedOn limits the warning to once per
        // UTC day.
        if (b.Stale && _staleWarnedOn != today)
        {
            _staleWarnedOn = today;
            _logger.LogWarning("Fuel benchmark is stale: newest EIA value is from {AsOf}", b.AsOf);
        }
        return b;
    }

    public async Task<JetFuel?> JetFuelAsync(CancellationToken ct = default)
    {
        // The lock is held across the read and the possible save, so the order can't change
        // between the check and the write.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var jet = await FleetQueries.ActiveAircraftAsync(db, ct, track: true);
        if (jet is null) return null;

        // The standing order belongs to the airport it was placed at, so it is dropped and saved once the
        // jet has left that field.
        var at = jet.FuelOrderAirportIcao;
        // A null order airport means there is no standing order. The != check is ordinal and
        // case-sensitive, unlike the check in FillToPlanAsync.
        if (at is not null && at != jet.LocationIcao)
        {
            _logger.LogInformation("Fuel order at {Icao} dropped: {Registration} is now at {Location}",
                at, jet.Registration, jet.LocationIcao);
            jet.FuelOrderFboId = null;
            jet.FuelOrderAirportIcao = null;
            jet.FuelOrderGal = 0;
            await db.SaveChangesAsync(ct);
        }
        // The grade and the tank capacity both follow from the aircraft type and the fuel options.
        var grade = FuelGrades.For(jet.Type, Fuel);
        var tank = FuelGrades.TankGallons(jet.Type, Fuel);
        return new JetFuel(jet.Id, jet.Registration, jet.LocationIcao, jet.FuelOnBoardGal,
            jet.FuelOrderFboId, jet.FuelOrderAirportIcao, jet.FuelOrderGal, grade, tank);
    }

    public async Task<string?> FillToPlanAsync(string originIcao, double rampFuelLb, CancellationToken ct = default)
    {
        Guid aircraftId;
        // The jet is read untracked in a short-lived context, without the game lock, and only its
        // id goes on to AutoOrderFuelFromLegPlansAsync once the context is gone.
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            var jet = await FleetQueries.ActiveAircraftAsync(db, ct, track: false);
            if (jet is null)
                return $"No fuel ordered: you have no aircraft of your own to fuel.";
            // The origin is compared without regard to case, so a lower-case plan origin still
            // matches the jet's location.
            if (!string.Equals(originIcao, jet.LocationIcao, StringComparison.OrdinalIgnoreCase))
                return $"No fuel ordered: the plan leaves from {originIcao}, and {jet.Registration} is at {jet.LocationIcao}.";
            aircraftId = jet.Id;
        }
        return await AutoOrderFuelFromLegPlansAsync(aircraftId, rampFuelLb, ct);
    }

    public async Task ClearOrderAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Unlike JetFuelAsync, which returns null, this throws when there is no active aircraft.
        var jet = await FleetQueries.ActiveAircraftAsync(db, ct, track: true)
            ?? throw new InvalidOperationException("No aircraft to fuel.");
        ClearOrder(jet);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The lowest company price at the airport for the jet's grade; null where nobody sells fuel.</summary>
    internal async Task<decimal?> CrewPriceAsync(Aircraft jet, string icao, CancellationToken ct)
    {
        var quote = await QuoteAsync(icao, ct);
        var grade = FuelGrades.For(jet.Type, Fuel);
        // Each posted price is turned into the company's price for the grade, and the lowest one
        // is returned. An airport with no prices gives null instead of letting Min throw.
        return quote.Prices.Count != 0 ? quote.Prices.Min(p => quote.CompanyPrice(p, grade)) : null;
    }

    public async Task<string?> DefaultFboAsync(string icao, string? keep, FuelGrade grade = default, CancellationToken ct = default)
    {
        return DefaultFbo(await QuoteAsync(icao, ct), keep, grade);
    }

    internal static string? DefaultFbo(FuelQuote quote, string? keep, FuelGrade grade = default)
    {
        // Each candidate carries the company price for the grade along with the owned and contract
        // flags, and keep is passed to FboPick.Choose unchanged.
        List<FboCandidate> candidates = [.. quote.Prices.Select(p =>
            new FboCandidate(p.Fbo.Id, quote.CompanyPrice(p, grade), quote.IsOwned(p.Fbo.Id), quote.IsContract(p.Fbo.Id)))];
        return FboPick.Choose(candidates, keep);
    }

    private async Task RecordFuelAsync(SaveDbContext db, Aircraft jet, FuelQuote quote, FboPrice? price, FuelGrade grade,
                                       double gallons, decimal unit, DateTime atUtc, Guid? tripId, CancellationToken ct)
    {
        // Nothing is recorded without facility options or without a price row, so tests that don't
        // set partners write no FboUse.
        if (_facilities is null || price is null) return;
        var contract = await FboDeals.ActiveAsync(db, jet.CompanyId, ct);
        // The posted price is the full-service avgas price for avgas and the Jet A price for every
        // other grade.
        var posted = grade == FuelGrade.Avgas ? price.AvgasFullService : price.JetA;

        // An exemption granted on arrival carries over when the fuel is bought from that same FBO.
        var arrival = contract is null
            ? null
            : await db.FboUses.AsNoTracking()
                .Where(u => u.AircraftId == jet.Id && u.Kind == FboUseKind.Parked && u.AirportIcao == quote.AirportIcao)
                .OrderByDescending(u => u.AtUtc)
                .FirstOrDefaultAsync(ct);
        // An exemption carries over only when the latest arrival at this airport had a live one
        // (not None) and used this same FBO. Otherwise the judgement starts from
        // None.
        var carried = arrival is { Exemption: not ContractExemption.None }
                      && arrival.FboId == price.Fbo.Id
            ? arrival.Exemption
            : ContractExemption.None;

        var (kept, exemption) = FboDeals.Judge(contract, quote, price.Fbo.Id, _facilities, carried);
        // Outside a trip, a kept verdict of true becomes null instead of false, while a false
        // verdict stays as it is.
        if (tripId is null && kept == true) kept = null;
        var isContract = quote.IsContract(price.Fbo.Id);

        // ContractId is set only when there is a verdict, an exemption or a contract FBO. Saved is
        // gallons times max(0, posted minus paid), rounded to whole units, so 300 gal at 6.10
        // posted and 5.85 paid gives 75, and paying more than posted gives 0.
        db.FboUses.Add(new FboUse
        {
            CompanyId = jet.CompanyId,
            AircraftId = jet.Id,
            AirportIcao = quote.AirportIcao,
            FboId = price.Fbo.Id,
            ChainKey = FboDeals.ChainOf(quote, price.Fbo.Id, _facilities),
            Kind = FboUseKind.Fuel,
            AtUtc = atUtc,
            Gallons = gallons,
            Posted = posted,
            CostBasis = quote.CostBasis,
            Paid = unit,
            ContractId = kept.HasValue || exemption != ContractExemption.None || isContract ? contract?.Id : null,
            Saved = isContract
                ? Math.Round((decimal)gallons * Math.Max(0m, posted - unit), 0, MidpointRounding.AwayFromZero)
                : 0m,
            Kept = kept,
            Exemption = exemption,
        });
        // The row is only added to the context here; this method never calls SaveChanges itself.
        await ApplyHandlingWaiverAsync(db, jet, quote, price, gallons, atUtc, tripId, ct);
    }

    private static void ClearOrder(Aircraft jet)
    {
        // A null FBO, a null airport and zero gallons together mark the no-order state, the same
        // one JetFuelAsync sets when it drops an order.
        jet.FuelOrderFboId = null;
        jet.FuelOrderAirportIcao = null;
        jet.FuelOrderGal = 0;
    }

    public async Task<AirportTier> TierAsync(string icao, CancellationToken ct = default)
    {
        // The code is upper-cased here, because SetupAsync matches Icao exactly.
        return (await SetupAsync(icao.ToUpperInvariant(), ct)).Setup.Tier;
    }

    public async Task<AirportFuelSetup> AirportAsync(string icao, CancellationToken ct = default)
    {
        return (await SetupAsync(icao.ToUpperInvariant(), ct)).Setup;
    }

    private async Task<(AirportFuelSetup Setup, string Name)> SetupAsync(string icao, CancellationToken ct)
    {
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        // Runways are loaded with the airport because SetupOf needs their surfaces and lengths. An
        // unknown code gives a null airport and an empty name.
        var airport = await world.Airports.AsNoTracking().Include(a => a.Runways)
            .FirstOrDefaultAsync(a => a.Icao == icao, ct);
        return (SetupOf(icao, airport), airport?.Name ?? "");
    }

    public AirportFuelSetup SetupOf(Airport airport) => SetupOf(airport.Icao, airport);

    private AirportFuelSetup SetupOf(string icao, Airport? airport)
    {
        var hard = _charterOptions.HardSurfaceCodes;
        // Only runways whose surface is in HardSurfaceCodes count. With a 5000 ft hard runway and
        // a 7000 ft soft one the result is 5000, and with no hard runway it is 0.
        var longestHard = airport is not null
            ? airport.Runways.Where(r => hard.Contains(r.Surface)).Select(r => r.LengthFt).DefaultIfEmpty(0).Max()
            : 0;
        // An unknown airport yields facts with a 0 ft runway and no tower.
        var facts = new AirportFacts(icao, longestHard, airport?.HasTower ?? false);
        return LoadCatalog().At(facts, airport?.Name);
    }

    /// <summary>The curated FBOs plus the company's own FBOs that the catalog doesn't list.</summary>
    public static List<Fbo> WithOwned(string icao, IEnumerable<Fbo> fbos, IEnumerable<OwnedFbo> owned)
    {
        var list = fbos.ToList();
        // Owned FBOs are added only when their id isn't already in the curated list, as Premium
        // entries with no services, so a curated entry with the same id wins. Two owned rows
        // sharing a new id are both added, because the check runs against the list before anything
        // is appended.
        list.AddRange(owned
            .Where(o => list.All(f => f.Id != o.FboId))
            .Select(o => new Fbo(o.FboId, icao, o.Name, null, FboTier.PremiumChain, false, new HashSet<string>(), false, null))
            .ToList());
        return list;
    }

    public async Task<IReadOnlyList<BenchmarkPoint>> SpotTrendAsync(int days, CancellationToken ct = default)
    {
        // Fixed mode has no spot trend to show.
        if (Fuel.IsFixed) return [];
        // The window starts days before today's UTC date.
        return await _store.SinceAsync("EER_EPJK_PF4_RGC_DPG", Today.AddDays(-days), ct);
    }
}
