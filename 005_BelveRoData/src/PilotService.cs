/*
 * Works out which aircraft types the pilot may fly and runs the checkride lifecycle against the
 * save database. Rating data comes from a shipped CSV, merged with any model catalog and cached
 * per catalog version. Flight schools are built once from CSV and JSON inputs and cached against
 * the rating list they were built from. StateAsync gathers held ratings, logbook, offers, cash and
 * any booked ride into one snapshot, which the quoting methods turn into priced school quotes.
 * Booking, cancelling and grading each run inside the shared game lock and save once at the end,
 * and every read of the booked ride takes the first row with Booked status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// A null optional dependency switches its feature off. Without airports or charters, checkrides
/// away from the school are off. Without maintenance, no squawk grounding is checked. Without
/// fleetOptions, no wear is applied and no school-aircraft share is charged. Without models, the
/// shipped rating list is used unchanged. Without services, instructor trips are never priced as
/// same-region.
/// </summary>
public sealed class PilotService(
    IDbContextFactory<SaveDbContext> saveFactory,
    RatingOptions options,
    PilotDataFiles files,
    TimeProvider time,
    ILogger<PilotService> logger,
    AirportStore? airports = null,
    FleetOptions? fleetOptions = null,
    EconomyOptions? economy = null,
    GameLock? game = null,
    CharterOptions? charters = null,
    IMetarHistory? metars = null,
    ModelCatalog? models = null,
    IServiceProvider? services = null,
    MaintenanceOptions? maintenance = null) : IPilotService
{
    /// <summary>
    /// When no GameLock is passed, a fresh one guards only this instance's bookings, cancellations,
    /// grading and initial-rating seeding.
    /// </summary>
    private readonly GameLock _game = game ?? new GameLock();
    /// <summary>
    /// The parsed shipped CSV, read on first use and never reloaded.
    /// </summary>
    private IReadOnlyList<AircraftRatingInfo>? _infos;
    /// <summary>
    /// The shipped rows keyed by type name with ordinal comparison; when a type name repeats, the
    /// first row wins.
    /// </summary>
    private Dictionary<string, AircraftRatingInfo>? _shippedByName;
    /// <summary>
    /// The merged snapshot, tagged with the catalog version it was built for and swapped whole, so
    /// readers see either the old snapshot or the new one.
    /// </summary>
    private MergedInfos? _merged;
    /// <summary>
    /// The Lazy is published once. Because it uses PublicationOnly, concurrent first callers may
    /// each read the files, but only one result is kept.
    /// </summary>
    private Lazy<SchoolInputs?>? _schoolInputs;
    /// <summary>
    /// The school list together with the exact infos list instance it was built from.
    /// </summary>
    private SchoolList? _schoolList;

    /// <summary>
    /// The most quotes SchoolsForTypeAsync returns; the full quote count is still reported beside
    /// them.
    /// </summary>
    internal const int TypeSchoolsSent = 24;

    /// <summary>
    /// True only when the option is on and both airports and charters exist, so code behind this
    /// check can dereference them.
    /// </summary>
    private bool Anywhere => options.Anywhere.Enabled && airports != null && charters is not null;

    /// <summary>
    /// Resolved on every access. It is null when there is no provider or the board isn't
    /// registered, and then instructor trips are priced as crossing regions.
    /// </summary>
    private CharterBoardService? Board => services?.GetService(typeof(CharterBoardService)) as CharterBoardService;

    public RatingOptions RatingOptions => options;

    /// <summary>
    /// Re-reads the clock on each access, so methods that compare several values against one
    /// instant copy it into a local first.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    private IReadOnlyList<AircraftRatingInfo> ShippedInfos
    {
        get
        {
            // There is no lock here: two first readers may both parse the file, and either list is
            // kept, since both hold the same rows.
            if (_infos != null) return _infos;
            using var reader = new StreamReader(files.AircraftRatingsCsv);
            return _infos = RatingRules.Parse(reader);
        }
    }

    public IReadOnlyList<AircraftRatingInfo> Infos => Merged().List;

    /// <summary>
    /// A null name yields null instead of throwing from the dictionary lookup.
    /// </summary>
    public AircraftRatingInfo? InfoFor(string? typeName) =>
        typeName != null ? InfoByName.GetValueOrDefault(typeName) : null;

    private Dictionary<string, AircraftRatingInfo> InfoByName => Merged().ByName;

    /// <summary>
    /// Rebuilds only when the catalog version changes. Between changes, every caller gets the same
    /// List instance, which is what lets SchoolsFor reuse its cache by reference.
    /// </summary>
    private MergedInfos Merged()
    {
        // Version 0, or no catalog at all, means the shipped data is used unchanged.
        var version = models?.Version ?? 0;
        var current = Volatile.Read(ref _merged);
        if (current is not null && current.Version == version) return current;

        // Built once, because the shipped file never changes. GroupBy with First keeps the
        // earliest row for a repeated type name.
        var shipped = _shippedByName ??= ShippedInfos
            .GroupBy(i => i.TypeName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var byName = models == null || version == 0 ? shipped : models.Merge(shipped);
        // The order keeps shipped rows in file order, replacing each with its catalog override,
        // then appends catalog-only types. Example: shipped [A, B], with the catalog overriding B
        // and adding C, gives [A, B', C].
        IReadOnlyList<AircraftRatingInfo> list = models != null && version != 0
            ? [.. ShippedInfos.Select(i => byName.GetValueOrDefault(i.TypeName) ?? i),
               .. byName.Values.Where(i => !shipped.ContainsKey(i.TypeName))]
            : ShippedInfos;

        var merged = new MergedInfos(version, byName, list);
        // The new snapshot is written only after it is complete, so a concurrent reader never sees
        // half-built data.
        Volatile.Write(ref _merged, merged);
        return merged;
    }

    /// <summary>
    /// Returns the cached merged dictionary in an already-completed task; no database is touched.
    /// </summary>
    public Task<IReadOnlyDictionary<string, AircraftRatingInfo>> InfosAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyDictionary<string, AircraftRatingInfo>>(InfoByName);

    /// <summary>
    /// This can insert missing initial ratings, through the private HeldAsync.
    /// </summary>
    public async Task<IReadOnlySet<string>> HeldAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        return await HeldAsync(db, company, ct);
    }

    /// <summary>
    /// Never writes. Outside sandbox, the initial codes are unioned in memory instead of being
    /// seeded into the table.
    /// </summary>
    internal async Task<IReadOnlySet<string>> ReadHeldAsync(SaveDbContext db, Company company, CancellationToken ct)
    {
        if (company.IsSandbox) return await HeldAsync(db, company, ct);
        var codes = await db.PilotRatings.Where(r => r.CompanyId == company.Id).Select(r => r.Code).ToListAsync(ct);
        return codes.Concat(options.Initial).ToHashSet();
    }

    public CheckrideOptions CheckrideOptions => options.Checkride;

    /// <summary>
    /// Passing the current Infos instance means the cached school list is reused until the catalog
    /// version changes.
    /// </summary>
    public IReadOnlyList<FlightSchool> Schools => SchoolsFor(Infos);

    internal IReadOnlyList<FlightSchool> SchoolsFor(IReadOnlyList<AircraftRatingInfo> infos)
    {
        var cached = Volatile.Read(ref _schoolList);
        // A reference check, not a content check: a new list instance with equal rows still
        // rebuilds the schools.
        if (cached is not null && ReferenceEquals(cached.Infos, infos)) return cached.Schools;

        // The inputs are read at most once. A null result, from missing files, yields an empty
        // school list on every call.
        var inputs = LazyInitializer.EnsureInitialized(ref _schoolInputs,
            () => new Lazy<SchoolInputs?>(ReadSchoolInputs, LazyThreadSafetyMode.PublicationOnly)).Value;
        IReadOnlyList<FlightSchool> schools = inputs is not null
            ? FlightSchools.Build(inputs.Programs, inputs.Regions, inputs.Hubs, infos, inputs.Prefixes, options.Schools)
            : Array.Empty<FlightSchool>();

        var list = new SchoolList(infos, schools);
        Volatile.Write(ref _schoolList, list);
        return list.Schools;
    }

    /// <summary>
    /// Training centers and regions are required. The airport tiers file and the name-parts JSON
    /// are optional, and they fall back to an empty hub set and an empty prefix list.
    /// </summary>
    private SchoolInputs? ReadSchoolInputs()
    {
        if (files.TrainingCentersCsv == null || files.RegionsCsv == null) return null;

        using var centersReader = new StreamReader(files.TrainingCentersCsv);
        using var regionsReader = new StreamReader(files.RegionsCsv);
        var programs = FlightSchools.ParsePrograms(centersReader);
        var regions = AirportTierRules.ParseRegions(regionsReader);

        IReadOnlySet<string> hubs = new HashSet<string>();
        if (files.AirportTiersCsv != null)
        {
            using var tiersReader = new StreamReader(files.AirportTiersCsv);
            hubs = FlightSchools.Hubs(AirportTierRules.ParseOverrides(tiersReader));
        }

        List<string> prefixes = files.NamePartsJson != null
            ? JsonSerializer.Deserialize<FboNameParts>(File.ReadAllText(files.NamePartsJson))?.GenericPrefixes ?? new List<string>()
            : new List<string>();

        return new SchoolInputs(programs, regions, hubs, prefixes);
    }

    public async Task<IReadOnlyList<SchoolQuote>> SchoolsForAsync(string code, CancellationToken ct = default)
    {
        var state = await StateAsync(ct);
        return await SchoolsForAsync(state, code, ct);
    }

    /// <summary>
    /// Builds one quote per school that teaches the code. Each quote has the school-aircraft
    /// option, any own aircraft parked at the school, the pilot's distance, and, when Anywhere is
    /// on, the pilot's own aircraft to fly. That aircraft is either one ready at the school or the
    /// nearest ready one elsewhere, with an instructor trip priced to reach it. onlySchoolId
    /// narrows pricing to one school during booking.
    /// </summary>
    private async Task<IReadOnlyList<SchoolQuote>> SchoolsForAsync(PilotState state, string code, CancellationToken ct, string? onlySchoolId = null)
    {
        var offer = state.Offers.FirstOrDefault(o => o.Code == code);
        // A code with no offer in the state yields no quotes at all.
        if (offer is null) return [];

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var types = await db.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName, ct);
        var now = Now;
        // Aircraft still awaiting delivery or currently airborne are left out before any other
        // check.
        var fleet = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .Where(a => (a.DeliveryDueUtc == null || a.DeliveryDueUtc <= now) && a.InFlightSinceUtc == null)
            .ToListAsync(ct);

        var covered = Covered(code, offer);
        // Types missing from the database are valued at 0 and types without info count as
        // SimModel.Unknown. Item1 is the chosen type name and Item2 its value.
        var schoolAircraft = FlightSchools.SchoolAircraft(covered,
            t => types.TryGetValue(t, out var type) ? TypeValue(type) : 0m,
            t => InfoFor(t)?.Sim ?? SimModel.Unknown);
        // Without a pick or without fleet options, no school-aircraft share is charged.
        var schoolAircraftShare = schoolAircraft is { } pick && fleetOptions is not null
            ? FlightSchools.SchoolAircraftShare(pick.Item2, options.Schools.SchoolAircraftDailyPercentOfValue, options.Schools.SchoolAircraftDays)
            : 0m;

        var schools = Schools.Where(s => s.Teaches(code) && (onlySchoolId == null || s.Id == onlySchoolId)).ToList();
        var flies = fleet.Where(a => Flies(a, covered)).ToList();
        var withCrew = await WithCrewAsync(db, flies, ct);
        var grounded = await GroundedAsync(db, flies, now, ct);

        // An aircraft is ready when CheckrideAnywhere allows it, given its crew state, and no
        // maintenance blocker grounds it.
        bool Ready(Aircraft a) => CheckrideAnywhere.Available(a, withCrew.Contains(a.Id), now) && !grounded.Contains(a.Id);

        // Parked candidates are gathered only when Anywhere is on; otherwise no quote offers an
        // aircraft from another field.
        IReadOnlyList<ParkedAircraft> parked = Anywhere
            ? await ParkedForCheckrideAsync(flies, Ready, ct)
            : Array.Empty<ParkedAircraft>();

        // Both the school airports and the pilot's location are fetched in one lookup, and OfType
        // drops a null location.
        IReadOnlyDictionary<string, Airport> fields = airports == null
            ? new Dictionary<string, Airport>()
            : await airports.FindManyAsync(schools.Select(s => s.AirportIcao).Append(state.Location).OfType<string>(), ct);

        var here = state.Location == null ? null : fields.GetValueOrDefault(state.Location);
        // Ordered by distance from the pilot, with registration breaking ties. When the pilot's
        // location is unknown, every distance is 0, so registration alone decides.
        var nearest = parked
            .OrderBy(p => here is null ? 0d : GeoMath.DistanceNm(here.Latitude, here.Longitude, p.Field.Latitude, p.Field.Longitude))
            .ThenBy(p => p.Aircraft.Registration, StringComparer.Ordinal)
            .FirstOrDefault();

        var quotes = new List<SchoolQuote>();
        foreach (var school in schools)
        {
            // A ready aircraft is preferred, but an unready one still comes back and is reported
            // as the own aircraft at the school.
            var atSchool = flies
                .Where(a => a.LocationIcao == school.AirportIcao)
                .OrderBy(a => Ready(a) ? 0 : 1)
                .FirstOrDefault();
            var field = fields.GetValueOrDefault(school.AirportIcao);
            double? distance = here is not null && field is not null
                ? GeoMath.DistanceNm(here.Latitude, here.Longitude, field.Latitude, field.Longitude)
                : null;
            // An aircraft at the school counts as the pilot's ride only when Anywhere is on and it
            // is ready.
            var yours = Anywhere && atSchool is not null && Ready(atSchool) ? atSchool : null;
            // Otherwise the nearest parked aircraft is offered, provided the school's field is
            // known, so the instructor trip can be priced.
            var bring = yours is null && field is not null ? nearest : null;
            InstructorTrip? trip = bring is null ? null : await InstructorTripAsync(school.AirportIcao, field!, bring, ct);

            quotes.Add(new SchoolQuote(school, offer, offer.FeeUsd, schoolAircraftShare, schoolAircraft?.Item1,
                atSchool, distance, yours ?? bring?.Aircraft, trip));
        }
        // Schools with an unknown distance sort last.
        return quotes.OrderBy(q => q.DistanceNm ?? double.MaxValue).ToList();
    }

    /// <summary>
    /// For "ME", coverage comes from FlightSchools.Covered over all infos instead of the offer's
    /// own type list.
    /// </summary>
    private IReadOnlySet<string> Covered(string code, RatingOffer offer)
    {
        IEnumerable<string> types = code != "ME" ? offer.Types : FlightSchools.Covered(code, Infos);
        return types.ToHashSet();
    }

    /// <summary>
    /// Needs a loaded type that the rating covers and a sim model that counts as flyable; a type
    /// with no info falls back to SimModel.Unknown.
    /// </summary>
    private bool Flies(Aircraft a, IReadOnlySet<string> covered) =>
        a.Type is not null && covered.Contains(a.Type.JetCardName)
        && SimModels.IsFlyable(InfoFor(a.Type.JetCardName)?.Sim ?? SimModel.Unknown);

    /// <summary>
    /// Any crew leg that is neither completed nor cancelled marks its aircraft as taken. An empty
    /// input skips the query.
    /// </summary>
    private static async Task<IReadOnlySet<Guid>> WithCrewAsync(SaveDbContext db, IReadOnlyCollection<Aircraft> aircraft, CancellationToken ct)
    {
        if (aircraft.Count == 0) return new HashSet<Guid>();
        var ids = aircraft.Select(a => a.Id).ToList();
        var crewed = await db.CrewLegs.AsNoTracking()
            .Where(l => ids.Contains(l.AircraftId) && l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
            .Select(l => l.AircraftId)
            .Distinct()
            .ToListAsync(ct);
        return crewed.ToHashSet();
    }

    private async Task<IReadOnlySet<Guid>> GroundedAsync(SaveDbContext db, IReadOnlyCollection<Aircraft> aircraft, DateTime now, CancellationToken ct)
    {
        // Without maintenance options nothing is grounded. Only unfixed squawks are loaded, and
        // FlyBlockers then decides for each aircraft.
        if (maintenance is null || aircraft.Count == 0) return new HashSet<Guid>();
        var ids = aircraft.Select(a => a.Id).ToList();
        var squawks = await db.Squawks.AsNoTracking()
            .Where(s => ids.Contains(s.AircraftId) && s.FixedUtc == null)
            .ToListAsync(ct);
        return aircraft
            .Where(a => MaintenanceRules.FlyBlockers(a, squawks, now, maintenance).Count > 0)
            .Select(a => a.Id)
            .ToHashSet();
    }

    /// <summary>
    /// The single-aircraft form returns the blocker messages themselves, for display, instead of a
    /// set of ids.
    /// </summary>
    private async Task<IReadOnlyList<string>> GroundedAsync(SaveDbContext db, Aircraft aircraft, DateTime now, CancellationToken ct)
    {
        if (maintenance is null) return Array.Empty<string>();
        var squawks = await db.Squawks.AsNoTracking()
            .Where(s => s.AircraftId == aircraft.Id && s.FixedUtc == null)
            .ToListAsync(ct);
        return MaintenanceRules.FlyBlockers(aircraft, squawks, now, maintenance);
    }

    /// <summary>
    /// Only ready aircraft qualify, and only those at fields that have runways on file passing
    /// FieldFits against the hard-surface codes. An aircraft whose field isn't found is dropped.
    /// </summary>
    private async Task<IReadOnlyList<ParkedAircraft>> ParkedForCheckrideAsync(IReadOnlyCollection<Aircraft> flies, Func<Aircraft, bool> ready, CancellationToken ct)
    {
        if (flies.Count == 0 || airports == null || charters is null) return Array.Empty<ParkedAircraft>();

        var free = flies.Where(ready).ToList();
        var fields = await airports.FindManyWithRunwaysAsync(free.Select(a => a.LocationIcao), ct);
        return [.. free
            .Where(a => fields.TryGetValue(a.LocationIcao, out var field)
                && CheckrideAnywhere.FieldFits(field.Runways, charters.HardSurfaceCodes))
            .Select(a => new ParkedAircraft(a, fields[a.LocationIcao]))];
    }

    /// <summary>
    /// Prices the instructor's round trip from distance, region match and the yearly captain cost
    /// of the aircraft's type. It counts as same-region only when the board resolves both regions
    /// and they are equal.
    /// </summary>
    private async Task<InstructorTrip> InstructorTripAsync(string schoolIcao, Airport school, ParkedAircraft yours, CancellationToken ct)
    {
        var nm = GeoMath.DistanceNm(school.Latitude, school.Longitude, yours.Field.Latitude, yours.Field.Longitude);
        var board = Board;
        var sameRegion = board != null
            && await board.RegionIdAsync(schoolIcao, ct) is { } region
            && region == await board.RegionIdAsync(yours.Aircraft.LocationIcao, ct);
        var type = yours.Aircraft.Type;
        // With no loaded type, the captain cost is 0.
        var captainYearly = type is not null ? CrewRules.CaptainYearly(type, economy?.CostsFor(type.JetCardName)) : 0m;
        return CheckrideAnywhere.Price(nm, sameRegion, captainYearly, charters!.Freelance, options.Anywhere);
    }

    private decimal TypeValue(AircraftType type) =>
        FlightSchools.TypeValue(type, economy?.CostsFor(type.JetCardName)?.MarketValueUsd);

    /// <summary>
    /// Returns null for a type with no rating info. Otherwise it reports the rating that governs
    /// the type, the pilot's standing, whether booking is allowed now, and the closest quotes.
    /// </summary>
    public async Task<TypeSchools?> SchoolsForTypeAsync(string typeName, CancellationToken ct = default)
    {
        var info = InfoFor(typeName);
        if (info is null) return null;

        var state = await StateAsync(ct);
        var standing = RatingRules.StandingFor(info, state.Held, state.Booked?.Rating);
        var offer = state.Offers.FirstOrDefault(o => o.Code == standing.Rating);
        // No quotes are priced when the rating is already held or has no offer.
        IReadOnlyList<SchoolQuote> quotes = offer is null || standing.Standing == RatingStanding.Held
            ? Array.Empty<SchoolQuote>()
            : await SchoolsForAsync(state, standing.Rating, ct);

        var ownNearby = quotes.Any(q => q.YourAircraft is not null);
        var flyable = ownNearby || quotes.Any(q => q.SchoolAircraftType != null || q.OwnAircraft is not null);
        // Booking needs a non-sandbox company, Eligible standing, no ride already booked, at least
        // one quote, and some way to fly: an own aircraft or a school aircraft.
        var canBook = !state.IsSandbox && standing.Standing == RatingStanding.Ready
            && state.Booked is null && quotes.Count > 0 && flyable;

        var booked = state.Booked is { } ride ? (ride.Rating, ride.SchoolName) : ((string, string)?)null;
        // The flyable argument is forced true when there are no quotes at all.
        var notes = RatingRules.StandingNotes(standing, state.IsSandbox, options.Initial.Contains(standing.Rating),
            booked, quotes.Count, flyable || quotes.Count == 0, ownNearby);

        // Only the first TypeSchoolsSent quotes, which are the nearest, are sent, alongside the
        // total count.
        return new TypeSchools(typeName, standing.Rating, standing.Standing, standing.First, canBook, notes, offer,
            [.. quotes.Take(TypeSchoolsSent)], quotes.Count);
    }

    internal async Task<IReadOnlyList<SchoolGap>> CoverageAsync(IEnumerable<AircraftType> market, CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var catalog = await db.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName, ct);
        return SchoolCoverage.Gaps(market, catalog, Infos, Schools, options,
            t => catalog.TryGetValue(t, out var type) ? TypeValue(type) : 0m);
    }

    /// <summary>
    /// This can insert missing initial ratings through HeldAsync. Checkride flights are kept out of
    /// the logbook, so they don't count toward experience.
    /// </summary>
    public async Task<PilotState> StateAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var held = await HeldAsync(db, company, ct);
        var types = await db.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName, ct);
        var logs = await db.FlightLogs.AsNoTracking()
            .Where(f => f.AircraftTypeName != null && f.Purpose != FlightPurpose.Checkride)
            .ToListAsync(ct);
        var logbook = RatingRules.Logbook(logs, types);
        var offers = RatingRules.Offers(held, Infos, types, options);
        var booked = await db.Checkrides.AsNoTracking().FirstOrDefaultAsync(c => c.Status == CheckrideStatus.Booked, ct);

        // The aircraft and its start problems are loaded only for a booked ride with its own
        // aircraft. For school-aircraft rides both stay null.
        var aircraft = booked is { SchoolAircraft: false, AircraftId: { } id }
            ? await db.Aircraft.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct)
            : null;
        var problems = booked is { SchoolAircraft: false, AircraftId: not null }
            ? await StartProblemsAsync(db, booked, aircraft, ct)
            : null;

        var cash = await LedgerQueries.CashAsync(db, ct);
        // The pilot's location falls back to the home base when none is set.
        return new PilotState(company.IsSandbox, held, logbook, offers, booked, cash,
            company.PilotLocationIcao ?? company.HomeBaseIcao, aircraft, problems);
    }

    /// <summary>
    /// A sandbox company holds every required code, plus "ME" and the initial codes, and nothing is
    /// written. Otherwise, missing initial codes are seeded.
    /// </summary>
    private async Task<IReadOnlySet<string>> HeldAsync(SaveDbContext db, Company company, CancellationToken ct)
    {
        if (company.IsSandbox)
            return Infos.Select(RatingRules.Required).Append("ME").Concat(options.Initial).ToHashSet();

        var codes = await db.PilotRatings.Where(r => r.CompanyId == company.Id).Select(r => r.Code).ToListAsync(ct);
        // A cheap check outside the lock, then a re-read inside it, so two callers can't both
        // insert the same initial ratings.
        if (options.Initial.Except(codes).Any())
        {
            using (await _game.EnterAsync(ct))
            {
                codes = await db.PilotRatings.Where(r => r.CompanyId == company.Id).Select(r => r.Code).ToListAsync(ct);
                var missing = options.Initial.Except(codes).ToList();
                if (missing.Count > 0)
                {
                    db.PilotRatings.AddRange(missing.Select(c => new PilotRating
                    {
                        CompanyId = company.Id,
                        Code = c,
                        EarnedUtc = Now,
                        Source = "Initial",
                    }));
                    await db.SaveChangesAsync(ct);
                    // The seeded codes are added to the local list, so the returned set includes
                    // them without another query.
                    codes.AddRange(missing);
                }
            }
        }
        return codes.ToHashSet();
    }

    public async Task<bool> IsSandboxAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await db.Companies.AsNoTracking().Select(c => c.IsSandbox).SingleAsync(ct);
    }

    public async Task<string?> LocationAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await db.Companies.AsNoTracking().Select(c => c.PilotLocationIcao).SingleAsync(ct);
    }

    /// <summary>
    /// An unknown type returns true: only types with rating info are restricted.
    /// </summary>
    public async Task<bool> CanFlyAsync(string typeName, CancellationToken ct = default)
    {
        var info = InfoFor(typeName);
        if (info is null) return true;

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var held = await HeldAsync(db, company, ct);
        return RatingRules.CanFly(held, info);
    }

    /// <summary>
    /// Returns an empty list on success, otherwise the reasons booking failed. All blockers are
    /// collected together, so the pilot sees every problem at once.
    /// </summary>
    public async Task<IReadOnlyList<string>> BookCheckrideAsync(string code, string schoolId, bool schoolAircraft,
        Guid? aircraftId = null, decimal? expectedFeeUsd = null, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            // The state is read inside the lock, so the booked-ride check and the insert can't
            // interleave with another booking.
            var state = await StateAsync(ct);
            if (state.Booked is not null)
                return ["You already have a checkride booked, for the " + RatingCodes.Phrase(state.Booked.Rating) + "."];

            var quote = (await SchoolsForAsync(state, code, ct, schoolId)).FirstOrDefault(q => q.School.Id == schoolId);
            if (quote is null)
                return ["That school doesn't teach the " + RatingCodes.Phrase(code) + "."];

            var schoolIcao = quote.School.AirportIcao;
            Aircraft? aircraft = null;
            InstructorTrip? trip = null;
            string? problem = null;
            if (!schoolAircraft)
                (aircraft, trip, problem) = await OwnForCheckrideAsync(quote, aircraftId, ct);

            // A school-aircraft ride costs WithSchoolAircraft. An own-aircraft ride costs the
            // course fee plus the instructor trip; example: 4,000 plus 600 is 4,600.
            var fee = schoolAircraft ? quote.WithSchoolAircraft : quote.CourseFee + (trip?.TotalUsd ?? 0m);

            // Cash is passed as decimal.MaxValue here and checked just below against the full fee,
            // which includes the trip.
            var blockers = RatingRules.CheckrideBlockers(quote.Offer, state.Held, decimal.MaxValue).ToList();
            if (state.Cash < fee)
                blockers.Add($"It costs {Usd.Text(fee)}; you have {Usd.Text(state.Cash)}.");
            // Outside sandbox, the pilot must be at the school unless flying their own aircraft
            // with Anywhere on.
            if (!state.IsSandbox && state.Location != schoolIcao && (schoolAircraft || !Anywhere))
                blockers.Add($"Sign up in person: the school is at {schoolIcao} and you're at {state.Location}.");
            if (schoolAircraft && quote.SchoolAircraftType == null)
                blockers.Add("No MSFS 2024 model, so no school aircraft: bring your own.");
            if (problem != null)
                blockers.Add(problem);
            if (blockers.Count > 0) return blockers;

            // Run only once nothing blocks, so a changed price is reported only when the booking
            // could otherwise go ahead.
            if (expectedFeeUsd is { } expected && expected != fee)
                return [$"The price is now {Usd.Text(fee)}, not {Usd.Text(expected)}: check it and book again."];

            await using var db = await saveFactory.CreateDbContextAsync(ct);
            var company = await db.Companies.SingleAsync(ct);
            // The ride is flown where the own aircraft sits, or at the school when using the
            // school's aircraft.
            var field = aircraft?.LocationIcao ?? schoolIcao;
            // Elevation is 0 without an airport store or when the field isn't found.
            var elevation = airports == null ? 0d : (await airports.FindAsync(field, ct))?.ElevationFt ?? 0d;

            var checkride = new Checkride
            {
                CompanyId = company.Id,
                Rating = code,
                FeeUsd = fee,
                BookedUtc = Now,
                Status = CheckrideStatus.Booked,
                SchoolId = quote.School.Id,
                SchoolName = quote.School.Name,
                SchoolAircraft = schoolAircraft,
                AircraftId = aircraft?.Id,
                SchoolAirportIcao = schoolIcao,
                InstructorUsd = trip?.TotalUsd,
            };
            // The card is derived from the field, its elevation and the new ride's Id.
            var card = CheckrideProfile.Card(field, elevation, checkride.Id, options.Checkride);
            checkride.AirportIcao = card.AirportIcao;
            // With the pattern profile, altitude and heading stay null, and the log message below
            // uses that null to describe the profile.
            if (!options.Checkride.PatternProfile)
            {
                checkride.AltitudeFt = card.AltitudeFt;
                checkride.HeadingDeg = card.HeadingDeg;
            }
            else
            {
                checkride.AltitudeFt = null;
                checkride.HeadingDeg = null;
            }
            db.Checkrides.Add(checkride);

            // The fee is split into two ledger entries: the course, and the instructor trip below.
            // Example: a 4,600 fee with a 600 trip records -4,000 and -600.
            var courseCost = fee - (trip?.TotalUsd ?? 0m);
            if (courseCost > 0m)
            {
                string aircraftNote;
                if (!schoolAircraft)
                    aircraftNote = field == schoolIcao ? " (own aircraft)" : " (own aircraft, at " + field + ")";
                else
                    aircraftNote = quote.SchoolAircraftType is { } schoolType ? " (the school's " + schoolType + ")" : "";

                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = company.Id,
                    OccurredUtc = Now,
                    Category = LedgerCategory.Training,
                    Amount = -courseCost,
                    Description = "Training and checkride: " + quote.Offer.Name + " at " + quote.School.Name + aircraftNote,
                });
            }

            if (trip is not null && trip.TotalUsd > 0m)
            {
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = company.Id,
                    OccurredUtc = Now,
                    Category = LedgerCategory.Training,
                    Amount = -trip.TotalUsd,
                    Description = string.Create(CultureInfo.InvariantCulture,
                        $"Checkride instructor, {schoolIcao} to {field} and back: two tickets, {trip.Hours:0.#} h"),
                });
            }

            // The ride and its ledger entries are saved together.
            await db.SaveChangesAsync(ct);
            logger.LogInformation(
                "Checkride booked: {Rating} at {School}, flown at {Field}, {Fee:N0} USD (instructor {Instructor:N0} USD); {Profile}",
                code, quote.School.Name, field, fee, trip?.TotalUsd ?? 0m,
                checkride.AltitudeFt is null
                    ? "the pattern and the examiner's headings"
                    : $"card {card.AltitudeFt} ft, heading {card.HeadingDeg}");
            return [];
        }
    }

    /// <summary>
    /// Runs the checks in order and returns the first failure as Problem. On success, it returns
    /// the aircraft and a trip, or a null trip when the aircraft is already at the school.
    /// </summary>
    private async Task<(Aircraft? Aircraft, InstructorTrip? Trip, string? Problem)> OwnForCheckrideAsync(
        SchoolQuote quote, Guid? aircraftId, CancellationToken ct)
    {
        var school = quote.School.AirportIcao;
        // An explicitly chosen aircraft wins over the quote's own aircraft at the school.
        if ((aircraftId ?? quote.OwnAircraft?.Id) is not { } id)
            return (null, null, "None of your aircraft that can fly it is at " + school + ": use the school's aircraft, or bring yours.");

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // The aircraft is reloaded from the database, so the checks use its current state, not the
        // quote's snapshot.
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == id, ct);
        if (aircraft is null)
            return (null, null, "That aircraft isn't in the company's fleet.");

        var covered = Covered(quote.Offer.Code, quote.Offer);
        if (aircraft.Type is null || !covered.Contains(aircraft.Type.JetCardName))
            return (null, null, aircraft.Registration + " can't fly this checkride: the rating doesn't cover its type.");
        if (!Flies(aircraft, covered))
            return (null, null, aircraft.Registration + " has no MSFS 2024 model, so it can't fly the checkride.");

        var crewed = await db.CrewLegs.AsNoTracking()
            .AnyAsync(l => l.AircraftId == id && l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled, ct);
        if (CheckrideAnywhere.Unavailable(aircraft, crewed, Now) is { } unavailable)
            return (null, null, unavailable);

        var blockers = await GroundedAsync(db, aircraft, Now, ct);
        if (blockers != null && blockers.Count > 0)
            return (null, null, string.Join(" ", blockers));

        // At the school there is no instructor trip to pay.
        if (aircraft.LocationIcao == school)
            return (aircraft, null, null);
        if (!Anywhere)
            return (null, null, $"{aircraft.Registration} is at {aircraft.LocationIcao}: the checkride is flown at the school's {school}.");

        // Anywhere being true here means airports and charters are both non-null.
        var fields = await airports!.FindManyWithRunwaysAsync([school, aircraft.LocationIcao], ct);
        if (!fields.TryGetValue(aircraft.LocationIcao, out var field)
            || !CheckrideAnywhere.FieldFits(field.Runways, charters!.HardSurfaceCodes))
            return (null, null, aircraft.LocationIcao + " has no paved runway on file: the checkride needs one.");
        if (!fields.TryGetValue(school, out var schoolField))
            return (null, null, school + " isn't in the airport database.");

        var trip = await InstructorTripAsync(school, schoolField, new ParkedAircraft(aircraft, field), ct);
        return (aircraft, trip, null);
    }

    /// <summary>
    /// Refunds the stored FeeUsd in full, and this includes the instructor trip, because the
    /// booking stored the total. A ride with a zero fee is still cancelled, with no ledger entry.
    /// </summary>
    public async Task<IReadOnlyList<string>> CancelCheckrideAsync(CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using var db = await saveFactory.CreateDbContextAsync(ct);
            var ride = await db.Checkrides.FirstOrDefaultAsync(c => c.Status == CheckrideStatus.Booked, ct);
            if (ride is null) return ["No checkride is booked."];

            ride.Status = CheckrideStatus.Cancelled;
            ride.LastNote = "Cancelled, the fee refunded.";
            if (ride.FeeUsd > 0m)
            {
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = ride.CompanyId,
                    OccurredUtc = Now,
                    Category = LedgerCategory.Training,
                    Amount = ride.FeeUsd,
                    Description = "Checkride cancelled, fee refunded: " + RatingCodes.Describe(ride.Rating)
                        + (ride.SchoolName is { Length: > 0 } schoolName ? " at " + schoolName : ""),
                });
            }
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Checkride cancelled: {Rating} at {School}, {Fee:N0} USD refunded after {Attempts} attempts",
                ride.Rating, ride.SchoolName, ride.FeeUsd, ride.Attempts);
            return [];
        }
    }

    public async Task<Checkride?> BookedCheckrideAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await db.Checkrides.AsNoTracking().FirstOrDefaultAsync(c => c.Status == CheckrideStatus.Booked, ct);
    }

    public async Task<IReadOnlyList<string>> CheckrideStartProblemsAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var ride = await db.Checkrides.AsNoTracking().FirstOrDefaultAsync(c => c.Status == CheckrideStatus.Booked, ct);
        // A school-aircraft ride, or no booked ride at all, has no start problems.
        if (ride?.AircraftId is not { } id) return [];

        var aircraft = await db.Aircraft.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
        return await StartProblemsAsync(db, ride, aircraft, ct);
    }

    /// <summary>
    /// Location problems are exclusive: being on the way, rented out, or at the wrong field.
    /// Maintenance blockers are added after them. The shop message is used only when there are no
    /// maintenance options.
    /// </summary>
    private async Task<IReadOnlyList<string>> StartProblemsAsync(SaveDbContext db, Checkride ride, Aircraft? aircraft, CancellationToken ct)
    {
        if (aircraft is null)
            return ["The checkride's aircraft has left the fleet: cancel the checkride and book it again."];

        var now = Now;
        var problems = new List<string>();
        if (aircraft.IsOnItsWay(now))
            problems.Add(aircraft.Registration + " is on its way to " + aircraft.LocationIcao + ": fly the checkride once it's there.");
        else if (aircraft.RentedOutTo != null)
            problems.Add(aircraft.Registration + " is rented out until it's back.");
        else if (ride.AirportIcao is { Length: > 0 } field
            && !string.Equals(aircraft.LocationIcao, field, StringComparison.OrdinalIgnoreCase))
            problems.Add($"{aircraft.Registration} is at {aircraft.LocationIcao}, and the checkride is at {field}: fly it there first.");

        problems.AddRange(await GroundedAsync(db, aircraft, now, ct));

        if (maintenance is null && aircraft.InMaintenanceUntilUtc is { } until && until > now)
            problems.Add(CheckrideAnywhere.InTheShop(aircraft, until));
        return problems;
    }

    /// <summary>
    /// Grades one flight log against the booked ride, applies wear to an own aircraft, and awards
    /// the rating on a pass. Everything is saved once at the end.
    /// </summary>
    public async Task<CheckrideResult> CompleteCheckrideAsync(Guid flightLogId, IReadOnlyList<SimSample>? samples = null, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using var db = await saveFactory.CreateDbContextAsync(ct);
            var log = await db.FlightLogs.SingleAsync(f => f.Id == flightLogId, ct);
            // A log that was already applied is never graded twice; the answer comes from whether
            // a ride recorded it as its pass.
            if (log.AppliedUtc.HasValue)
            {
                var passedBefore = await db.Checkrides.AsNoTracking().AnyAsync(c => c.PassedFlightLogId == log.Id, ct);
                return passedBefore
                    ? new CheckrideResult(true, "This flight was already graded: passed.")
                    : new CheckrideResult(false, "This flight was already graded.");
            }

            var checkride = await db.Checkrides.FirstOrDefaultAsync(c => c.Status == CheckrideStatus.Booked, ct);
            if (checkride is null) return new CheckrideResult(false, "No checkride is booked.");

            // The log is marked applied before grading, and it is saved with everything else at
            // the end.
            log.AppliedUtc = Now;
            var icao = await db.AircraftTypes.AsNoTracking()
                .Where(t => t.JetCardName == log.AircraftTypeName)
                .Select(t => t.Icao)
                .FirstOrDefaultAsync(ct);

            // A ride with no card but with a field set is graded as a pattern ride with the
            // pattern options.
            var pattern = checkride.Card is null && checkride.AirportIcao is { Length: > 0 };
            var result = RatingRules.EvaluateCheckride(checkride.Rating, log, InfoFor(log.AircraftTypeName),
                pattern ? options.Checkride.ForPattern() : options.Checkride,
                log.AircraftTypeName is { } typeName ? AircraftNames.Display(typeName, icao) : null);

            // A basic pass is overturned when the card's profile was missed in the samples.
            if (result.Passed && checkride.Card is { } card)
            {
                var misses = CheckrideProfile.Misses(card, log, samples ?? Array.Empty<SimSample>(), options.Checkride);
                if (misses.Count > 0)
                    result = new CheckrideResult(false, "Not passed yet: " + string.Join(" ", misses) + " Fly it again whenever you're ready.");
            }
            else if (result.Passed && pattern)
            {
                var flownClass = await db.AircraftTypes.AsNoTracking()
                    .Where(t => t.JetCardName == log.AircraftTypeName)
                    .Select(t => (AircraftClass?)t.Class)
                    .FirstOrDefaultAsync(ct);
                // When no pattern plan can be built, the basic result stands.
                var plan = await PatternPlanAsync(checkride, log, flownClass, ct);
                if (plan is not null)
                {
                    var misses = PatternRide.Misses(plan, samples ?? Array.Empty<SimSample>(), options.Checkride);
                    if (misses.Count > 0)
                        result = new CheckrideResult(false, "Not passed yet: " + string.Join(" ", misses) + " Fly it again whenever you're ready.");
                }
            }

            // Wear applies only to an own aircraft still in the fleet, when fleet options exist
            // and the flight took off.
            if (!checkride.SchoolAircraft && checkride.AircraftId is { } ownId && fleetOptions is not null
                && log.TakeoffUtc is { } takeoff
                && await db.Aircraft.SingleOrDefaultAsync(a => a.Id == ownId, ct) is { } own)
            {
                // Airborne hours run to landing or block-in, and are 0 when neither exists or it
                // isn't after takeoff.
                var airborneHours = (log.LandingUtc ?? log.BlockInUtc) is { } down && down > takeoff
                    ? FlightCosts.AirborneActiveHours(log, down)
                    : 0d;
                // Touchdown vertical speed counts only when the flight actually landed.
                var wear = AircraftMarket.FlightWear(airborneHours,
                    log.LandingUtc.HasValue ? log.TouchdownVerticalSpeedFpm : null,
                    log.OverspeedSeconds, log.FlapOverspeedSeconds, log.GearOverspeedSeconds, fleetOptions);
                // Hours and cycles are added only for completed flights, but wear applies to any
                // outcome.
                if (log.Outcome == FlightOutcome.Valid)
                {
                    own.AirframeHours = Math.Round(own.AirframeHours + airborneHours, 2);
                    own.Cycles += 1;
                }
                // Negative wear is floored at 0 and condition is held between 0 and 100. Example:
                // 82.5 minus 0.1234 wear gives 82.3766, rounded to 82.377.
                var worn = Math.Max(0d, wear.Total);
                own.ConditionPercent = Math.Clamp(Math.Round(own.ConditionPercent - worn, 3), 0d, 100d);
                log.ConditionWear = Math.Round(worn, 3);
            }

            // Abandoned flights don't count as attempts.
            if (log.Outcome != FlightOutcome.Aborted)
                checkride.Attempts++;
            checkride.LastNote = result.Note;

            if (result.Passed)
            {
                checkride.Status = CheckrideStatus.Passed;
                checkride.PassedFlightLogId = log.Id;
                // The check keeps a rating already held from being inserted twice.
                if (!await db.PilotRatings.AnyAsync(r => r.CompanyId == checkride.CompanyId && r.Code == checkride.Rating, ct))
                {
                    db.PilotRatings.Add(new PilotRating
                    {
                        CompanyId = checkride.CompanyId,
                        Code = checkride.Rating,
                        EarnedUtc = Now,
                        Source = "Checkride",
                    });
                }
            }

            await db.SaveChangesAsync(ct);
            logger.LogInformation("Checkride {Rating} attempt {Attempt}: {Result} ({Note})",
                checkride.Rating, checkride.Attempts, result.Passed ? "passed" : "not passed", result.Note);
            return result;
        }
    }

    /// <summary>
    /// Returns null without an airport store, a ride field, or an airport record, and then the
    /// basic grade stands.
    /// </summary>
    private async Task<PatternPlan?> PatternPlanAsync(Checkride checkride, FlightLog log, AircraftClass? flownClass, CancellationToken ct)
    {
        if (airports == null || checkride.AirportIcao is not { Length: > 0 } icao) return null;
        var airport = await airports.FindAsync(icao, ct);
        if (airport is null) return null;

        Metar? wind = null;
        // Takes the latest report before takeoff. A failed read is logged and leaves the wind
        // null, so the plan is built without wind.
        if (metars is not null && log.TakeoffUtc is { } takeoff)
        {
            try
            {
                var reports = await metars.MetarsBeforeAsync(new AirportPoint(icao, airport.Latitude, airport.Longitude), takeoff, 2d, ct);
                wind = reports.MaxBy(m => m.ObservedUtc);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The METARs at {Icao} for the checkride's wind couldn't be read", icao);
            }
        }

        var info = InfoFor(log.AircraftTypeName);
        // Runway ends come only from hard-surface runways; with no charter options the code list
        // is empty.
        return PatternRide.Plan(icao, airport.ElevationFt,
            PatternRide.Ends(airport.Runways, charters?.HardSurfaceCodes ?? new List<int>()),
            wind?.WindDirection, wind?.WindKt,
            PatternRide.Turbine(info, checkride.Rating),
            options.Checkride,
            PatternRide.SizeClass(flownClass, info, checkride.Rating),
            PatternRide.Jet(info, checkride.Rating));
    }

    /// <summary>
    /// With a model catalog, its resolution's type name is returned; otherwise the designator is
    /// read straight from the database.
    /// </summary>
    public async Task<string?> ResolveTypeAsync(string atcModel, string title, CancellationToken ct = default)
    {
        if (models != null)
            return (await models.ResolveAsync(ModelIdentity.Keys(title, null), atcModel, title, ct)).Item1;

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await ModelCatalog.DesignatorAsync(db, atcModel, title, null, ct, null);
    }

    /// <summary>
    /// The merged rating data for one catalog version: a lookup by type name and the ordered list.
    /// </summary>
    private sealed record MergedInfos(int Version, Dictionary<string, AircraftRatingInfo> ByName, IReadOnlyList<AircraftRatingInfo> List);

    private sealed record SchoolInputs(IReadOnlyList<TrainingProgram> Programs, IReadOnlyList<Region> Regions,
        IReadOnlySet<string> Hubs, IReadOnlyList<string> Prefixes);

    /// <summary>
    /// The school list is paired with the infos instance it was built from, for the reference check
    /// in SchoolsFor.
    /// </summary>
    private sealed record SchoolList(IReadOnlyList<AircraftRatingInfo> Infos, IReadOnlyList<FlightSchool> Schools);

    /// <summary>
    /// An aircraft paired with the airport, with runways, where it is parked.
    /// </summary>
    private sealed record ParkedAircraft(Aircraft Aircraft, Airport Field);
}
