/*
 * Builds the dossier and leg briefings for charter trips, counts a client's trips with the
 * company, and gathers weather for airports. Trips are read untracked from the save database, and
 * airport names and positions come from the world database, each query through its own short-lived
 * context. The motive context combines world airports with templates, institutions, destinations,
 * teams and regions read from files, and is built once and kept in _motives until ForgetAirports
 * clears it. Places, teams and name pools are loaded lazily and kept for the service's lifetime.
 * When a file fails to load, a warning is logged and an empty fallback is used.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Clients;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>Builds the briefing and the dossier from the save.</summary>
public sealed partial class TripDossierService : ITripDossierService
{
    private CharterDataFiles nag;
    private AirportStore nah;
    private FuelService nai;
    private IDbContextFactory<SaveDbContext> naj;
    private BelveRo.Core.Crew.CrewOptions nak;
    private BelveRo.Core.Economy.EconomyOptions nal;
    private IDbContextFactory<WorldDbContext> nam;
    private ILogger<TripDossierService> nan;
    private TimeProvider nao;
    /// <summary>
    /// May be null; WeatherAsync then returns three empty maps without querying anything.
    /// </summary>
    private IMetarSource nap;
    /// <summary>
    /// May be null; weather is then returned with no forecasts.
    /// </summary>
    private ITafSource naq;
    /// <summary>
    /// This and the option fields below may be null, and each is treated as its feature being off.
    /// </summary>
    private ClientTraitOptions nar;
    private ClientMemoryOptions nas;
    private ClientLivesOptions nat;
    private ClientContactsOptions nau;
    private CharterOptions nav;

    /// <summary>The most trips whose motives are described in one call.</summary>
    private const int MostMotives = 500;

    public TripDossierService(
        CharterDataFiles files, AirportStore airports, FuelService fuel, IDbContextFactory<SaveDbContext> saveFactory,
        BelveRo.Core.Crew.CrewOptions crewOptions, BelveRo.Core.Economy.EconomyOptions economy, IDbContextFactory<WorldDbContext> worldFactory, ILogger<TripDossierService> logger,
        TimeProvider? time = null,
        IMetarSource? metars = null,
        ITafSource? tafs = null,
        ClientTraitOptions? traits = null,
        ClientMemoryOptions? clientMemory = null,
        ClientLivesOptions? clientLives = null,
        ClientContactsOptions? contacts = null,
        CharterOptions? charters = null)
    {
        nag = files; nah = airports; nai = fuel; naj = saveFactory; nak = crewOptions; nal = economy; nam = worldFactory; nan = logger;
        // A supplied TimeProvider fixes what Now returns; without one the system clock is used.
        nao = time ?? TimeProvider.System;
        nap = metars;
        naq = tafs;
        nar = traits;
        nas = clientMemory;
        nat = clientLives;
        nau = contacts;
        nav = charters;
    }

    /// <summary>UTC.</summary>
    private DateTime Now => nao.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Lazily filled caches with no locking; ForgetAirports resets only _motives, and the others
    /// are never reset.
    /// </summary>
    private IReadOnlyDictionary<string, PlaceNote>? _places;
    private IReadOnlyList<Team>? _teams;
    private ClientNamePools? _names;
    private MotiveContext? _motives;

    /// <summary>
    /// Gets the cached motive context, builds the base dossier, adds ties and the traits aboard,
    /// then appends reasons remembered by the client after the dossier's own booking reasons.
    /// </summary>
    public async Task<Dossier> DossierAsync(Trip trip, CancellationToken ct = default)
    {
        var motives = await MotiveContextAsync(ct);
        var dossier = TripDossier.Build(trip, motives.AirportName, motives.Places, motives.Teams, TripMotives.Describe(trip, trip.Client, motives), motives.Institutions, motives.Templates);
        var ties = new List<DossierTie>();
        ties.AddRange(Ties(trip.Client, motives).Select(t => new DossierTie(t.Role, t.Place)));
        // LearnedTripsAsync returns null when client styles are off, and Aboard then adds no style
        // facts.
        dossier = dossier with { Ties = ties, Aboard = Aboard(trip, await LearnedTripsAsync(trip, ct)) };
        var stayed = dossier.Booking;
        var made = await MemoryReasonsAsync(trip, ct);
        // Booking reasons come first: 2 from the dossier and 3 from memory give an array of 5,
        // with the memory reasons in slots 2 to 4.
        var reasons = new DossierReason[stayed.Count + made.Count];
        var n = 0;
        foreach (var r in stayed) { reasons[n] = r; n += 1; }
        foreach (var r in made) { reasons[n] = r; n += 1; }
        return dossier with { Booking = reasons };
    }

    /// <summary>The dossier of a trip read afresh from the save.</summary>
    public async Task<Dossier> DossierForAsync(Guid tripId, CancellationToken ct = default)
        => await DossierAsync(await KeptTripAsync(tripId, ct), ct);

    /// <summary>
    /// Only the trip's id is used, and the trip is read again from the save; a null trip passes
    /// Guid.Empty, and when no trip has that id KeptTripAsync throws.
    /// </summary>
    async Task<Dossier> ITripDossierService.DossierAsync(Trip trip, CancellationToken ct)
        => await DossierForAsync(trip?.Id ?? Guid.Empty, ct);

    /// <summary>The briefing for one leg of a trip read afresh from the save.</summary>
    public async Task<CharterBriefing> BriefingForAsync(Guid tripId, Guid legId, OfpDetails plan, CancellationToken ct = default)
    {
        var trip = await KeptTripAsync(tripId, ct);
        // A leg id that belongs to another trip, or to none, throws here.
        var leg = trip.Legs.FirstOrDefault(l => l.Id == legId) ?? throw new InvalidOperationException("The trip has no such leg.");
        return await BriefingAsync(trip, leg, plan, ct);
    }

    /// <summary>
    /// Like the dossier entry point, only the two ids are used, and trip and leg are re-read from
    /// the save; a null argument becomes Guid.Empty.
    /// </summary>
    Task<CharterBriefing> ITripDossierService.BriefingAsync(Trip trip, TripLeg leg, OfpDetails plan, CancellationToken ct)
        => BriefingForAsync(trip?.Id ?? Guid.Empty, leg?.Id ?? Guid.Empty, plan, ct);

    /// <summary>The trip with its client and its legs, untracked.</summary>
    private async Task<Trip> KeptTripAsync(Guid tripId, CancellationToken ct)
    {
        // AsNoTracking means the returned trip, client and legs are detached once this context is
        // disposed.
        await using var db = await naj.CreateDbContextAsync(ct);
        var trip = await db.Trips.AsNoTracking().Include(t => t.Client).Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Id == tripId, ct);
        return trip ?? throw new InvalidOperationException("No such trip: it's gone, or it isn't the company's.");
    }

    /// <summary>The trips the client has flown with the company; null when client styles are off or the trip has no client or company.</summary>
    private async Task<int?> LearnedTripsAsync(Trip trip, CancellationToken ct)
    {
        // Needs styles enabled plus both a client and a company on the trip; otherwise null, which
        // is distinct from 0.
        if (styles?.Enabled != true || trip.ClientId is not { } clientId || trip.CompanyId is not { } companyId) return null;
        await using var db = await naj.CreateDbContextAsync(ct);
        // The ?? 0 makes a client with no relation row for this company count as zero trips flown.
        return await db.ClientRelations.AsNoTracking()
            .Where(r => r.ClientId == clientId && r.CompanyId == companyId)
            .Select(r => (int?)r.TripsFlown).FirstOrDefaultAsync(ct) ?? 0;
    }

    private ClientStylesOptions? styles => nav?.Clients.Styles;

    private IReadOnlyList<DossierTrait>? Aboard(Trip trip, int? learnedTrips)
    {
        // Without a client or with no passengers there is no traits section at all.
        if (trip.ClientId is not { } clientId || trip.Pax <= 0) return null;
        // With traits off the list starts empty; on a crew trip each trait keeps its name but its
        // effect is replaced, since it doesn't apply.
        var stayed = (nar is not { Enabled: true } ? (IReadOnlyList<ClientTrait>)[] : ClientTraits.Of(clientId, nar))
            .Select(t => new DossierTrait(t.Name, trip.IsCrewTrip ? "doesn't count: your crew flies this trip" : t.Effect))
            .ToList();
        // Style facts need the client loaded and a learned trip count, so both must be present.
        if (trip.Client is { } c && styles?.Enabled == true && learnedTrips is { } learned)
            stayed.AddRange(ClientStyles.Facts(c, learned, styles).Select(f => new DossierTrait(f.Words, f.How)));
        // An empty list becomes null, so the dossier carries no empty section.
        return stayed.Count == 0 ? null : stayed;
    }

    private async Task<IReadOnlyList<DossierReason>> MemoryReasonsAsync(Trip trip, CancellationToken ct)
    {
        // With memory off, no reasons are returned and no save context is opened.
        if (nas is not { Enabled: true }) return [];
        await using var db = await naj.CreateDbContextAsync(ct);
        return await ClientMemoryReader.DossierAsync(db, trip, nas, ct, nat, Now, nau?.LateNotice);
    }

    /// <summary>
    /// The motive of each of the given trips, at most <see cref="MostMotives"/> of them.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, TripMotive>> MotivesAsync(IReadOnlyList<Guid> tripIds, CancellationToken ct = default)
    {
        // Duplicates are removed before the cap, so 700 distinct ids keep the first 500 in input
        // order; ids missing from the save are absent from the result.
        var ids = tripIds.Distinct().Take(MostMotives).ToList();
        if (ids.Count == 0) return new Dictionary<Guid, TripMotive>();

        // The context is fetched before the query so that every trip is described against the same
        // context.
        var ctx = await MotiveContextAsync(ct);
        await using var db = await naj.CreateDbContextAsync(ct);
        var trips = await db.Trips.AsNoTracking()
            .Include(t => t.Client).Include(t => t.Legs)
            .Where(t => ids.Contains(t.Id))
            .ToListAsync(ct);
        return trips.ToDictionary(t => t.Id, t => TripMotives.Describe(t, t.Client, ctx));
    }

    public async Task<AirportsWeather> WeatherAsync(IReadOnlyList<string> icaos, CancellationToken ct = default)
    {
        // Codes are trimmed and upper-cased before deduplication: " egll " and "EGLL" count once.
        // Blanks are dropped, and at most 10 codes are kept.
        var wanted = icaos.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim().ToUpperInvariant()).Distinct().Take(10).ToList();
        if (wanted.Count == 0 || nap is null) return new AirportsWeather(new Dictionary<string, Metar>(), new Dictionary<string, Taf>(), new Dictionary<string, string>());

        await using var world = await nam.CreateDbContextAsync(ct);
        // An airport unknown to the world is still asked for, with a NaN position.
        var at = await world.Airports.AsNoTracking().Where(a => wanted.Contains(a.Icao)).ToDictionaryAsync(a => a.Icao, a => (a.Latitude, a.Longitude), ct);
        // Reports are keyed by the wanted code, while each report's own Icao names the station
        // that produced it.
        var reports = await nap.MetarsAtAsync(wanted.Select(i => at.TryGetValue(i, out var p) ? new AirportPoint(i, p.Latitude, p.Longitude) : new AirportPoint(i, double.NaN, double.NaN)).ToList(), ct);

        // A wanted airport whose report came from another station is named by that station and its distance from the airport.
        var stationIcaos = reports.Values.Select(m => m.Icao).Where(s => !wanted.Contains(s)).Distinct().ToList();
        // Positions of reporting stations outside the wanted list are read so their distance can
        // be shown.
        await using var world2 = await nam.CreateDbContextAsync(ct);
        var stations = await world2.Airports.AsNoTracking().Where(a => stationIcaos.Contains(a.Icao)).ToDictionaryAsync(a => a.Icao, a => (a.Latitude, a.Longitude), ct);

        var nearest = new Dictionary<string, string>();
        // If the EGLL report came from EGKK 20 nm away, EGLL gets "the nearest station's, EGKK, 20
        // nm away". The distance part is dropped when either position is unknown.
        foreach (var (icao, m) in reports)
            if (m.Icao != icao)
                nearest[icao] = "the nearest station's, " + m.Icao
                    + (at.TryGetValue(icao, out var a) && stations.TryGetValue(m.Icao, out var s) ? $", {GeoMath.DistanceNm(a.Latitude, a.Longitude, s.Latitude, s.Longitude):N0} nm away" : "");

        // Forecasts are asked for every wanted code, whether or not a report was found for it.
        var tafs = naq is null ? new Dictionary<string, Taf>() : await naq.TafsAsync(wanted, ct);
        return new AirportsWeather(reports, tafs, nearest);
    }

    public async Task<MotiveContext> MotiveContextAsync(CancellationToken ct = default)
    {
        // A kept context is returned as is; airport changes in the world are seen only after
        // ForgetAirports.
        if (_motives != null) return _motives;

        // Every airport's name and position, read in one query.
        await using var world = await nam.CreateDbContextAsync(ct);
        var airports = await world.Airports.AsNoTracking()
            .Select(a => new { a.Icao, a.Name, a.Latitude, a.Longitude })
            .ToListAsync(ct);
        var names = airports.ToDictionary(a => a.Icao, a => a.Name);
        var latitudes = airports.ToDictionary(a => a.Icao, a => a.Latitude);
        // Templates stay empty when no path is set, the file is absent or it fails to parse, and
        // the dossier still builds.
        var templates = MotiveTemplates.Empty;
        try
        {
            if (nag.TripMotivesJson is { } motivesJson && File.Exists(motivesJson))
                templates = MotiveTemplates.Parse(await File.ReadAllTextAsync(motivesJson, ct));
        }
        catch (Exception e) { nan.LogWarning(e, "Trip motive templates failed to load"); }
        // Memoizes the arts count per airport code, case-insensitively; it is captured by the
        // context's count function and lives as long as that context.
        var arts = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<Institution> institutions = Array.Empty<Institution>();
        try { institutions = CharterBoardService.LoadInstitutions(nag.InstitutionsCsv); }
        catch (Exception e) { nan.LogWarning(e, "Institutions failed to load"); }
        // Destination notes keep their own fields but take their latitude from the world when the
        // airport is known there.
        var places = Places().ToDictionary(kv => kv.Key,
            kv => latitudes.TryGetValue(kv.Key, out var lat) ? kv.Value with { Latitude = lat } : kv.Value);
        // The city each airport answers to, for counting what is near it.
        var leisure = nav?.Clients.LeisureInterests;
        var positions = airports.ToDictionary(a => a.Icao, a => (a.Latitude, a.Longitude));
        // Stays null when no regions file is set, it is missing or it fails to parse, and is
        // passed on as null to the arts count.
        IReadOnlyDictionary<string, string>? cityOf = null;
        try
        {
            if (nag.RegionsCsv is { } regionsCsv && File.Exists(regionsCsv))
            {
                using var reader = File.OpenText(regionsCsv);
                cityOf = ClientWorld.CitiesOf(AirportTierRules.ParseRegions(reader));
            }
        }
        catch (Exception e) { nan.LogWarning(e, "Regions failed to load for the motive lines"); }

        // Name, latitude and position lookups return null for codes the world doesn't know.
        var ctx = new MotiveContext(
            templates,
            institutions,
            Teams(),
            places,
            icao => names.GetValueOrDefault(icao),
            leisure?.Enabled == true,
            leisure,
            leisure is null ? null : i => arts.GetOrAdd(i, n => LeisureInterests.CountNear(institutions, "Arts", n, a => positions.TryGetValue(a, out var p) ? p : (((double, double)?)null), cityOf, leisure)),
            icao => latitudes.TryGetValue(icao, out var lat) ? lat : (double?)null,
            nav?.Clients.Styles.States,
            icao => positions.TryGetValue(icao, out var p) ? p : (((double, double)?)null));
        // Kept only once the world had airports to read.
        if (names.Count > 0) _motives = ctx;
        // A context built from an empty world is returned but not kept, so the next call reads the
        // world again.
        return ctx;
    }

    /// <summary>
    /// Drops the kept motive context, so the next one reads the world again.
    /// </summary>
    public void ForgetAirports() => _motives = null;

    /// <summary>The client's ties as lines of role and place.</summary>
    public static IReadOnlyList<string> TieLines(BelveRo.Core.Domain.Client? client, MotiveContext ctx)
    {
        // Each line joins role and place with a space, for example "Member of City Opera (LFPO)".
        var rows = new List<string>();
        rows.AddRange(Ties(client, ctx).Select(t => t.Role + " " + t.Place));
        return rows.AsReadOnly();
    }

    /// <summary>The named institution each of the client's ties resolves to — the office, not the airport.</summary>
    public static IReadOnlyList<(string Role, string Place)> Ties(
        BelveRo.Core.Domain.Client? client, MotiveContext ctx)
    {
        // Each tie is looked up by id among the institutions, and ties with no match are dropped.
        // The first letter of the role phrase is upper-cased, and the place is rendered as the
        // institution's name with its airport code in brackets.
        return client is null ? []
            : client.Profile.Ties
                .Select(t => (t, i: InstitutionIndex.Of(ctx.Institutions).Find(t.Id)))
                .Where(i => i.i is not null)
                .Select(i => (Role: char.ToUpperInvariant(TieRoles.Phrase(i.t.Role)[0]) + TieRoles.Phrase(i.t.Role)[1..],
                              Place: i.i!.Name + " (" + i.i.AirportIcao + ")")).ToList();
    }

    /// <summary>
    /// Cases are checked in order: an assigned first officer, then a freelance trip, then a type
    /// that needs none or is unknown, then sandbox versus hired.
    /// </summary>
    internal static string FirstOfficerLine(CrewMember? fo, Trip trip, AircraftType? type, bool sandbox)
    {
        // Hours are formatted with group separators and no decimals, such as "A. Pilot · 1,234 h".
        if (fo is not null) return $"{fo.Name} · {fo.TotalHours:N0} h";
        if (trip.IsFreelance) return "Provided by the operator";
        if (type is null || !CrewRules.NeedsFirstOfficer(type)) return "Single-pilot: no first officer";
        return sandbox ? "Flown alone (sandbox company)" : "Assigned at dispatch: a hired first officer rated on the type";
    }

    /// <summary>
    /// Scales the trip's flight time per nautical mile to another distance. With taxi 0.3 h, factor
    /// 1.1, and a 500 nm trip of 2.5 h, the rate is 2.2 / 550 = 0.004 h, so 250 nm gives 0.3 + 250
    /// × 1.1 × 0.004 = 1.4 h.
    /// </summary>
    private double EstimateBlockHours(Trip trip, double distanceNm)
    {
        var taxi = nal.BlockTime.TaxiClimbAllowanceHours;
        // A factor of zero or less is treated as 1.
        var factor = nal.BlockTime.DistanceFactor <= 0 ? 1.0 : nal.BlockTime.DistanceFactor;
        // A trip with no distance gives a rate of 0, so the estimate is the taxi allowance alone.
        var flightPerNm = trip.DistanceNm > 0
            ? Math.Max(0, trip.EstimatedBlockHours - taxi) / (trip.DistanceNm * factor)
            : 0;
        return taxi + distanceNm * factor * flightPerNm;
    }

    /// <summary>
    /// The airport's name; empty when the code is empty or unknown.
    /// </summary>
    public async Task<string> NameAsync(string icao, CancellationToken ct = default) =>
        icao.Length == 0 ? "" : (await nah.FindAsync(icao, ct))?.Name ?? "";

    /// <summary>The trips the client has flown with the save's company.</summary>
    public async Task<int> TripsFlownAsync(Guid? clientId, CancellationToken ct = default)
    {
        // No client means zero trips, with no query.
        if (clientId is not { } id) return 0;
        await using var db = await naj.CreateDbContextAsync(ct);
        // SingleAsync requires exactly one company row in the save and throws otherwise.
        var company = await db.Companies.AsNoTracking().Select(c => c.Id).SingleAsync(ct);
        return await db.ClientRelations.AsNoTracking()
            .Where(r => r.ClientId == id && r.CompanyId == company)
            .Select(r => (int?)r.TripsFlown).FirstOrDefaultAsync(ct) ?? 0;
    }

    /// <summary>
    /// A failed load logs a warning and keeps an empty map, so the file isn't read again.
    /// </summary>
    private IReadOnlyDictionary<string, PlaceNote> Places()
    {
        if (_places != null) return _places;
        // Destination notes are keyed by airport code.
        try { using var reader = new StreamReader(nag.DestinationsCsv); _places = DestinationCsv.Parse(reader).ToDictionary(d => d.Icao, d => new PlaceNote(d.Market, d.Note, d.Place, d.Character, d.SeasonMonths)); }
        catch (Exception e) { nan.LogWarning(e, "Destination notes for the dossier failed"); _places = new Dictionary<string, PlaceNote>(); }
        return _places;
    }

    /// <summary>
    /// With no teams file set, an empty list is kept and nothing is read.
    /// </summary>
    private IReadOnlyList<Team> Teams()
    {
        if (_teams != null) return _teams;
        try
        {
            if (nag.TeamsCsv is not { } p) return _teams = Array.Empty<Team>();
            using var reader = new StreamReader(p);
            _teams = Team.Parse(reader);
        }
        catch (Exception e) { nan.LogWarning(e, "Teams for the dossier failed"); _teams = Array.Empty<Team>(); }
        return _teams;
    }

    /// <summary>
    /// A failed load keeps four empty pools rather than null.
    /// </summary>
    private ClientNamePools Names()
    {
        if (_names != null) return _names;
        try { _names = CharterBoardService.LoadNames(nag.ClientNamesJson); }
        catch (Exception e)
        {
            nan.LogWarning(e, "Name pools for the manifest failed");
            _names = new ClientNamePools([], [], [], []);
        }
        return _names;
    }

    /// <summary>
    /// The display override wins over the FBO's name; no price gives an empty string.
    /// </summary>
    internal static string FboName(FboPrice? p) => p is null ? "" : p.Fbo.DisplayNameOverride ?? p.Fbo.Name;
}
