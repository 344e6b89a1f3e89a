/*
 * The board's small shared pieces its halves read under one name: the special board views and the
 * caps of a place search, how long the live-flights answer is kept, the world a client's agenda
 * is drawn from, a travel agreement's first call on a job, and the join of a shared firm date.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>Starts a place search's view id (FindView, ParseFind).</summary>
    public const string FindPrefix = "@find:";

    /// <summary>The board view of past clients' trips anywhere.</summary>
    public const string PastClientsAnywhereView = "@past-anywhere";

    /// <summary>The board view from the trip in progress's destination.</summary>
    public const string NextStopView = "@next";

    /// <summary>The longest place token a search reads.</summary>
    private const int MostTokenChars = 120;

    /// <summary>The most trips a place search returns.</summary>
    private const int MostFound = 500;

    /// <summary>The most board jobs that get the fuel-stop and luggage checks.</summary>
    private const int MostVerdicts = 40;

    /// <summary>The news kind of a client's life change.</summary>
    private const string ClientLifeKind = "client.life";

    /// <summary>The news kind of a regular's call to fly them to their team's final.</summary>
    private const string FinalCallKind = "client.final";

    /// <summary>When set, the firm networks' draws repeat for this seed.</summary>
    internal int? Seed { get; init; }

    /// <summary>The most fuel-stop searches kept before the cache is emptied.</summary>
    private const int MostRoutesKept = 5000;

    /// <summary>How near another region airport must lie for a curated destination not to be remote.</summary>
    private const double RemoteReachNm = 100;

    /// <summary>The whole of a price, in percent.</summary>
    private const double FullPercent = 100;

    /// <summary>The market options the board fills its regions with.</summary>
    internal MarketOptions MarketOptions => _options.Market;

    /// <summary>The leisure interests clients follow.</summary>
    internal LeisureInterestOptions LeisureInterests => _options.Clients.LeisureInterests;

    /// <summary>How often the world market pass runs.</summary>
    internal TimeSpan RefreshInterval => TimeSpan.FromMinutes(_options.RefreshMinutes);

    /// <summary>How long the live flights answer is kept before it is read again.</summary>
    private static readonly TimeSpan LiveKeep = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The events of the agenda's horizon, the school breaks by upper-cased country, each airport's
    /// region and the institutions' index.
    /// </summary>
    private async Task<AgendaWorld> AgendaWorldAsync(IReadOnlyList<Region> regions, IReadOnlyList<Institution> institutions,
        DateTime now, CancellationToken ct)
    {
        var from = DateOnly.FromDateTime(now);
        var to = from.AddDays((int)Math.Ceiling(_clientLives?.Agenda.HorizonDays ?? 30) + 1);
        IReadOnlyList<RealEvent> events = _events is null ? [] : await _events.ListAsync(from, to, ct);
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        var breaks = (await world.SchoolBreaks.AsNoTracking().Where(b => b.End >= from && b.Start <= to).ToListAsync(ct))
            .GroupBy(b => b.CountryCode.ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        return new AgendaWorld(events, breaks, ClientWorld.CitiesOf(regions), InstitutionIndex.Of(institutions));
    }

    /// <summary>
    /// Gives a firm's job to the company holding its travel agreement first, for FirstCallHours.
    /// An agreement an operator holds only marks the job as the agreement's.
    /// </summary>
    private static void FirstCall(Trip job, TravelAgreement agreement, DateTime now, AgreementOptions options)
    {
        job.AgreementId = agreement.Id;
        if (agreement.CompanyId is not { } holder)
            return;
        job.DirectToPlayer = true;
        job.OfferedToCompanyId = holder;
        job.FirstCallReason = $"Your travel agreement with {agreement.FirmName}";
        var until = now.AddHours(options.FirstCallHours);
        job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
    }

    /// <summary>The firm's running agreement held by a company, the latest started; null when none.</summary>
    private static Task<TravelAgreement?> HeldAgreementAsync(SaveDbContext save, Guid firmId, DateTime now, CancellationToken ct)
        => save.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(a => a.FirmId == firmId && a.Status == AgreementStatus.Active && a.CompanyId != null && a.StartsUtc <= now)
            .OrderByDescending(a => a.StartsUtc)
            .FirstOrDefaultAsync(ct);

    /// <summary>How far a trip's origin lies from where the flying starts; null when either airport is unknown.</summary>
    private static double? AwayNm(WorldGeo geo, string? from, string to)
        => from is not null && geo.Airports.TryGetValue(from, out var a) && geo.Airports.TryGetValue(to, out var b)
            ? GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude) : null;

    /// <summary>
    /// A random home airport in the client's region, its origins read once per region into
    /// <paramref name="origins"/>; the client's own home when the region has none.
    /// </summary>
    private static string HomeInRegion(WorldGeo geo, Dictionary<string, List<OriginAirport>> origins, Region? region,
        string home, Random random)
    {
        if (region is null)
            return home;
        if (!origins.TryGetValue(region.Id, out var list))
            origins[region.Id] = list = RegionOrigins(region, geo);
        return list.Count == 0 ? home : list[random.Next(list.Count)].Icao;
    }

    /// <summary>
    /// A client who moved home: one standing at the old home now stands at the new one, and the
    /// planned dates that left from the old home leave from the new one.
    /// </summary>
    private static async Task MovedAsync(SaveDbContext save, Client c, string from, DateTime now, CancellationToken ct)
    {
        if (string.Equals(c.CurrentIcao, from, StringComparison.OrdinalIgnoreCase))
            c.CurrentIcao = c.HomeIcao;
        foreach (var e in await save.ClientAgendaEntries
                     .Where(e => e.ClientId == c.Id && e.Status == AgendaStatus.Planned && e.OriginIcao == from).ToListAsync(ct))
        {
            e.OriginIcao = c.HomeIcao;
            e.UpdatedUtc = now;
        }
    }

    /// <summary>
    /// The firm's owed months of change (Firms.Draw): an office at an airport of its region, or a
    /// takeover by a parent named from the company name pools. Each change goes into the history of
    /// the colleagues who travel to it, and an office opened as a project is drafted for them.
    /// </summary>
    private async Task DrawFirmAsync(SaveDbContext save, Firm firm, IReadOnlyCollection<Guid> ids, WorldGeo geo,
        AccountsOptions accounts, DateTime now, CancellationToken ct, IReadOnlyDictionary<string, string> regionOf)
    {
        var places = geo.Usable.Values.Where(a => regionOf.GetValueOrDefault(a.Icao) == firm.RegionId)
            .OrderBy(a => a.Icao, StringComparer.Ordinal).ToList();
        var names = LoadNames();
        var inputs = new FirmInputs(
            r => places.Count == 0 ? null : places[r.Next(places.Count)] is var p ? (CityOf(geo, p.Icao) ?? p.Name, p.Icao) : null,
            r => names.CompanyPrefixes[r.Next(names.CompanyPrefixes.Count)] + " " + names.CompanySuffixes[r.Next(names.CompanySuffixes.Count)],
            OfficeAsProject: _clientLives?.ProjectsOn == true,
            NameListTakeovers: names.CompanyPrefixes.Count > 0 && names.CompanySuffixes.Count > 0);
        foreach (var change in Firms.Draw(firm, now, inputs, accounts))
        {
            var kind = change.Kind == FirmChangeKind.Office ? ClientHistoryKind.FirmOffice : ClientHistoryKind.FirmTakeover;
            foreach (var id in ids)
                save.ClientHistories.Add(new ClientHistory { ClientId = id, Kind = kind, AtUtc = change.AtUtc, Line = change.Line });
            if (change.Kind == FirmChangeKind.Office && inputs.OfficeAsProject)
                await FirmOfficeAsync(save, firm, change, ids, [], regionOf, geo, now, ct);
        }
    }

    /// <summary>What each region posted per class between <paramref name="from"/> and <paramref name="now"/>.</summary>
    private static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<AircraftClass, int>>> PostedByClassAsync(
        SaveDbContext save, IReadOnlyList<string> regionIds, DateTime from, DateTime now, CancellationToken ct)
        => (await save.Trips.AsNoTracking()
                .Where(t => t.RegionId != null && regionIds.Contains(t.RegionId) && t.PostedUtc >= from && t.PostedUtc < now
                    && !t.IsFreelance && t.TenderKind == TenderKind.None)
                .GroupBy(t => new { t.RegionId, t.MinClass })
                .Select(g => new { g.Key.RegionId, g.Key.MinClass, Jobs = g.Count() })
                .ToListAsync(ct))
            .GroupBy(x => x.RegionId!)
            .ToDictionary(g => g.Key, g => (IReadOnlyDictionary<AircraftClass, int>)g.ToDictionary(x => x.MinClass, x => x.Jobs));

    /// <summary>Whether an event pulls charter demand from the region: some pull at the distance from its nearest airport.</summary>
    private bool EventReaches(RealEvent e, Region region, WorldGeo geo)
    {
        var at = e.Latitude is { } lat && e.Longitude is { } lon ? (lat, lon)
            : e.AirportIcao is { } icao && geo.Airports.TryGetValue(icao, out var a) ? (a.Latitude, a.Longitude) : ((double, double)?)null;
        if (at is not { } point)
            return false;
        var nm = region.Airports.Where(geo.Airports.ContainsKey).Select(i => geo.Airports[i])
            .Select(x => GeoMath.DistanceNm(x.Latitude, x.Longitude, point.Item1, point.Item2))
            .DefaultIfEmpty(double.MaxValue).Min();
        return EventRules.PullPercent(e, nm, _eventOptions ?? new EventOptions()) > 0;
    }

    /// <summary>An event as the forecast counts it: its name, tier, importance and days.</summary>
    private ForecastEvent ToForecastEvent(RealEvent e, DateTime now)
        => new(e.Name, EventRules.Tier(e, _eventOptions ?? new EventOptions())?.Name ?? "", e.Importance, e.LocalDate, e.LastDay);

    /// <summary>
    /// Why taking a board job would clash with a trip already in hand or a contract flight still to
    /// fly; null when it fits.
    /// </summary>
    private string? BoardClash(Trip job, IReadOnlyList<Trip> bookings, IReadOnlyList<ContractOccurrence> contractFlights, DateTime now)
    {
        if (bookings.FirstOrDefault(b => TripTimings.Clash(job, b, now, _economy.Penalties)) is { } trip)
            return $"Clashes with your {Itinerary.Route(trip)} trip.";
        var span = (job.DepartureWindowStartUtc, Itinerary.EndsUtc(job));
        return contractFlights.FirstOrDefault(o => ContractRules.Overlap(ContractRules.Holds(o, _options), span)) is { } leg
            ? $"Clashes with your contract flight {leg.FromIcao} → {leg.ToIcao}." : null;
    }

    /// <summary>
    /// A client at home at the airport, drawn with <paramref name="random"/> from the fifty lowest
    /// ids, for a ferry to fly for; null when none lives there.
    /// </summary>
    internal async Task<(Guid Id, string Name, string? Company, ClientGroup Group)?> AircraftOwnerAsync(SaveDbContext db,
        string icao, Random random, CancellationToken ct)
    {
        var owners = await db.Clients.AsNoTracking().Where(c => c.HomeIcao == icao && c.RetiredUtc == null)
            .OrderBy(c => c.Id).Take(50).Select(c => new { c.Id, c.Name, c.Company, c.Group }).ToListAsync(ct);
        if (owners.Count == 0)
            return null;
        var owner = owners[random.Next(owners.Count)];
        return (owner.Id, owner.Name, owner.Company, owner.Group);
    }

    /// <summary>
    /// What a region's city profile is read from: its known airports, curated destinations, their
    /// characters and place names, the institutions and teams at its airports, its season profile,
    /// its financial centre (a blank one when it has none), the arts institutions, and position and
    /// city lookups. Null for an unknown region.
    /// </summary>
    internal async Task<RegionInputs?> RegionInputsAsync(string regionId, CancellationToken ct)
    {
        var regions = Regions();
        if (regions.FirstOrDefault(r => r.Id == regionId) is not { } region)
            return null;
        var geo = await GeoAsync(ct);
        var data = LoadClientData();
        NetworkCentres(regions);
        bool Here(string? icao) => icao is not null && region.Airports.Contains(icao);
        var curated = geo.Curated.Where(d => Here(d.Icao)).ToList();
        var institutions = (data?.Institutions ?? []).Where(i => Here(i.AirportIcao)).ToList();
        return new RegionInputs(region,
            [.. region.Airports.Where(geo.Airports.ContainsKey).Select(i => new CityAirport(i, geo.Airports[i].Name, null, false))],
            curated,
            geo.Characters.Where(kv => Here(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value),
            curated.ToDictionary(d => d.Icao, d => CityOf(geo, d.Icao) ?? d.Name),
            institutions,
            [.. (data?.Teams ?? []).Where(t => Here(t.AirportIcao))],
            SeasonOf(region, geo),
            _centres?.FirstOrDefault(c => Here(c.Icao)) ?? new FinancialCentre("", region.Country, 0, 0, ""),
            [.. (data?.Institutions ?? []).Where(i => i.Kind == CityProfiles.ArtsSection)],
            icao => geo.Airports.TryGetValue(icao, out var a) ? (a.Latitude, a.Longitude) : null,
            region.Airports.ToDictionary(i => i, i => CityOf(geo, i) ?? i, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// One pass of the world market: open postings past their expiry lapse, each region with a
    /// usable airport gets its market row and its share of operators, who take open jobs over the
    /// hours since the last pass, and is topped up to its market target and its freelance board,
    /// first from its clients' due agenda dates (drawn ahead for clients whose agenda runs short)
    /// and then with jobs generated for its clients, a firm's
    /// fresh jobs are offered first to the company holding its travel agreement or the one its
    /// founders called first, and client projects move on;
    /// all saved at once, after which the firm networks have their day. The problem says why no
    /// pass could run: the airport database is empty.
    /// </summary>
    internal async Task<(MarketPass? Pass, string? Problem)> RefreshAsync(CancellationToken ct = default)
    {
        var geo = await GeoAsync(ct);
        if (geo.Usable.Count == 0)
            return (null, "The airport database is empty: rebuild it in Settings with the sim running.");
        var types = await TypesAsync(ct);
        var profiles = ClassProfiles.Build([.. types.Values]);
        _projectProfiles = profiles;
        var generator = WithStops(new CharterGenerator(_options, _economy, profiles, LoadNames(), new Random()), geo, profiles);
        using var _ = await _game.EnterAsync(ct);
        await using var save = await _saveFactory.CreateDbContextAsync(ct);
        var now = _time.GetUtcNow().UtcDateTime;
        var lapsed = await save.Trips.Where(t => t.Status == TripStatus.Open && t.ExpiresUtc <= now).ToListAsync(ct);
        foreach (var t in lapsed)
        {
            t.Status = TripStatus.Expired;
            _tally.Of(t.MinClass).Expired++;
        }
        _tally.GigsExpired += lapsed.Count(t => t.IsFreelance);
        var markets = await save.MarketRegions.ToDictionaryAsync(m => m.RegionId, ct);
        var open = (await save.Trips.AsNoTracking()
                .Where(t => t.Status == TripStatus.Open && t.RegionId != null && t.ExpiresUtc > now && t.TenderKind == TenderKind.None)
                .GroupBy(t => t.RegionId!).Select(g => new { g.Key, Count = g.Count(t => !t.IsFreelance), Gigs = g.Count(t => t.IsFreelance) }).ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x);
        var fresh = new List<Trip>();
        var taken = new List<Trip>();
        var seeded = 0;
        var regions = Regions();
        var data = LoadClientData();
        var institutions = data?.Institutions ?? [];
        if (_clientLives is { AgendaOn: true } lives)
            await EnsureAgendaAsync(save, await save.Clients.Where(c => c.RetiredUtc == null
                    && (c.AgendaThroughUtc == null || c.AgendaThroughUtc < now.AddDays(lives.Agenda.TopUpBeforeDays))).ToListAsync(ct),
                regions, institutions, data?.Teams ?? [], geo, generator, now, ct);
        var loyal = (await save.ClientRelations.AsNoTracking().Where(r => !r.IsDormant)
                .Select(r => new { r.ClientId, r.CompanyId, r.Loyalty }).ToListAsync(ct))
            .GroupBy(r => r.ClientId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.Loyalty).Select(r => (r.CompanyId, r.Loyalty)).First());
        var busy = new HashSet<Guid>();
        var random = new Random();
        // The regions' operators, founded up to the region's share when the operators are on.
        var opsByRegion = _operatorBooks is { Enabled: true }
            ? (await save.Operators.Include(o => o.Fleet).Where(o => o.FoldedUtc == null).ToListAsync(ct))
                .GroupBy(o => o.RegionId).ToDictionary(g => g.Key, g => g.ToList())
            : null;
        var names = _services?.GetService(typeof(NameRegistry)) as NameRegistry;
        if (opsByRegion is not null && names is { On: true })
            await names.EnsureAsync(ct);
        var factory = new OperatorFactory(_options.Freelance, LoadNames(), random)
        {
            Namer = names is { On: true } ? o => names.OperatorName(o.RegionId, o.HomeIcao, o.Id, [o.HomeIcao])! : null!,
        };
        HashSet<string>? marks = null;
        // The same for every region: the fleet types operators are founded with, and the world
        // the regions' clients are drawn from, with the events their trips may head for.
        List<AircraftType> fleetTypes = [.. types.Values];
        var clientWorld = data is null ? null : ClientWorldOf(geo, data, data.Archetypes) with
        {
            Events = _events is null ? null : await _events.ListAsync(DateOnly.FromDateTime(now),
                DateOnly.FromDateTime(now).AddDays((int)Math.Ceiling(_options.Clients.EventTrips.WindowDays) + 1), ct),
            EventOptions = _eventOptions,
        };
        var targets = 0;
        foreach (var region in regions)
        {
            var origins = RegionOrigins(region, geo);
            if (origins.Count == 0)
                continue;
            if (!markets.TryGetValue(region.Id, out var market))
                save.MarketRegions.Add(markets[region.Id] = market = new MarketRegion
                    { RegionId = region.Id, DemandPercent = FullPercent, AdvancedUtc = now.AddHours(-_options.Market.SeedAgeHours) });
            var hours = Math.Max(0, (now - market.AdvancedUtc).TotalHours);
            market.AdvancedUtc = now;
            market.UnservedJobs += lapsed.Count(t => t.RegionId == region.Id && !t.IsFreelance);
            var ops = opsByRegion is null ? [] : await EnsureOperatorsAsync(save, region, geo, opsByRegion, factory, fleetTypes,
                async () => marks ??= [.. await save.Aircraft.IgnoreQueryFilters(["Company"]).Select(a => a.Registration)
                    .Concat(save.OperatorAircraft.Select(a => a.Registration)).ToListAsync(ct)], null);
            var took = await OperatorsTakeAsync(save, region.Id, market, ops, types, hours, random, now, ct);
            taken.AddRange(took);
            var target = WorldMarket.Target(region.Size, _options.Market, market.Companies);
            targets += target;
            var short_ = target - (open.GetValueOrDefault(region.Id)?.Count ?? 0) + took.Count;
            var gigs = _options.Freelance.BoardSize - (open.GetValueOrDefault(region.Id)?.Gigs ?? 0);
            if (short_ <= 0 && gigs <= 0)
                continue;
            seeded++;
            var clients = clientWorld is null ? null : new ClientSource(clientWorld, region.Id,
                await save.Clients.Where(c => c.RegionId == region.Id && c.RetiredUtc == null).ToListAsync(ct), busy, random);
            // The region's due client dates take their share of the shortfall first.
            var dated = short_ <= 0 ? [] : await StampAgendaAsync(region, regions, institutions, now, save, geo, generator, origins, busy,
                null, loyal, short_, random, ct);
            short_ -= dated.Count;
            // Freelance gigs fly in the operators' own aircraft from where each stands.
            var fleet = ops.SelectMany(o => o.Fleet.Where(a => a.RentedByCompanyId == null && types.ContainsKey(a.TypeName))
                    .Select(a => (o, a, origin: origins.FirstOrDefault(x => x.Icao == a.LocationIcao))))
                .Where(x => x.origin is not null)
                .Select(x => new FreelanceAircraft(x.o, x.a, types[x.a.TypeName], x.origin!)).ToList();
            var posted = clients is null || gigs <= 0 || fleet.Count == 0 ? []
                : generator.GenerateFreelance(gigs, fleet, geo.Curated, geo.RandomPool, now, clients, _options.Freelance.PilotSharePercent);
            _tally.GigsPosted += posted.Count;
            foreach (var job in dated.Concat(generator.Generate(Math.Max(0, short_), origins, geo.Curated, geo.RandomPool, now, clients)).Concat(posted))
            {
                job.RegionId = region.Id;
                job.PostedUtc = now;
                save.Trips.Add(job);
                fresh.Add(job);
                _tally.Of(job.MinClass).Posted++;
            }
            if (clients is not null)
            {
                save.Clients.AddRange(clients.Created);
                SaveEnriched(save, clients.Enriched);
            }
        }
        await StampFirmsAsync(fresh, save, now, ct);
        await OfferIfConfiguredAsync(fresh, now, save, ct);
        await ProjectsDueAsync(save, now, ct);
        _marketTotals?.OnSaved(save, b =>
        {
            foreach (var t in lapsed) b.Lapsed(t, now);
            foreach (var t in taken) b.NpcTook(t, now);
            foreach (var t in fresh) b.Posted(t, now);
        });
        await save.SaveChangesAsync(ct);
        _tally.SeededRegions = seeded;
        _tally.Target = targets;
        await _tally.RecordAsync(save, regions.Count, now, ct);
        if (_marketTotals is not null)
            await _marketTotals.FlushAsync(save, now, ct);
        if (_accounts is { Enabled: true, Networks.Enabled: true } accounts)
            await NetworksDayAsync(Regions(), accounts.Networks, accounts, now, ct);
        _logger.LogInformation("World market: {Jobs} jobs posted in {Regions} regions, {Expired} lapsed", fresh.Count, seeded, lapsed.Count);
        return (new MarketPass(Regions().Count, seeded, fresh.Count, lapsed.Count, open.Values.Sum(x => x.Count), 0), null);
    }

    /// <summary>The market's own running record of the passes, written as a snapshot after each.</summary>
    private readonly MarketTally _tally = new();

    /// <summary>
    /// The region's operators take its open board jobs over the hours since the last pass, each job
    /// by its take chance: a random operator with an aircraft of the job's class takes it, is
    /// credited with the work, and becomes the client's usual operator when the client has none; a
    /// job no operator can fly is turned away. Returns the jobs taken.
    /// </summary>
    private async Task<List<Trip>> OperatorsTakeAsync(SaveDbContext save, string regionId, MarketRegion market, List<Operator> ops,
        IReadOnlyDictionary<string, AircraftType> types, double hours, Random random, DateTime now, CancellationToken ct)
    {
        var took = new List<Trip>();
        foreach (var job in await save.Trips.Include(t => t.Client)
                     .Where(t => t.RegionId == regionId && t.Status == TripStatus.Open && t.ExpiresUtc > now && t.CompanyId == null
                         && !t.IsFreelance && !t.DirectToPlayer && t.TenderKind == TenderKind.None)
                     .ToListAsync(ct))
        {
            if (random.NextDouble() >= WorldMarket.TakeChance(job, hours, now, _options.Market))
                continue;
            var fits = ops.Where(o => o.Fleet.Any(a => types.TryGetValue(a.TypeName, out var t) && t.Class >= job.MinClass)).ToList();
            if (fits.Count == 0)
            {
                market.NpcTurnedAway++;
                continue;
            }
            var op = fits[random.Next(fits.Count)];
            job.Status = TripStatus.Taken;
            job.OperatorId = op.Id;
            job.OperatorName = job.TakenByOperatorName = op.Name;
            job.TakenUtc = now;
            if (job.Client is { } client)
                client.UsualOperatorId ??= op.Id;
            OperatorBooksService.Flew(op, job.Price, job.EstimatedBlockHours);
            market.ServedJobs++;
            _tally.NpcTook(job, now);
            took.Add(job);
        }
        return took;
    }

    /// <summary>The world a region's clients are drawn from, with the given archetypes.</summary>
    private ClientWorld ClientWorldOf(WorldGeo geo, ClientData data, IReadOnlyList<ClientArchetype> archetypes)
        => new(geo.Usable, geo.Curated, data.Teams, archetypes, LoadNames(), _options.Clients,
            Institutions: data.Institutions, Lives: _clientLives, Traits: _clientTraits, Money: _clientMoney,
            Namer: ClientNamer(), CityOfAirport: ClientWorld.CitiesOf(data.Regions),
            Characters: geo.Characters,
            Culture: Culture(), CultureOptions: _options.Rhythm.Culture,
            WorldArchetypes: data.Archetypes);

    /// <summary>True when both airports are known and lie within <paramref name="maxNm"/> of each other.</summary>
    private static bool WithinReach(WorldGeo geo, string from, string to, double maxNm)
        => AwayNm(geo, from, to) <= maxNm;

    /// <summary>
    /// The other rows of a shared firm date fly on the job this row posts: they are posted with it,
    /// and their clients are named aboard. Returns the date's title with who comes along.
    /// </summary>
    private async Task<string?> JoinSharedDateAsync(SaveDbContext save, Trip job, ClientAgendaEntry entry,
        IReadOnlyList<ClientAgendaEntry> shared, DateTime now, CancellationToken ct)
    {
        foreach (var other in shared)
        {
            other.Status = AgendaStatus.Posted;
            other.TripId = job.Id;
            other.UpdatedUtc = now;
        }
        var ids = shared.Select(e => e.ClientId).ToList();
        var names = await save.Clients.AsNoTracking().Where(c => ids.Contains(c.Id)).OrderBy(c => c.Id)
            .Select(c => c.Name).ToListAsync(ct);
        if (names.Count == 0)
            return null;
        job.AboardNames = string.Join(", ", names);
        return $"{entry.Title}, with {job.AboardNames}";
    }
}
