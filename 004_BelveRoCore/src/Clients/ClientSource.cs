/*
 * Picks the client for each departure in one region from a per-region pool, or creates a new
 * client when a random draw says so. Next first draws against NewClientChance, which falls as the
 * pool fills toward the cap. It then filters pool members and visitors by place, archetype, yearly
 * budget and agenda. Each survivor is weighted and one is drawn, and the chosen client is marked
 * busy until Release. The busy set, name and company sets, Created list and pool are shared state
 * that Next, Release and Surplus keep in step. The simulation sets the optional hooks (Now,
 * BudgetUsed, Schedule, PickFactor and others) before calling Next.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Core.Clients;

/// <summary>
/// Produces clients for one region: keeps a per-region pool (the developed repeat
/// customers across the region) and grows it gradually when there is room. Preferring
/// existing clients makes repeat customers likely; a share of trips go to brand-new people.
/// </summary>
public sealed class ClientSource
{
    private readonly ClientWorld _world;
    private readonly string _regionId;
    private readonly List<Client> _pool;   // every client in this region (current + grown)
    private readonly HashSet<Guid> _busy;      // booked clients share the roster; keep it in sync
    /// <summary>
    /// Pool size at construction; PoolSize adds Created to it rather than recounting _pool.
    /// </summary>
    private readonly int _existingCount;
    private readonly Random _random;
    private readonly ClientFactory _factory;
    private readonly int _cap;
    /// <summary>
    /// Case-insensitive; handed to the factory on every creation and kept in step when clients are
    /// created, released or pruned.
    /// </summary>
    private readonly HashSet<string> _names;
    private readonly HashSet<string> _companies;
    private readonly HashSet<string> _archetypes;
    /// <summary>
    /// Regular ids are never pruned by Surplus and weigh double in Next.
    /// </summary>
    private readonly IReadOnlySet<Guid> _regulars;
    private readonly Func<Client, Client>? _fullClient;
    private readonly List<Client> _visitors;
    private readonly IReadOnlySet<string>? _regionAirports;
    /// <summary>
    /// Ids already resolved through _fullClient, so each client's full record is read at most once.
    /// </summary>
    private readonly HashSet<Guid> _read = [];
    /// <summary>
    /// Trip factor per client id, filled on first use and reused for every later pick by this
    /// source.
    /// </summary>
    private readonly Dictionary<Guid, double> _stateTrips = [];
    /// <summary>
    /// Built on first use and reused for every later pick, including its date.
    /// </summary>
    private StateContext? _pickContext;

    /// <summary>Clients created this month (not yet persisted).</summary>
    public List<Client> Created { get; } = [];

    /// <summary>Existing clients whose profile was filled this month (persist them; they are not new).</summary>
    public List<Client> Enriched { get; } = [];

    public ClientSource(ClientWorld world, string regionId, IEnumerable<Client> regionClients,
        IEnumerable<Guid> busyClientIds, Random random, int? capPerRegion = null,
        IReadOnlySet<Guid>? regulars = null, Func<Client, Client>? fullClient = null,
        IEnumerable<Client>? visitors = null, IReadOnlySet<string>? regionAirports = null)
    {
        _visitors = visitors?.ToList() ?? [];
        _regionAirports = regionAirports;
        _world = world;
        _cap = capPerRegion ?? world.Options.CapPerRegion;
        _regionId = regionId;
        // The pool is copied, so later removals and swaps never touch the caller's collection.
        _pool = regionClients.ToList();
        _existingCount = _pool.Count;
        _busy = busyClientIds.ToHashSet();
        _regulars = regulars ?? new HashSet<Guid>();
        _names = _pool.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _random = random;
        _factory = new ClientFactory(world, random);
        _fullClient = fullClient;
        Planner = new ClientTripPlanner(world, random);
        // Skipped when reads are lazy: those clients get this once picked (see Full).
        if (fullClient == null)
            foreach (var c in _pool)
                Enrich(c);
        // Companies are collected after the Enrich loop, so companies filled in by enrichment are
        // already known to the factory.
        _companies = _pool.Where(c => c.Company != null)
            .Select(c => c.Company!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _archetypes = world.Archetypes.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
    }

    public ClientTripPlanner Planner { get; }
    public bool SeededIds { get => _factory.SeededIds; init => _factory.SeededIds = value; }

    /// <summary>
    /// Behaviour factor per pick, set by the simulation: it scales how likely a client
    /// is to be chosen for the next trip.
    /// </summary>
    public Func<Client, double>? PickFactor { get; set; }

    /// <summary>
    /// The moment of the pick. Event-active ties and advice windows date by it, and it carries
    /// the day's schedule. Unset (tests), client states are not refreshed on enrichment.
    /// </summary>
    public DateTime? Now { get; set; }

    /// <summary>
    /// The budget a client has spent this period, as a share of their monthly travel
    /// budget — the life cycle's worn state reads it. Unset outside the simulation.
    /// </summary>
    public Func<Client, double?>? BudgetUsed { get; set; }

    /// <summary>
    /// The events on the wire: life cycle reads their consequences at the prefix's fidelity.
    /// Unset, it reads the static schedule.
    /// </summary>
    public IReadOnlyList<RealEvent>? Schedule { get; set; }

    /// <summary>
    /// The whole event listing: season and agenda read which ties are active regardless
    /// of the wire's prefix. Unset, the world's events stand in.
    /// </summary>
    public IReadOnlyList<RealEvent>? StateEvents { get; set; }

    /// <summary>
    /// The first call fixes the date and event lists; later calls return the same context whatever
    /// now they pass.
    /// </summary>
    private StateContext PickContext(DateTime now) =>
        _pickContext ??= new StateContext(now, StateEvents ?? _world.Events,
            icao => _world.Airports.TryGetValue(icao, out var a) ? (a.Latitude, a.Longitude) : null,
            Schedule: Schedule, Teams: _world.Teams);

    private double StateTrips(Client c, DateTime now)
    {
        // A disabled state model gives a neutral factor of 1, so the weight in Next is unchanged.
        var states = _world.Options.Styles.States;
        if (!states.Enabled) return 1;
        // The probability derives from order-free day counters: one factor per client and day.
        if (_stateTrips.TryGetValue(c.Id, out var cached)) return cached;
        // The with expression copies the shared context and adds this client's budget share before
        // the factors are computed.
        var context = PickContext(now) with { BudgetUsedPercent = BudgetUsed?.Invoke(c) };
        return _stateTrips[c.Id] = ClientStates.Factors(c, states, now, context).Trips;
    }

    /// <summary>
    /// Scheduled tie clients leave the ordinary pool when this returns true: one
    /// agenda replaces the ordinary travel, not adds to it. A client already abroad when
    /// the agenda is met stays in the ordinary pool and walks home in it.
    /// </summary>
    public Func<Client, bool>? AgendaDriven { get; set; }

    public ClientPoolOptions Options => _world.Options;

    /// <summary>
    /// Company, profile and household are captured first so the client is recorded in Enriched only
    /// when one of them actually changed.
    /// </summary>
    private void Enrich(Client c)
    {
        var beforeCompany = c.Company;
        var beforeProfile = c.Profile;
        var beforeHousehold = c.Household;
        // Old snapshots deserialize unstyled clients; style them when they trip.
        ClientFactory.EnrichMissing(_world, c);
        // Without Now, only missing fields are filled and the client's states are left as they
        // are.
        if (Now is { } now)
            ClientStates.Refresh(c, new StateContext(now,
                StateEvents ?? _world.Events,
                icao => _world.Airports.TryGetValue(icao, out var a) ? (a.Latitude, a.Longitude) : null,
                BudgetUsed?.Invoke(c), Schedule, _world.Teams), _world.Options.Styles.States);
        // Record a change for persistence.
        if (!(c.Company == beforeCompany && c.Profile == beforeProfile && c.Household == beforeHousehold))
            Enriched.Add(c);
    }

    /// <summary>
    /// Reads a client's full record the first time the simulation needs it: lazily
    /// loaded pools store a lean twin per client and resolve the chosen one here,
    /// before anything assigns or persists.
    /// </summary>
    private Client Full(Client client)
    {
        // HashSet.Add returns false for an id already read, so a second pick of the same client
        // returns it unchanged.
        if (_fullClient == null || !_read.Add(client.Id)) return client;
        var full = _fullClient(client);
        if (!ReferenceEquals(full, client))
        {
            // Swap the read in place so further picks and the Release removal see it.
            var slot = _pool.IndexOf(client);
            if (slot >= 0) _pool[slot] = full;
        }
        // Enrichment runs on the full record, after the swap, so the filled fields land on the
        // object the pool now holds.
        Enrich(full);
        return full;
    }

    /// <summary>Clients in this region's pool right now (current roster, grown included).</summary>
    public int PoolSize => _existingCount + Created.Count;

    /// <summary>
    /// The clients past the over-cap retention window, removed for good. An imported
    /// pool may lead the cap, but it still sheds down, so repeat customers stop
    /// piling up.
    /// </summary>
    public IReadOnlyList<Client> Surplus()
    {
        // Prunes only past the tolerance: with cap 100 and PruneOverCapPercent 20, a pool of 120
        // is kept and a pool of 130 sheds.
        var o = _world.Options;
        if (o.PruneOverCapPercent <= 0 || _cap <= 0
            || _pool.Count <= _cap * (1 + o.PruneOverCapPercent / 100.0))
            return [];

        // Regulars, busy clients and this month's created clients are never candidates, so fewer
        // than pool minus cap may go.
        var created = Created.ToHashSet();
        // Oldest activity goes first: the last trip date, or the creation date for a client that
        // never flew. With a pool of 130 and cap 100, up to 30 are taken.
        var gone = _pool
            .Where(c => !_regulars.Contains(c.Id) && !_busy.Contains(c.Id) && !created.Contains(c))
            .OrderBy(c => c.LastTripUtc ?? c.CreatedUtc)
            .Take(_pool.Count - _cap)
            .ToList();
        var goneSet = gone.ToHashSet();
        // A set lookup keeps RemoveAll linear over the pool.
        _pool.RemoveAll(goneSet.Contains);
        foreach (var c in gone)
        {
            // Freed names and companies can be drawn again by the factory.
            _names.Remove(c.Name);
            if (c.Company != null) _companies.Remove(c.Company);
        }
        return gone;
    }

    /// <summary>The archetype a client was drawn from, or null when it is unknown.</summary>
    public ClientArchetype? ArchetypeOf(Client client) =>
        _world.Archetypes.FirstOrDefault(a => a.Id == client.ArchetypeId);

    /// <summary>
    /// Returns a client to the region's spare pool once its trip ends, so the next
    /// departure can pick them: bookings hold clients as busy, and without release
    /// a small pool would serve one client after another while others never fly.
    /// A grown client is forgotten outright; the caller stops saving them too.
    /// </summary>
    public void Release(Client client)
    {
        // The busy mark is cleared for every client; only clients created this month also leave
        // the pool, names and companies.
        _busy.Remove(client.Id);
        if (!Created.Remove(client)) return;
        _pool.Remove(client);
        _names.Remove(client.Name);
        if (client.Company != null) _companies.Remove(client.Company);
    }

    /// <summary>
    /// Chance that the next client is new, given the pool stands at <paramref name="poolSize"/>
    /// of a target <c>cap</c> (per-region overrides win). It never falls
    /// below the minimum share and shrinks as the pool nears the cap (a power
    /// curve), and <c>Cap &lt;= 0</c> gives no cap: every client is new.
    /// </summary>
    public static double NewClientChance(int poolSize, ClientPoolOptions o, int? cap = null)
    {
        // Example: MinNewClientPercent 10, cap 200, TaperPower 2. A pool of 100 gives fill 0.5 and
        // 1 - 0.25 = 0.75. A pool of 190 gives 1 - 0.9025 = 0.0975, which is raised to the 0.10
        // floor.
        var minimum = o.MinNewClientPercent / 100.0;
        var cap1 = cap ?? o.CapPerRegion;
        if (cap1 <= 0) return 1;
        var fill = Math.Min(1.0, (double)poolSize / cap1);
        // A TaperPower of zero or less is treated as 1, a straight-line taper.
        return Math.Max(minimum, 1 - Math.Pow(fill, o.TaperPower <= 0 ? 1 : o.TaperPower));
    }

    /// <summary>A client is bookable unless they are busy or ran ahead of this year's budget.</summary>
    public static bool IsAvailable(Client c, DateTime nowUtc, IReadOnlySet<Guid> busy, ClientPoolOptions o)
    {
        if (busy.Contains(c.Id)) return false;
        // Counts from an earlier trip year are treated as zero, so the allowance starts fresh each
        // year.
        var done = c.TripYear == nowUtc.Year ? c.TripsThisYear : 0;
        // The allowance grows through the year. Example: 6 trips per year on day 73 gives 1.2,
        // plus BudgetSlackTrips 1 makes 2.2, so a client with 2 trips is available and one with 3
        // is not.
        var allowed = c.TripsPerYear * nowUtc.DayOfYear / 365.0 + o.BudgetSlackTrips;
        return done < allowed;
    }

    /// <summary>
    /// Next client departing out of any of this region's airports: prefer available existing
    /// clients, else create a new one. Weighted so clients with trips left this year come
    /// first, falling as they trip.
    /// </summary>
    public (Client Client, OriginAirport Origin) Next(
        IReadOnlyList<OriginAirport> origins, Func<OriginAirport> pickOrigin, DateTime nowUtc,
        bool anywhereInRegion = false)
    {
        // Below the cap, a new client may appear: growth tapers in and stops near the cap,
        // then repeat customers are preferred.
        var makeNew = _random.NextDouble() < NewClientChance(PoolSize, _world.Options, _cap);
        // A failed draw against the new-client chance tries existing clients first; an empty
        // eligible list still falls through to creation.
        if (!makeNew)
        {
            // Origins need distinct Icao codes, since ToDictionary throws on a duplicate key.
            var byIcao = origins.ToDictionary(o => o.Icao);        // homes plus seeded (away) clients
            // Pool members must stand at an origin airport, or anywhere in the region when asked.
            // Visitors may also board from any known airport while not held there by a season
            // window.
            var eligible = _pool
                .Where(c => (anywhereInRegion ? AirportInRegion(c) : byIcao.ContainsKey(c.CurrentIcao))
                            && _archetypes.Contains(c.ArchetypeId)
                            // A client the tie agenda drives waits for the ties; one already abroad
                            // is back and available.
                            && IsAvailable(c, nowUtc, _busy, _world.Options)
                            && !((AgendaDriven?.Invoke(c) ?? false) && c.CurrentIcao == c.HomeIcao))
                .Concat(_visitors.Where(c =>
                    (anywhereInRegion || byIcao.ContainsKey(c.CurrentIcao)
                        || _world.Airports.ContainsKey(c.CurrentIcao) && !Staying(c, nowUtc))
                    && _archetypes.Contains(c.ArchetypeId)
                    && IsAvailable(c, nowUtc, _busy, _world.Options)));
            // Example: 4 trips per year with 3 used gives 1; a regular doubles that to 2, before
            // PickFactor and the state factor. The 0.5 floor keeps clients still inside their
            // slack pickable.
            var items = eligible.Select(c =>
                // Still available weigh full, falling off as trips are used up this year; regulars
                // and trending clients weigh more and idle ones less.
                (c, Math.Max(0.5, c.TripsPerYear - (c.TripYear == nowUtc.Year ? c.TripsThisYear : 0))
                    * (_regulars.Contains(c.Id) ? 2 : 1) * (PickFactor?.Invoke(c) ?? 1)
                    * StateTrips(c, nowUtc)))
                .ToList();

            if (items.Count > 0)
            {
                var picked = PickWeighted(items);
                // Only the picked client is resolved to its full record, and that record's id is
                // the one marked busy.
                var client = Full(picked);
                _busy.Add(client.Id);
                // A seeded client starts away: depart from where they are.
                // A pool visitor departs this airport's departure: their home may not be in the
                // region, so it cannot stand in as the origin.
                return (client, anywhereInRegion ? pickOrigin() : byIcao.TryGetValue(picked.CurrentIcao, out var here) ? here : Away(picked.CurrentIcao, origins));
            }
        }

        // New client: a fresh household assigned across the region's airports.
        var origin = pickOrigin();
        // The origin is drawn before creation because the new client's home is that airport.
        var created = _factory.Create(origin.Icao, _regionId, _names, _companies);
        ClientFactory.DrawHousehold(_world, created);
        ClientFactory.DrawStyles(_world, created);
        ClientFactory.DrawAbroad(_world, created);
        // Name, company, Created, pool and busy are all updated together; the busy mark keeps the
        // new client from being picked again before Release.
        _names.Add(created.Name);
        if (created.Company != null) _companies.Add(created.Company);
        Created.Add(created);
        _pool.Add(created);
        _busy.Add(created.Id);
        return (created, origin);
    }

    /// <summary>
    /// True for a seasonal visitor whose window holds them in place this period: they abide
    /// there between their returns, so they board as if they were at home.
    /// </summary>
    private bool Staying(Client c, DateTime nowUtc)
    {
        // Only a client away from home at an airport with between 1 and 11 season months can be
        // held there, and only when seasons are on.
        var rhythm = _world.Rhythm;
        DestinationAirport? abroad = null;
        bool seasonal = rhythm != null && rhythm.SeasonsOn && c.CurrentIcao != c.HomeIcao
            && _world.Airports.TryGetValue(c.CurrentIcao, out abroad) && abroad.SeasonMonths.Count is > 0 and < 12;
        if (!seasonal) return false;
        // The client counts as staying only in season or while it closes, and only when
        // WorldRhythm.IsSnowbird holds for this client id.
        var phase = Market.WorldRhythm.PhaseOf(abroad!.SeasonMonths, nowUtc.Month, rhythm!.Seasons.SnowbirdOpeningMonths);
        return phase is Market.SeasonPhase.InSeason or Market.SeasonPhase.Ending
            && Market.WorldRhythm.IsSnowbird(c.Id, rhythm);
    }

    /// <summary>
    /// True when the client stands in this region: at home, at one of the region's
    /// airports, or when no airport list was given.
    /// </summary>
    private bool AirportInRegion(Client c) =>
        _regionAirports == null || c.CurrentIcao == c.HomeIcao || _regionAirports.Contains(c.CurrentIcao);

    private OriginAirport Away(string icao, IReadOnlyList<OriginAirport> origins)
    {
        // The indexer throws KeyNotFoundException when the airport is not in the world's list.
        var airport = _world.Airports[icao];
        // The country is borrowed from the first origin when there is one, otherwise it is null.
        return new OriginAirport(airport.Icao, airport.Name, airport.Latitude,
            airport.Longitude, null, 0, origins.Count > 0 ? origins[0].Country : null, 1.0);
    }

    private T PickWeighted<T>(IEnumerable<(T Item, double Weight)> items) => WeightedPick.Pick(_random, items);
}
