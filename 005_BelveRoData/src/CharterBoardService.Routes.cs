/*
 * Answers route, distance and fuel-stop questions for the charter board from a cached world
 * geography, and posts a test charter. NoFuelStopsAsync walks a job's legs and runs one fuel-stop
 * route search per origin, destination and type, sharing each result through a bounded cache of
 * lazy tasks so that concurrent callers await the same search. CreateTestTripAsync enters the game
 * lock and then a semaphore before it reads the active aircraft, picks a nearby field, and prices
 * and saves a posted trip. WithStops gives a job generator its stop airports, a route cache tied
 * to the settings that shape routes, and a continent lookup read once from a CSV.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Clients;
using BelveRo.Core.Cabin;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    private List<string> NearbyOrigins(WorldGeo geo, IEnumerable<string> from)
    {
        // OfType drops null codes and Distinct drops repeats; codes missing from the airport table
        // are skipped, so with no known codes the result is empty because Any over an empty list
        // is false.
        var points = from.OfType<string>().Distinct()
            .Where(geo.Airports.ContainsKey)
            .Select(i => geo.Airports[i])
            .ToList();
        // Every usable airport is tested against every known point, so one within
        // NearbyOriginMaxNm of any given airport qualifies, including each given airport itself if
        // it is usable.
        return geo.Usable.Values
            .Where(d => points.Any(p => GeoMath.DistanceNm(p.Latitude, p.Longitude, d.Latitude, d.Longitude) <= _options.NearbyOriginMaxNm))
            .Select(d => d.Icao)
            .ToList();
    }

    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;
    private readonly CharterOptions _options;
    private readonly EconomyOptions _economy;
    private readonly CharterDataFiles _files;
    private readonly TimeProvider _time;
    private readonly ILogger<CharterBoardService> _logger;
    private readonly PilotService? _pilot;
    private readonly ReputationOptions? _reputation;
    private readonly EventStore? _events;
    private readonly EventOptions? _eventOptions;
    private readonly GameLock _game;
    private readonly AircraftPricingService? _aircraftPricing;
    private readonly MarketEventLog? _marketEvents;
    private readonly CabinOptions? _cabin;
    private readonly RegionPullService? _pull;
    private readonly Newswire? _newswire;
    private readonly CrewOptions? _crew;
    private readonly OperatorOptions? _operatorBooks;
    private readonly IServiceProvider? _services;
    private readonly ClientLifeOptions? _clientLife;
    private readonly CompanyNewsLog? _companyNews;
    private readonly ClientHabitsOptions? _clientHabits;
    private readonly ClientMoneyOptions? _clientMoney;
    private readonly ClientLivesOptions? _clientLives;
    private readonly ClientTraitOptions? _clientTraits;
    private readonly AccountsOptions? _accounts;
    private readonly ForecastOptions? _forecast;
    private readonly MarketTotals? _marketTotals;
    private readonly ContractOptions? _contracts;
    private readonly ClientCancelOptions? _clientCancels;
    private readonly LuggageOptions? _luggage;
    private readonly OutcomeRolls? _rolls;
    private readonly AcquisitionOptions? _acquisitions;
    private readonly AgreementOptions? _agreements;
    private readonly JetCardService? _jetCards;
    private readonly FirmLifeOptions? _firmLife;
    private readonly FirmLifeService? _firmLifeService;
    private readonly PassOnOptions? _passOn;
    private readonly SubcharterOptions? _subcharters;
    private readonly ManagementService? _managedAircraft;
    private readonly AirportDemandStore? _airportDemand;
    private readonly SemaphoreSlim _liveGate;
    private readonly ConcurrentDictionary<(string, string, string), Lazy<Task<bool>>> _fuelStopRoutes;
    private readonly SemaphoreSlim _gate;
    private readonly ConcurrentDictionary<string, Region> _nearestRegion;
    private readonly ConcurrentDictionary<string, byte> _warnedRegions;
    private readonly SemaphoreSlim _geoGate;
    private readonly object _clientDataGate;
    private readonly ConcurrentDictionary<(string, string, AircraftClass), IReadOnlyList<FuelStopOffer>> _stopRoutes;
    private readonly ConcurrentDictionary<string, byte> _busyNews;
    private readonly List<string> _busyPending;
    private readonly List<(Guid, string, DateTime)> _runLines;
    private readonly ConcurrentDictionary<string, double[]> _seasons;
    private readonly List<(Guid, string)> _finalToasts;
    private readonly ConcurrentDictionary<string, Task<(DateTime, RegionForecast)>> _forecasts;

    // What the board reads once and keeps; each is filled on first use.
    private WorldGeo? _geo;
    private List<DestinationAirport>? _stopAirports;
    private string? _stopRoutesKey;
    private IReadOnlyDictionary<string, string>? _continents;
    private HolidayCalendar? _holidays;
    private OpenHolidaysCountries? _openHolidays;
    private List<SchoolRule>? _schoolRules;
    private CultureZones? _culture;
    private ClientData? _clientData;
    private ClientNamePools? _names;
    private StatesWorld? _statesWorld;
    private DemandKept? _demand;
    private AdsbDemand? _adsb;
    private IReadOnlyList<DemandEstimateInput>? _estimateInputs;
    private IReadOnlyList<FinancialCentre>? _centres;
    private (DateTime, IReadOnlyList<RealEvent>)? _races;
    private IReadOnlyDictionary<AircraftClass, ClassProfile>? _projectProfiles;
    private LiveFlightsKept? _live;
    private DateOnly? _finalsDay;
    private DateOnly? _finalsPendingDay;

    /// <summary>
    /// Only the first seven dependencies are required, and the optional ones stay null except the
    /// game lock. A missing lock is replaced by a new GameLock owned by this instance, so
    /// CreateTestTripAsync always has a lock to enter.
    /// </summary>
    public CharterBoardService(
        IDbContextFactory<SaveDbContext> saveFactory,
        IDbContextFactory<WorldDbContext> worldFactory,
        CharterOptions options,
        EconomyOptions economy,
        CharterDataFiles files,
        TimeProvider time,
        ILogger<CharterBoardService> logger,
        PilotService? pilot = null,
        ReputationOptions? reputation = null,
        EventStore? events = null,
        EventOptions? eventOptions = null,
        GameLock? game = null,
        AircraftPricingService? aircraftPricing = null,
        MarketEventLog? marketEvents = null,
        CabinOptions? cabin = null,
        RegionPullService? pull = null,
        Newswire? newswire = null,
        CrewOptions? crew = null,
        OperatorOptions? operatorBooks = null,
        IServiceProvider? services = null,
        ClientLifeOptions? clientLife = null,
        CompanyNewsLog? companyNews = null,
        ClientHabitsOptions? clientHabits = null,
        ClientMoneyOptions? clientMoney = null,
        ClientLivesOptions? clientLives = null,
        ClientTraitOptions? clientTraits = null,
        AccountsOptions? accounts = null,
        ForecastOptions? forecast = null,
        MarketTotals? marketTotals = null,
        ContractOptions? contracts = null,
        ClientCancelOptions? clientCancels = null,
        LuggageOptions? luggage = null,
        OutcomeRolls? rolls = null,
        AcquisitionOptions? acquisitions = null,
        AgreementOptions? agreements = null,
        JetCardService? jetCards = null,
        FirmLifeOptions? firmLife = null,
        FirmLifeService? firmLifeService = null,
        PassOnOptions? passOn = null,
        SubcharterOptions? subcharters = null,
        ManagementService? managedAircraft = null,
        AirportDemandStore? airportDemand = null)
    {
        _saveFactory = saveFactory;
        _worldFactory = worldFactory;
        _options = options;
        _economy = economy;
        _files = files;
        _time = time;
        _logger = logger;
        _pilot = pilot;
        _reputation = reputation;
        _events = events;
        _eventOptions = eventOptions;
        _game = game ?? new GameLock();
        _aircraftPricing = aircraftPricing;
        _marketEvents = marketEvents;
        _cabin = cabin;
        _pull = pull;
        _newswire = newswire;
        _crew = crew;
        _operatorBooks = operatorBooks;
        _services = services;
        _clientLife = clientLife;
        _companyNews = companyNews;
        _clientHabits = clientHabits;
        _clientMoney = clientMoney;
        _clientLives = clientLives;
        _clientTraits = clientTraits;
        _accounts = accounts;
        _forecast = forecast;
        _marketTotals = marketTotals;
        _contracts = contracts;
        _clientCancels = clientCancels;
        _luggage = luggage;
        _rolls = rolls;
        _acquisitions = acquisitions;
        _agreements = agreements;
        _jetCards = jetCards;
        _firmLife = firmLife;
        _firmLifeService = firmLifeService;
        _passOn = passOn;
        _subcharters = subcharters;
        _managedAircraft = managedAircraft;
        _airportDemand = airportDemand;
        // Each SemaphoreSlim(1, 1) admits one holder at a time, and the caches begin empty and
        // fill on demand.
        _liveGate = new SemaphoreSlim(1, 1);
        _fuelStopRoutes = new ConcurrentDictionary<(string, string, string), Lazy<Task<bool>>>();
        _gate = new SemaphoreSlim(1, 1);
        _nearestRegion = new ConcurrentDictionary<string, Region>();
        _warnedRegions = new ConcurrentDictionary<string, byte>();
        _geoGate = new SemaphoreSlim(1, 1);
        _clientDataGate = new object();
        _stopRoutes = new ConcurrentDictionary<(string, string, AircraftClass), IReadOnlyList<FuelStopOffer>>();
        _busyNews = new ConcurrentDictionary<string, byte>();
        _busyPending = new List<string>();
        _runLines = new List<(Guid, string, DateTime)>();
        _seasons = new ConcurrentDictionary<string, double[]>();
        _finalToasts = new List<(Guid, string)>();
        _forecasts = new ConcurrentDictionary<string, Task<(DateTime, RegionForecast)>>();
    }

    /// <summary>
    /// Returns null when the type has no nonstop limit, or when every leg into a usable airport has
    /// an acceptable fuel-stop route. Otherwise it returns a message for the first leg that fails,
    /// and legs into airports that are not usable are never checked.
    /// </summary>
    public async Task<string?> NoFuelStopsAsync(Trip job, AircraftType type, CancellationToken ct = default)
    {
        if (FuelStops.NonstopNm(type, _options.FuelStops) is null) return null;
        var geo = await GeoAsync(ct);
        foreach (var leg in Itinerary.Of(job).Where(leg => geo.Usable.ContainsKey(leg.ToIcao)))
        {
            // The key holds only the two codes and the jet-card name, so one search serves every
            // job that flies the same leg with the same type.
            var key = (leg.FromIcao, leg.ToIcao, type.JetCardName);
            // Past MostRoutesKept entries the whole cache is emptied rather than trimmed, and
            // callers already holding a Lazy still await their own task.
            if (_fuelStopRoutes.Count > MostRoutesKept) _fuelStopRoutes.Clear();
            // If two callers race, GetOrAdd may build two Lazy wrappers, but only the stored one
            // is read through Value, so the search runs once per key. Task.Run moves the search
            // off the caller's thread, and the result is fixed by the geography and settings seen
            // on the first call.
            var search = _fuelStopRoutes.GetOrAdd(key,
                _ => new Lazy<Task<bool>>(() => Task.Run(() => geo.Usable.TryGetValue(leg.FromIcao, out var from)
                    && FuelStops.Route(from, geo.Usable[leg.ToIcao], geo.Usable.Values, type, type.JetCardMinRunwayFt ?? 0,
                        _options.FuelStops, _options.LongHaul.RouteSearches) is not null)));
            bool found;
            // Cancellation only abandons this wait: the search keeps running and stays cached for
            // a later call. Any other failure evicts the key so the next call searches again, then
            // rethrows.
            try { found = await search.Value.WaitAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _fuelStopRoutes.TryRemove(key, out _); throw; }
            if (!found) return $"No fuel stops on the way from {leg.FromIcao} to {leg.ToIcao}: {FuelStops.BeyondReach(leg.DistanceNm, type, _options.FuelStops)}";
        }
        return null;
    }

    /// <summary>
    /// The same question for a board job the view already holds, which
    /// can't get the Trip its compute needs from the client: a one-off
    /// short-lived query, off the save's existing request path.
    /// </summary>
    public async Task<string?> NoFuelStopsForAsync(Guid jobId, string typeName, CancellationToken ct = default)
    {
        // An empty or unknown type name returns null, and so does a missing job, which is the same
        // value as a job whose stops are fine.
        if (string.IsNullOrEmpty(typeName)
            || !(await TypesAsync(ct)).TryGetValue(typeName, out var type)) return null;
        await using var save = await _saveFactory.CreateDbContextAsync(ct);
        // The trip is read without change tracking, and its legs are loaded along with it.
        var job = await save.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == jobId, ct);
        return job is null ? null : await NoFuelStopsAsync(job, type, ct);
    }

    /// <summary>
    /// A null job becomes Guid.Empty and a null type becomes an empty name, so either one yields
    /// null. Otherwise the trip is read again from the save.
    /// </summary>
    Task<string?> ICharterBoardService.NoFuelStopsAsync(Trip job, AircraftType? type, CancellationToken ct)
        => NoFuelStopsForAsync(job?.Id ?? Guid.Empty, type?.JetCardName ?? "", ct);

    /// <summary>
    /// Returns null unless both codes are in the airport table; otherwise GeoMath gives the
    /// distance in nautical miles between the two airports' coordinates.
    /// </summary>
    public async Task<double?> DistanceNmAsync(string fromIcao, string toIcao, CancellationToken ct = default)
    {
        var geo = await GeoAsync(ct);
        return !geo.Airports.TryGetValue(fromIcao, out var from) || !geo.Airports.TryGetValue(toIcao, out var to)
            ? null
            : GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
    }

    public async Task<(Trip? Job, string? Message)> CreateTestTripAsync(CancellationToken ct = default)
    {
        // The game lock is entered before _gate, and the two are released in reverse order by the
        // finally block and the using disposal. The local _game shadows the field, which is why
        // the field is reached through this.
        using var _game = await this._game.EnterAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var now = _time.GetUtcNow().UtcDateTime;
            await using var save = await _saveFactory.CreateDbContextAsync(ct);
            var jet = await FleetQueries.ActiveAircraftAsync(save, ct);
            // Covers both a save with no active aircraft and an aircraft whose type is not loaded.
            if (jet?.Type is null) return (null, "No aircraft in this save.");
            var geo = await GeoAsync(ct);
            if (!geo.Airports.TryGetValue(jet.LocationIcao, out var from))
            {
                return (null, $"{jet.LocationIcao} isn't in the airport database. Rebuild it in Settings with the sim running.");
            }

            // A type with no takeoff distance is treated as needing 5,000 ft.
            var minRunway = jet.Type.TakeoffFt ?? 5000;
            // From fields other than the origin that have a long enough hard runway and lie 40–120
            // nm away, it takes the one nearest 60 nm. With candidates at 45, 70 and 110 nm the
            // gaps are 15, 10 and 50, so the 70 nm field wins. OrderBy is stable, so ties keep
            // pool order.
            var pick = geo.RandomPool
                .Where(d => d.Icao != from.Icao && d.LongestHardRunwayFt >= minRunway)
                .Select(d => (Field: d, Distance: GeoMath.DistanceNm(from.Latitude, from.Longitude, d.Latitude, d.Longitude)))
                .Where(x => x.Distance >= 40 && x.Distance <= 120)
                .OrderBy(x => Math.Abs(x.Distance - 60))
                .FirstOrDefault();
            // pick is a value tuple, so when nothing matches, FirstOrDefault returns a default
            // whose Field is null.
            if (pick.Field is null) return (null, $"No airport 40–120 nm from {from.Icao} with a {minRunway:N0} ft hard runway.");

            var typesList = await save.AircraftTypes.AsNoTracking().ToListAsync(ct);

            var profiles = ClassProfiles.Build(typesList);
            // Profiles are built from every type in the save, and a class with no profile cannot
            // be quoted.
            if (!profiles.TryGetValue(jet.Type.Class, out var profile)) return (null, $"There's no charter rate for the class of the {jet.Type.DisplayName}.");

            // Rounds now down to a ten-minute boundary, so 14:37:25Z becomes 14:30:00Z. The window
            // can therefore open up to ten minutes in the past.
            var start = new DateTime(now.Ticks - (now.Ticks % (TimeSpan.TicksPerMinute * 10)), DateTimeKind.Utc);
            // The quote is for two passengers, using the origin airport's country.
            var quote = CharterPricing.Quote(jet.Type.Class, pick.Distance, profile, start, _economy,
                await CountryAsync(jet.LocationIcao, ct), 2);
            // The departure window and the expiry both end DepartureWindowHours after start, and a
            // region that cannot be resolved falls back to "test".
            var job = new Trip
            {
                Status = TripStatus.Open, Type = TripType.Executive,
                OriginIcao = from.Icao, DestinationIcao = pick.Field.Icao, Pax = 2,
                DepartureWindowStartUtc = start, DepartureWindowEndUtc = start.AddHours(_options.DepartureWindowHours),
                ExpiresUtc = start.AddHours(_options.DepartureWindowHours), PostedUtc = now,
                RegionId = (await NearestRegionAsync(from.Icao, ct))?.Id ?? "test", MinClass = jet.Type.Class,
                DistanceNm = Math.Round(pick.Distance), EstimatedBlockHours = quote.EstimatedBlockHours,
                HourlyRate = quote.HourlyRate, BaseAmount = quote.BaseAmount, Fees = quote.Fees,
                PeakSurcharge = quote.PeakSurcharge, PeakName = quote.PeakName, Price = quote.Total,
                ClientName = "Test client", ClientCompany = "Charter Inc test flight",
                ClientGroup = ClientGroup.Corporate,
                DestinationRunwayFt = pick.Field.LongestHardRunwayFt
            };
            save.Trips.Add(job);
            // Saving comes before the log line, so only trips that were stored get logged.
            await save.SaveChangesAsync(ct);
            _logger.LogInformation("Test charter added: {From}->{To}, {Nm:F0} nm, boarding {Start:HH:mm}Z, {Price:N0} USD",
                job.OriginIcao, job.DestinationIcao, pick.Distance, start, job.Price);
            return (job, null);
        }
        finally { _gate.Release(); }
    }

    /// <summary>The aircraft types by jet-card name, for filling a trip's neutral performance fields from one.</summary>
    public async Task<IReadOnlyDictionary<string, AircraftType>> TypesAsync(CancellationToken ct = default)
    {
        await using var save = await _saveFactory.CreateDbContextAsync(ct);
        return await save.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName, ct);
    }

    internal static double CrewMoveDraw(Guid id)
    {
        // Guid.ToByteArray gives 16 bytes, and the two 32-bit words at offsets 4 and 8 are read
        // from them.
        var bytes = id.ToByteArray();
        // XOR of the two words divided by uint.MaxValue gives a value from 0 to 1 that is always
        // the same for a given id. An XOR of 0 gives 0.0 and an XOR of all ones gives 1.0.
        return (BitConverter.ToUInt32(bytes, 4) ^ BitConverter.ToUInt32(bytes, 8)) / 4294967295.0;
    }

    private CharterGenerator WithStops(CharterGenerator generator, WorldGeo geo, IReadOnlyDictionary<AircraftClass, ClassProfile> profiles)
    {
        // Stop airports are set only when LongHaul.AllClasses is on. The list is built from the
        // first geography passed in and reused on every later call.
        generator.StopAirports = _options.LongHaul.AllClasses
            ? (_stopAirports ??= geo.Usable.Values.ToList())
            : null;
        generator.StopRoutes = RoutesFor(profiles);
        // Yields null when the airport is unknown or its Region is not in the continent table.
        generator.ContinentOf = icao => geo.Airports.GetValueOrDefault(icao) is { } airport
            ? Continents().GetValueOrDefault(airport.Region)
            : null;
        return generator;
    }

    private ConcurrentDictionary<(string, string, AircraftClass), IReadOnlyList<FuelStopOffer>> RoutesFor(IReadOnlyDictionary<AircraftClass, ClassProfile> profiles)
    {
        var fuel = _options.FuelStops;
        // The key joins the fuel-stop settings, the route search count, and each class's range and
        // minimum runway. Ordering by class keeps the string the same whatever the dictionary's
        // enumeration order.
        var key = string.Join('|', new object[] { fuel.NonstopRangePercent, fuel.MaxDetourPercent, fuel.MaxOffered, _options.LongHaul.RouteSearches }
            .Concat(profiles.OrderBy(p => p.Key).Select(p => (object)$"{p.Key}:{p.Value.RangeNm}:{p.Value.MinRunwayFt}")));
        // A change in any of those values clears the shared cache, so routes found under old
        // settings are not handed out.
        if (_stopRoutesKey != key)
        {
            _stopRoutes.Clear();
            _stopRoutesKey = key;
        }
        return _stopRoutes;
    }

    private IReadOnlyDictionary<string, string> Continents()
    {
        // The table is loaded once and then reused.
        if (_continents is not null) return _continents;
        var path = Path.Combine(AppContext.BaseDirectory, "data", "country-continents.csv");
        if (!File.Exists(path))
        {
            _logger.LogWarning("Fuel stops: {Path} is missing, so a small class's fuel-stop jobs may cross an ocean", path);
            // A missing file caches an empty table, so the warning is logged only once and every
            // continent lookup then returns null.
            return _continents = new Dictionary<string, string>();
        }
        // Skips the header row and keeps rows with at least two fields whose first field has two
        // characters, matched ignoring case. A repeated code makes ToDictionary throw.
        return _continents = File.ReadLines(path).Skip(1)
            .Select(l => l.Split(','))
            .Where(f => f.Length >= 2 && f[0].Length == 2)
            .ToDictionary(f => f[0], f => f[1], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches a string of exactly four capital letters A–Z, with no lowercase letters, digits or
    /// spaces.
    /// </summary>
    [GeneratedRegex("^[A-Z]{4}$")]
    private static partial Regex IcaoLike();
}
