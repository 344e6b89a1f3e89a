/*
 * Builds charter offers (Trip objects) from configured weights, drawing every choice from one
 * shared Random, so a seeded instance repeats its offers only while calls happen in the same
 * order. Generate, GenerateFreelance and MakeAgendaJob each pick or receive a client, origin and
 * class, then funnel into TryMakeJob. TryMakeJob draws the payout, departure and destination,
 * prices the quote, and plans fuel stops and relief crew. It may then extend the offer through
 * AddReturn, AddItinerary or AddQuickStops, which settle the totals directly or through Book. The
 * settable properties must be configured before generating, and fuel-stop routes are cached in
 * StopRoutes by origin, destination and class.
 */
using System.Collections.Concurrent;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Facilities;
using BelveRo.Core.Market;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Charters;

/// <summary>
/// Holds no per-offer state between calls apart from the Random and the StopRoutes cache, so each
/// generated Trip is independent of the previous ones except through random draws and cached
/// routes.
/// </summary>
public sealed class CharterGenerator
{
    private CharterOptions _options;
    private EconomyOptions _economy;
    private IReadOnlyDictionary<AircraftClass, ClassProfile> _profiles;
    private ClientNamePools _names;
    /// <summary>
    /// Consumed by every draw in this class, including Chance, Between, Pick, PickWeighted and
    /// NextGaussian.
    /// </summary>
    private Random _random;

    /// <summary>
    /// Generate retries each requested slot this many times; a slot that fails every attempt is
    /// dropped, so the result can hold fewer than count offers.
    /// </summary>
    private const int MaxAttemptsPerJob = 25;
    /// <summary>
    /// Only clients that go anywhere get several tries, because their destination is drawn inside
    /// TryMakeJob and can change from one call to the next; everyone else gets one try.
    /// </summary>
    private const int SiteAttemptsPerClient = 5;

    public CharterGenerator(CharterOptions options, EconomyOptions economy, IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, ClientNamePools names, Random random)
    {
        _options = options;
        _economy = economy;
        _profiles = profiles;
        _names = names;
        _random = random;
        // Starts empty. The property is settable, so several generators can share one concurrent
        // cache of fuel-stop routes.
        StopRoutes = new ConcurrentDictionary<(string, string, AircraftClass), IReadOnlyList<FuelStopOffer>>();
    }

    /// <summary>
    /// When set, TryMakeJob scales the payout percent through RegionDemand.Scale and stamps the
    /// value on the job, rounded to one decimal.
    /// </summary>
    public double? DemandPercent { get; set; }

    /// <summary>
    /// Applied to the payout after DemandPercent, the same way, and also passed to ClientMoney.Of
    /// when client budgets are built.
    /// </summary>
    public double? MarketPercent { get; set; }

    /// <summary>
    /// Null or disabled turns off working flights, galley and layout filtering of requests, the
    /// customs request and Wi-Fi coverage; Abroad then compares region or country strings directly.
    /// </summary>
    public CabinOptions? Cabin { get; set; }

    /// <summary>
    /// Used by Abroad to prefer an airport's region over its country, and by FinishRequests to look
    /// up both ends of each leg.
    /// </summary>
    public Func<string, Airport?>? AirportOf { get; set; }

    /// <summary>
    /// Candidate fuel-stop airports. Null or empty disables every fuel-stop path: PlanStops,
    /// FuelStopHaul and WithinStops all check it before RouteFor dereferences it.
    /// </summary>
    public IReadOnlyCollection<DestinationAirport>? StopAirports { get; set; }

    /// <summary>
    /// Null disables the cross-continent block in CrossesContinent.
    /// </summary>
    public Func<string, string?>? ContinentOf { get; set; }

    /// <summary>
    /// When set, TryMakeClientJob may move the pickup to another airport chosen by it, under the
    /// opening-hours, customs and range checks there.
    /// </summary>
    public RegionPull? Pull { get; set; }

    /// <summary>
    /// Looked up per destination ICAO. It only takes effect together with DestinationOf, which
    /// turns the chosen ICAO back into a destination.
    /// </summary>
    public Func<string, RegionPull?>? PullAt { get; set; }

    /// <summary>
    /// With WeekOn, departures are drawn weekday-aware in DrawIn, and leisure round trips may get a
    /// weekend return in AddItinerary.
    /// </summary>
    public RhythmOptions? Rhythm { get; set; }

    /// <summary>
    /// Holidays by country, passed to WorldRhythm when it draws departures and weekend returns.
    /// </summary>
    public Func<string, IReadOnlySet<DateOnly>?>? HolidaysOf { get; set; }

    public Func<string, DestinationAirport?>? DestinationOf { get; set; }

    public ClientHabitsOptions? Habits { get; set; }

    /// <summary>
    /// Keyed by origin ICAO, destination ICAO and class. Null routes are stored too, so a failed
    /// search is not repeated until the cache is cleared.
    /// </summary>
    public ConcurrentDictionary<(string, string, AircraftClass), IReadOnlyList<FuelStopOffer>> StopRoutes { get; set; }
    /// <summary>
    /// With Enabled set, clients get money traits that can downsize their class, shift their payout
    /// and scale their upgrade chance.
    /// </summary>
    public ClientMoneyOptions? Money { get; set; }

    /// <summary>
    /// Per-client multiplier applied to the budget in FirmHealthBudget.
    /// </summary>
    public IReadOnlyDictionary<Guid, double>? BudgetFactorByClient { get; set; }
    /// <summary>
    /// HouseholdOn sets the party of leisure plans to the family size; PreferencesOn routes
    /// requests through KeptRequests.
    /// </summary>
    public ClientLivesOptions? Lives { get; set; }
    public ClientTraitOptions? Traits { get; set; }
    public ClientStylesOptions? Styles { get; set; }

    /// <summary>
    /// Builds one one-way offer for a dated agenda entry. It returns null when no class seats the
    /// party, when a network entry cannot be reached, or when TryMakeJob fails. No client source is
    /// involved, so there is nothing to release on failure.
    /// </summary>
    public Trip? MakeAgendaJob(Client c, ClientAgendaEntry d, OriginAirport origin, DestinationAirport place, RealEvent? ev, EventTripOptions eventTrips, EventOptions eventOptions, DateTime nowUtc)
    {
        // A tight budget downsizes the class only for clients who do not book for a group.
        var money = MoneyOf(c);
        var cls = c.PreferredClass;
        if (money is not null &&
            !c.Profile.BooksForGroup && ClientMoney.Tight(c, money, nowUtc, Money))
            cls = ClientMoney.Smaller(cls, _profiles.Keys);

        // Picks the smallest class at or above the wanted one whose GroupCap seats the whole
        // party; for example, a party of 9 skips a class capped at 7 and takes the next class with
        // a cap of at least 9.
        var desired = _profiles.Values
            .Where(p => p.Class >= cls && p.GroupCap >= d.Party)
            .OrderBy(p => p.Class)
            .FirstOrDefault();

        if (desired is null) return null;

        // For network entries the class must also reach the place, either nonstop or within three
        // nonstop hops, and may move up the ladder to do so.
        if (FirmNetworks.IsNetworkKey(d.FirmDateKey))
        {
            var reach = ReachingClass(origin, place, desired.Class, d.Party);
            if (reach is null) return null;
            desired = _profiles[reach.Value];
        }
        // With an event, the event plan sets the timing; the agenda start is used as the planned
        // departure only when there is no plan.
        var plan = ev is null ? null : EventTrips.Plan(ev, place, eventTrips, eventOptions, _random);
        // The destination is fixed to the agenda place. The party is clipped to the class cap,
        // oneWay stops round trips and tours, and agendaDate keeps the payout off premium.
        var job = TryMakeJob(origin, [], [], nowUtc, d.TripType, desired.Class, place, Math.Min(d.Party, desired.GroupCap),
            itinerary: false, eventPlan: plan, longHaulDrawn: true, plannedDeparture: plan is null ? d.StartUtc : null,
            oneWay: true, money: money, forClient: c, agendaDate: true);
        if (job is null) return null;

        job.ClientId = c.Id; job.ClientName = c.Name; job.ClientCompany = c.Company; job.ClientGroup = c.Group;
        job.AgendaEntryId = d.Id;
        // An event link ties the date to the event. A flexible business or medical entry whose key
        // starts with "trip:" stays flexible. Anything else is held to the calendar.
        job.DatedBy = d.EventId is not null ? DateTie.Event
            : d.FlexDays > 0 && d.Key.StartsWith("trip:", StringComparison.Ordinal)
                && d.Kind is AgendaKind.Business or AgendaKind.Medical ? DateTie.None
            : DateTie.Calendar;

        return job;
    }

    /// <summary>
    /// Walks the classes from `from` upward that seat the party. It returns the first whose nonstop
    /// share of range covers the distance, else the longest-ranged class that covers it within
    /// three nonstop hops, else null.
    /// </summary>
    private AircraftClass? ReachingClass(OriginAirport origin, DestinationAirport place, AircraftClass from, int party)
    {
        var nm = GeoMath.DistanceNm(origin.Latitude, origin.Longitude, place.Latitude, place.Longitude);
        // A NonstopRangePercent of zero or below counts the full range as nonstop.
        var share = _options.FuelStops.NonstopRangePercent > 0 ? _options.FuelStops.NonstopRangePercent / 100d : 1d;
        var ladder = _profiles.Values
            .Where(p => p.Class >= from && p.GroupCap >= party)
            .OrderBy(p => p.Class)
            .ToList();
        // Example at 80%: for 2000 nm with ranges 1200, 1800 and 3000, the nonstop reaches are
        // 960, 1440 and 2400, so the third class is returned.
        var direct = ladder.FirstOrDefault(p => p.RangeNm * share >= nm);
        if (direct is not null) return direct.Class;
        // Example: for 4000 nm none of those classes is direct, but 3000 × 0.8 × 3 = 7200 covers
        // it, so the 3000 nm class is returned.
        return ladder.OrderByDescending(p => p.RangeNm).FirstOrDefault(p => p.RangeNm * share * 3 >= nm)?.Class;
    }

    public ClientMoneyTraits? MoneyOf(Client c)
    {
        // Returns null when money traits are off or when no charter rate exists for the client's
        // preferred class, so callers treat that client as unconstrained.
        if (Money is not { Enabled: true } || !_economy.CharterRatesPerHour.TryGetValue(ClassProfiles.RateKey(c.PreferredClass), out var rate)) return null;
        return FirmHealthBudget(c.Id, ClientMoney.Of(c, rate, MarketPercent, Money));
    }

    /// <summary>
    /// Multiplies the budget by the client's factor and rounds to whole units away from zero, so
    /// 50000 × 0.85 gives 42500. A missing factor, or one within 1e-9 of 1, returns the traits
    /// untouched.
    /// </summary>
    private ClientMoneyTraits? FirmHealthBudget(Guid clientId, ClientMoneyTraits? t)
        => t is null || BudgetFactorByClient is not { } m || !m.TryGetValue(clientId, out var f) || Math.Abs(f - 1d) <= 1e-9
            ? t : t with { Budget = Math.Round(t.Budget * (decimal)f, 0, MidpointRounding.AwayFromZero) };

    /// <summary>
    /// Returns 0 for a class with no profile.
    /// </summary>
    private double MinRunway(AircraftClass c)
        => _profiles.TryGetValue(c, out var p) ? p.MinRunwayFt : 0d;

    /// <summary>
    /// An unknown region or country on either side counts as domestic (false). Without Cabin, any
    /// case-insensitive difference between the two strings counts as crossing.
    /// </summary>
    private bool Abroad(string fromIcao, string fromCountry, string toIcao, string toCountry)
    {
        var a = AirportOf?.Invoke(fromIcao)?.Region is { Length: > 0 } fr ? fr : fromCountry;
        var b = AirportOf?.Invoke(toIcao)?.Region is { Length: > 0 } tr ? tr : toCountry;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return Cabin is null ? !string.Equals(a, b, StringComparison.OrdinalIgnoreCase) : CabinRules.CrossesBorder(a, b, Cabin);
    }

    /// <summary>
    /// Returns up to count offers, one per slot. It throws for a non-UTC time or an empty origin
    /// list.
    /// </summary>
    public IReadOnlyList<Trip> Generate(
        int count,
        IReadOnlyList<OriginAirport> origins,
        IReadOnlyList<DestinationAirport> curated,
        IReadOnlyList<DestinationAirport> randomPool,
        DateTime nowUtc,
        ClientSource? clients = null,
        IReadOnlyList<AircraftClass>? classes = null)
    {
        if (nowUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException("Time must be UTC.", nameof(nowUtc));
        if (origins.Count == 0)
            throw new ArgumentException("At least one origin airport is needed.", nameof(origins));

        var jets = origins.Where(o => o.IsJetLocation).ToList();
        var nearby = origins.Where(o => !o.IsJetLocation).ToList();
        // Draws from jet locations with JetAirportOriginPercent chance when both kinds exist,
        // otherwise from whichever list has airports. The origin list is non-empty, so Draw never
        // receives an empty list. Pickup is passed as a delegate so the client source can call it
        // on each attempt.
        OriginAirport Pickup()
            => Draw(jets.Count > 0 && (nearby.Count == 0 || Chance(_options.JetAirportOriginPercent)) ? jets : nearby);

        var result = new List<Trip>();
        for (var n = 0; n < count; n++)
        {
            // The nth entry of classes pins the class of slot n; slots past its end draw their
            // class freely.
            AircraftClass? drawn = classes is not null && n < classes.Count ? classes[n] : null;
            for (var attempt = 0; attempt < MaxAttemptsPerJob; attempt++)
            {
                // Without a client source, offers get a generated client name from MakeClient and
                // no client id.
                var job = clients is not null
                    ? TryMakeClientJob(clients, origins, Pickup, curated, randomPool, nowUtc, bookedClass: drawn)
                    : TryMakeJob(Pickup(), curated, randomPool, nowUtc, fixedClass: drawn);
                if (job is null) continue;
                result.Add(job);
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Makes offers flown by operators' own aircraft. Each aircraft is removed from the pool as
    /// soon as it is picked, even if all its attempts fail, so the result shrinks when the fleet
    /// runs out.
    /// </summary>
    public IReadOnlyList<Trip> GenerateFreelance(int count, IReadOnlyList<FreelanceAircraft> fleet, IReadOnlyList<DestinationAirport> curated, IReadOnlyList<DestinationAirport> randomPool,
        DateTime nowUtc, ClientSource clients, decimal pilotSharePercent, Func<FreelanceAircraft, double>? weight = null, Func<FreelanceAircraft, SimModel>? sim = null, double nativeSharePercent = 0, IReadOnlyList<AircraftClass>? classes = null)
    {
        // When sim is given, only aircraft whose sim model is flyable are kept.
        var left = fleet.Where(f => sim is null || SimModels.IsFlyable(sim(f))).ToList();
        var jobs = new List<Trip>();
        while (jobs.Count < count && left.Count > 0)
        {
            var candidates = left;
            // A class request for this slot is honoured when any remaining aircraft has that
            // class; otherwise any aircraft may be used.
            if (classes is not null && jobs.Count < classes.Count)
            {
                var wanted = left.Where(f => f.Type.Class == classes[jobs.Count]).ToList();
                if (wanted.Count > 0) candidates = wanted;
            }
            // With nativeSharePercent chance, only aircraft with a native sim model are offered;
            // natives are always used when no others remain. Example: at 30%, roughly 30 of 100
            // slots go to natives while both kinds last.
            if (sim is not null && nativeSharePercent > 0)
            {
                var natives = candidates.Where(f => SimModels.IsNative(sim(f))).ToList();
                if (natives.Count > 0)
                {
                    var others = candidates.Where(f => !SimModels.IsNative(sim(f))).ToList();
                    candidates = others.Count == 0 || _random.NextDouble() * 100 < nativeSharePercent
                        ? natives : others;
                }
            }

            // A missing weight counts as 1. PickWeighted throws if every candidate weighs zero or
            // less.
            var craft = PickWeighted(candidates.Select(f => (f, weight?.Invoke(f) ?? 1d)));
            left.Remove(craft);
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // The aircraft's base is the only origin. Its type caps class, range and seats in
                // TryMakeClientJob, and itinerary is off there, so no tours or quick-stop days are
                // added.
                var job = TryMakeClientJob(clients, [craft.Origin], () => craft.Origin, curated, randomPool,
                    nowUtc, craft.Type, anywhereInRegion: true);
                if (job is null) continue;
                job.IsFreelance = true;
                job.RepositionFromIcao = null; // no empty leg — she's already there
                job.RepositionNm = 0;
                job.OperatorId = craft.Operator.Id;
                job.OperatorName = craft.Operator.Name;
                job.OperatorAircraftId = craft.Aircraft.Id;
                job.OperatorAircraftType = craft.Type.JetCardName;
                job.OperatorAircraftRegistration = craft.Aircraft.Registration;
                // pilotSharePercent is copied onto every freelance offer unchanged.
                job.PilotSharePercent = pilotSharePercent;
                jobs.Add(job);
                break;
            }
        }
        return jobs;
    }

    /// <summary>
    /// Draws a client and origin from the source, then settles class, timing, destination and
    /// airports before calling TryMakeJob. Every null return releases the client back to the source
    /// first; only a successful offer keeps it.
    /// </summary>
    private Trip? TryMakeClientJob(
        ClientSource clients, IReadOnlyList<OriginAirport> origins, Func<OriginAirport> pickOrigin,
        IReadOnlyList<DestinationAirport> curated, IReadOnlyList<DestinationAirport> randomPool,
        DateTime nowUtc, AircraftType? aircraft = null, bool anywhereInRegion = false,
        AircraftClass? bookedClass = null)
    {
        // clientIcao keeps the airport the source gave, before any relocation by the origin pull,
        // so ClientFromIcao can report the move.
        var (client, origin) = clients.Next(origins, pickOrigin, nowUtc, anywhereInRegion);
        var clientIcao = origin.Icao;

        // A booked class is used only for clients who do not book for a group and whose first
        // listed party size fits its GroupCap; an archetype with no sizes passes.
        if (bookedClass is { } booked)
        {
            var fits = _profiles.TryGetValue(booked, out var bookedProfile)
                && clients.ArchetypeOf(client) is { BooksForGroup: false } bookedArchetype
                && (bookedArchetype.PartySize is not { Length: >= 1 } sizes || sizes[0] <= bookedProfile.GroupCap);
            if (!fits)
            {
                clients.Release(client);
                return null;
            }
        }

        // A booked class wins. With an aircraft, the smaller of its class and the client's
        // preference is used; otherwise the preference.
        var cls = bookedClass ?? (aircraft is not null && aircraft.Class < client.PreferredClass ? aircraft.Class : client.PreferredClass);
        var money = MoneyOf(client);
        // Downsizing for a tight budget happens only when neither a booking nor an aircraft fixed
        // the class.
        if (bookedClass is null && aircraft is null && !client.Profile.BooksForGroup &&
            ClientMoney.Tight(client, money, nowUtc, Money))
            cls = ClientMoney.Smaller(cls, _profiles.Keys);
        if (!_profiles.TryGetValue(cls, out var profile))
        {
            clients.Release(client);
            return null;
        }

        // The lead-time band is tilted by the client's habits. This first departure, drawn without
        // rhythm, feeds the planner and the month used for the home lookup; a rhythm-aware time
        // may replace it below.
        var band = PickBand(ClientHabits.LeadFactor(client, Habits, Styles, nowUtc));
        var departure = DrawIn(band, nowUtc);

        // With an aircraft, party size is capped by both its seats and the class cap, and never
        // falls below 1.
        var maxParty = Math.Max(1, aircraft?.MaxPax is { } seats ? Math.Min(seats, profile.GroupCap) : profile.GroupCap);
        // The planner receives nowUtc only for jobs without an aircraft; freelance jobs pass null.
        var plan = clients.Planner.Plan(client, departure, maxParty, aircraft is null ? nowUtc : null);
        // Leisure plans for households take the family party, clamped to 1..maxParty.
        if (plan is { Type: TripType.Leisure } && Lives is { HouseholdOn: true } && client.Household is { } household &&
            !client.Profile.BooksForGroup)
            plan = plan with { Pax = Math.Clamp(ClientHousehold.FamilyParty(household), 1, maxParty) };

        var home = clients.Planner.LivingAt(client, departure.Month);
        // True when a hop starts at the month's home, or when the plan flies to that home.
        var stays = home is not null && ((plan?.Hop == true && client.CurrentIcao == home) || plan?.Destination?.Icao == home);
        // A client counts as coming home when the source placed them at an airport outside the
        // offered origins, or when an agenda-driven client is away from HomeIcao and not staying.
        // Such jobs must end at HomeIcao.
        var comesHome = origins.All(o => !string.Equals(o.Icao, origin.Icao, StringComparison.OrdinalIgnoreCase)) ||
                        ((clients.AgendaDriven?.Invoke(client) ?? false) && client.CurrentIcao != client.HomeIcao && !stays);
        if (comesHome)
        {
            if (plan?.Destination?.Icao != client.HomeIcao)
            {
                clients.Release(client);
                return null;
            }
        }

        // Usable range is range divided by RangeDistanceFactor; for example 2000 / 1.25 = 1600 nm.
        var rangeNm = (aircraft?.RangeNm ?? profile.RangeNm) / _options.RangeDistanceFactor;
        // The planned destination is kept when it differs from the origin and is in range. A
        // homecoming without an aircraft may also reach home beyond range through a fuel-stop
        // route.
        var destination = plan?.Destination is { } tripFlight
                          && tripFlight.Icao != origin.Icao
                          && (InRange(origin, tripFlight, rangeNm)
                              || (comesHome && aircraft is null && tripFlight.Icao == client.HomeIcao && WithinStops(origin, tripFlight, cls)))
            ? tripFlight
            : null;
        var anywhere = clients.Planner.GoesAnywhere(client);
        // Clearing curated makes TryMakeJob fall back to the random pool for these clients.
        if (anywhere)
            curated = [];
        var type = plan?.Type ?? PickWeighted(_options.TripTypeWeights.Select(kv => (Enum.Parse<TripType>(kv.Key), kv.Value)));
        // For ordinary trips a long haul may replace the planned destination; fuel-stop long hauls
        // are only allowed without a fixed aircraft.
        if (!comesHome && !stays && plan?.Event is null && !anywhere)
        {
            var longHaul = LongHaul(origin, curated, cls, type, departure.Month, rangeNm, allowStops: aircraft is null, pool: randomPool);
            if (longHaul is not null)
                destination = longHaul;
        }

        var pool = clients.Options;
        var pax = plan?.Pax ?? Math.Clamp(client.Profile.PartyMin, 1, maxParty);
        // With ShortHopSmallerClassPercent chance, a small party on a short or undecided trip
        // moves to a random smaller class. Example: 3 pax, a 4-pax limit and 150 nm against a 200
        // nm limit qualify.
        if (aircraft is null && bookedClass is null && pool.ShortHopSmallerClassPercent > 0 && pax <= pool.ShortHopMaxPax
            && (destination is null || GeoMath.DistanceNm(origin.Latitude, origin.Longitude, destination.Latitude, destination.Longitude) <= pool.ShortHopNm)
            && _random.NextDouble() * 100 < pool.ShortHopSmallerClassPercent)
        {
            // Only these four classes are candidates, and each must be below the current class,
            // have a profile and seat the party.
            var smaller = new[] { AircraftClass.PistonTwin, AircraftClass.Turboprop, AircraftClass.VeryLightJet, AircraftClass.LightJet }
                .Where(k => k < cls && _profiles.ContainsKey(k) && _profiles[k].MaxPax >= pax)
                .ToList();
            if (smaller.Count > 0)
            {
                cls = smaller[_random.Next(smaller.Count)];
                profile = _profiles[cls];
                // The new class's shorter range can drop the destination, leaving TryMakeJob to
                // draw one.
                if (destination is not null && !InRange(origin, destination, profile.RangeNm / _options.RangeDistanceFactor))
                    destination = null;
            }
        }

        // Marks a flight back home from elsewhere, which selects the departure kind WorldRhythm
        // uses.
        var comesHomeCall = destination is not null && destination.Icao == client.HomeIcao && client.CurrentIcao != client.HomeIcao;
        // Event trips get no departure here because TryMakeJob times them from the event. With the
        // weekly rhythm on, the time is redrawn in the same band; otherwise the earlier draw is
        // reused.
        DateTime? leaves = plan?.Event is null
            ? (Rhythm is { WeekOn: true } ? DrawIn(band, nowUtc, WorldRhythm.DepartureKindOf(type, comesHomeCall), origin) : departure)
            : null;
        // Computed before any relocation so that a replacement airport on an international trip
        // must have customs.
        var abroad = destination is not null && Abroad(origin.Icao, origin.Country, destination.Icao, destination.Country);

        var pull = Pull;
        // Origin relocation is skipped for freelance aircraft and for homecomings. A replacement
        // must be open at departure, have customs when needed, be among the offered origins,
        // differ from the destination and keep it in range.
        if (pull is not null && !anywhereInRegion && !comesHome)
        {
            var here = clients.ArchetypeOf(client);
            var chosen = pull.Choose(origin.Icao, pull.ProfileOf(here?.Id, client.Group, here?.AnyAirport ?? false), _random, MinRunway(cls),
                icao => (leaves is not { } time || pull.IsOpenAt(icao, time)) && (!abroad || pull.HasCustoms(icao)));
            if (!string.Equals(chosen, origin.Icao, StringComparison.OrdinalIgnoreCase))
            {
                var moved = origins.FirstOrDefault(o => string.Equals(o.Icao, chosen, StringComparison.OrdinalIgnoreCase));
                if (moved is not null && (destination is null ||
                    (moved.Icao != destination.Icao && InRange(moved, destination, (aircraft?.RangeNm ?? profile.RangeNm) / _options.RangeDistanceFactor))))
                    origin = moved;
            }
        }

        // asked keeps the client's requested destination so a later swap can be reported through
        // ClientToIcao.
        var asked = destination;
        if (destination is not null && !anywhere)
        {
            var pullThere = PullAt?.Invoke(destination.Icao);
            // Destination relocation leaves home and second homes alone.
            if (pullThere is not null && DestinationOf is not null && destination.Icao != client.HomeIcao &&
                client.Profile.SecondHomes.All(h => h.Icao != destination.Icao))
            {
                var there = clients.ArchetypeOf(client);
                // Landing time comes from the event's arrive-by time, or from the departure plus
                // the estimated block hours; without either, opening hours are not checked.
                DateTime? lands = plan?.Event is { } ev
                    ? ev.ArriveByUtc
                    : leaves is { } leaving
                        ? leaving.AddHours(CharterPricing.EstimateBlockHours(
                            GeoMath.DistanceNm(origin.Latitude, origin.Longitude, destination.Latitude, destination.Longitude),
                            profile.CruiseKtas, _economy.BlockTime))
                        : null;
                var picked = pullThere.Choose(destination.Icao, pullThere.ProfileOf(there?.Id, client.Group, there?.AnyAirport ?? false), _random, MinRunway(cls),
                    icao => (lands is not { } time || pullThere.IsOpenAt(icao, time)) && (!abroad || pullThere.HasCustoms(icao)));
                // The alternate must be known to DestinationOf, must not be the origin, and must
                // be in range; otherwise the asked airport stays.
                if (!string.Equals(picked, destination.Icao, StringComparison.OrdinalIgnoreCase)
                    && DestinationOf.Invoke(picked) is { } nearer && nearer.Icao != origin.Icao
                    && InRange(origin, nearer, (aircraft?.RangeNm ?? profile.RangeNm) / _options.RangeDistanceFactor))
                    destination = nearer;
            }
        }

        // Checked again after downsizing and relocation, because either can leave a homecoming
        // without its home destination.
        if (comesHome && !string.Equals(destination?.Icao, client.HomeIcao, StringComparison.OrdinalIgnoreCase))
        {
            clients.Release(client);
            return null;
        }

        // A quick-stop day is decided here, for plain round trips only, so TryMakeJob gets the
        // decision through quickWanted rather than drawing its own.
        var quick = QuickDayFits(comesHome, plan?.OneWay ?? false, plan?.Event is not null, anywhere, aircraft is not null)
                    && _options.Itineraries.QuickStops is { Enabled: true, Percent: > 0d } quickStops
                    && QuickStopClass(cls)
                    && Chance(quickStops.Percent);

        Trip? job = null;
        // Stops at the first success; only clients who go anywhere get more than one try.
        for (var site = 0; job is null && site < (anywhere ? SiteAttemptsPerClient : 1); site++)
            job = TryMakeJob(origin, curated, randomPool, nowUtc, type, cls, destination, pax, aircraft?.RangeNm,
                itinerary: aircraft is null,
                eventPlan: destination is null ? null : plan?.Event,
                longHaulDrawn: true,
                plannedDeparture: leaves,
                oneWay: (plan?.OneWay ?? false) || comesHome,
                money: money,
                forClient: client,
                quickWanted: quick);
        if (job is null)
        {
            clients.Release(client);
            return null;
        }

        job.ClientId = client.Id;
        // The Client object is attached only when it appears in clients.Created.
        job.Client = clients.Created.Contains(client) ? client : null;
        // Null when the job still leaves from where the client was drawn.
        job.ClientFromIcao = string.Equals(clientIcao, job.OriginIcao, StringComparison.OrdinalIgnoreCase) ? null : clientIcao;
        // Set only when the destination pull swapped the airport; quick-stop days are excluded.
        job.ClientToIcao = !job.QuickStops && asked is not null && destination is not null &&
                           !string.Equals(asked.Icao, destination.Icao, StringComparison.OrdinalIgnoreCase) ? asked.Icao : null;
        job.ClientName = client.Name;
        job.ClientCompany = client.Company;
        job.ClientGroup = client.Group;
        return job;
    }

    /// <summary>
    /// Core builder. It draws the type and class, then the payout, departure and destination, and
    /// prices the quote with fuel stops or relief crew. It returns null for a class without a
    /// profile, no destination, no fuel-stop route, no crew that can fly the block, an event
    /// departure too close to now, or an end at a remote airport.
    /// </summary>
    private Trip? TryMakeJob(OriginAirport origin, IReadOnlyList<DestinationAirport> curated, IReadOnlyList<DestinationAirport> randomPool, DateTime nowUtc,
        TripType? fixedType = null, AircraftClass? fixedClass = null, DestinationAirport? fixedDestination = null, int? fixedPax = null,
        double? rangeNm = null, bool itinerary = true, EventPlan? eventPlan = null, bool longHaulDrawn = false, DateTime? plannedDeparture = null,
        bool oneWay = false, ClientMoneyTraits? money = null, Client? forClient = null, bool? quickWanted = null, bool agendaDate = false)
    {
        var type = fixedType ?? PickWeighted(_options.TripTypeWeights.Select(kv => (Enum.Parse<TripType>(kv.Key), kv.Value)));
        var cls = fixedClass ?? PickWeighted(_options.MinClassWeights.Select(kv => (ClassProfiles.FromRateKey(kv.Key), kv.Value)));
        if (!_profiles.TryGetValue(cls, out var profile)) return null;

        // The payout comes from a Gaussian curve, shifted and spread by the client's money
        // sensitivity when money traits exist; outliers become premium offers.
        var (payoutPercent, premium) = money is not null && Money is { } payoutOptions
            ? PickPayout(ClientMoney.PayoutShift(money.Sensitivity, payoutOptions), payoutOptions.JobSpreadFactor)
            : PickPayout(0d, 1d);
        // Event and agenda-dated jobs cannot be premium; a premium draw is turned into the regular
        // maximum instead.
        if ((eventPlan is not null || agendaDate) && premium)
        {
            payoutPercent = (decimal)_options.PayoutCurve.RegularMaxPercent;
            premium = false;
        }
        // Demand and market scaling apply in sequence, after the premium decision, so premium
        // percentages are scaled too.
        if (DemandPercent is { } demandNow)
            payoutPercent = RegionDemand.Scale(payoutPercent, demandNow);
        if (MarketPercent is { } marketNow)
            payoutPercent = RegionDemand.Scale(payoutPercent, marketNow);

        // A working flight needs an itinerary job, an executive trip and a class at or above
        // FromClass, plus a chance draw. Its payout is raised by PremiumPercent; for example 112 ×
        // 1.15 = 128.8 rounds to 129.
        var working = itinerary && Cabin is { Enabled: true } cabin && type == TripType.Executive
                      && cls >= ClassProfiles.FromRateKey(cabin.WorkingFlights.FromClass)
                      && Chance(cabin.WorkingFlights.ExecutiveJobPercent);
        if (working)
            payoutPercent = Math.Round(payoutPercent * (1m + Cabin!.WorkingFlights.PremiumPercent / 100m));

        // For events the arrive-by time is only provisional; the real departure is set once block
        // hours are known. Premium offers use the premium notice window; others use the planned
        // time or a fresh draw.
        var departure = eventPlan is not null
            ? eventPlan.ArriveByUtc
            : premium
                ? PickPremiumDeparture(nowUtc)
                : plannedDeparture ?? PickDeparture(nowUtc, WorldRhythm.DepartureKindOf(type, false), origin);
        var maxDistance = (rangeNm ?? profile.RangeNm) / _options.RangeDistanceFactor;

        // Quick days need an itinerary, a round trip, no event and no premium. A caller's decision
        // is still checked for eligibility; without one, the draw happens only when no destination
        // was fixed.
        var quick = itinerary && !oneWay && eventPlan is null && !premium
                    && (quickWanted is { } wanted
                        ? wanted && QuickStopEligible(cls, profile, departure, nowUtc)
                        : fixedDestination is null && QuickStopDraw(cls, profile, departure, nowUtc));
        if (quick)
        {
            // A quick day replaces any fixed destination with a first leg no longer than one quick
            // leg.
            maxDistance = Math.Min(maxDistance, QuickLegNm(profile));
            fixedDestination = null;
        }

        var destination = fixedDestination;
        if (fixedDestination is null)
        {
            // Destination cascade: a long haul (skipped if the caller already tried one or on
            // quick days), then curated with CuratedDestinationPercent chance, then the random
            // pool. Fuel stops are allowed only when no aircraft range was given.
            destination = longHaulDrawn || quick ? null : LongHaul(origin, curated, cls, type, departure.Month, maxDistance, rangeNm is null, randomPool);
            destination ??= Chance(_options.CuratedDestinationPercent) ? PickCurated(origin, curated, type, departure.Month, maxDistance) : null;
        }
        destination ??= PickRandom(origin, randomPool, maxDistance);
        if (destination is null) return null;

        var distanceNm = GeoMath.DistanceNm(origin.Latitude, origin.Longitude, destination.Latitude, destination.Longitude);
        var pax = fixedPax ?? PickPax(profile.GroupCap);
        var quote = CharterPricing.WithPayout(CharterPricing.Quote(cls, distanceNm, profile, departure, _economy, origin.Country, pax), payoutPercent, _economy);
        // Stops are planned only without a fixed aircraft range. A null result means nonstop
        // suffices; a null Route means stops were needed but none were found, which rejects the
        // job.
        var stops = rangeNm is null ? PlanStops(origin, destination, cls, profile, distanceNm) : null;
        if (stops is { Route: null }) return null;

        // Fuel-stop trips are priced per leg, with crew covering the whole route. itinerary is
        // switched off so no round trip or tour is added and FinishRequests skips the job.
        if (stops?.Route is { Count: > 0 } stopRoute)
        {
            quote = CharterPricing.WithLongestLeg(quote, LegsNm(stopRoute, distanceNm), profile, _economy);
            quote = CharterPricing.WithFuelStops(quote, cls, stopRoute.Count, stops.RestStops, _options.LongHaul, _economy);
            var crewed = CharterPricing.WithCrewOn(quote, cls, LegsNm(stopRoute, distanceNm), profile, _options.LongHaul.AugmentedCrew, _economy);
            if (crewed is null) return null;
            quote = crewed;
            itinerary = false;
        }
        else
        {
            // A negative relief-pilot count means no crew can fly this block time, so the job is
            // dropped.
            var reliefPilots = CharterPricing.ReliefPilotsFor(quote.EstimatedBlockHours, cls, _options.LongHaul.AugmentedCrew);
            if (reliefPilots < 0) return null;
            if (reliefPilots > 0)
                quote = CharterPricing.WithAugmentedCrew(quote, reliefPilots, _options.LongHaul.AugmentedCrew, _economy);
        }

        if (eventPlan is not null)
        {
            // Example: arrive by 18:00 with 2.6 block hours gives 15:24, rounded down to 15:15. It
            // must still be at least expiry + 1 hours after now.
            departure = RoundDownToQuarter(eventPlan.ArriveByUtc.AddHours(-quote.EstimatedBlockHours));
            if (departure < nowUtc.AddHours(_options.ExpiryBeforeDepartureHours + 1))
                return null;
            if (eventPlan.Tier is { PremiumPercent: > 0d } tier)
                quote = CharterPricing.WithEventPremium(quote, tier.PremiumPercent, eventPlan.Event.Name + " (" + tier.Name + "-tier)");
        }

        // The generated name stays only for anonymous jobs; the client paths overwrite it.
        var (name, company, group) = MakeClient(type, origin.Icao);
        var upgradeFactor = money is not null && Money is { } upgradeOptions ? ClientMoney.UpgradeFactor(money.Sensitivity, upgradeOptions) : 1d;
        var upgrade = Chance(_economy.UpgradeBonus.ClientPercent * upgradeFactor);
        var curve = _options.PayoutCurve;
        // Quick-stop and event jobs never carry a deadline; premium jobs use their own deadline
        // percent.
        var deadline = !quick && eventPlan is null && Chance(premium ? curve.PremiumDeadlinePercent : _options.DeadlineJobPercent);
        // Premium deadline slack is drawn only when exactly two bounds are configured; otherwise
        // it is zero.
        var slack = premium && curve.PremiumDeadlineSlackHours is [var low, var high] ? Between(low, high) : 0d;

        // A deadline job may leave from now (rounded up) until the departure. Example: now 09:05,
        // departure 14:00, 2.3 block hours and no slack give a window of 09:15–14:00 and a
        // deadline of 16:18 rounded up to 16:30.
        var windowStart = deadline ? RoundUpToQuarter(nowUtc) : departure;
        var windowEnd = deadline ? departure : departure.AddHours(_options.DepartureWindowHours);
        DateTime? deadlineUtc = deadline ? RoundUpToQuarter(departure.AddHours(quote.EstimatedBlockHours + slack)) : null;
        // The offer expires this many hours before departure; premium offers use their own lead.
        var expiryHours = premium ? curve.PremiumExpiryBeforeDepartureHours : _options.ExpiryBeforeDepartureHours;

        var job = new Trip
        {
            Type = type,
            Status = TripStatus.Open,
            OriginIcao = origin.Icao,
            DestinationIcao = destination.Icao,
            Pax = pax,
            DepartureWindowStartUtc = windowStart,
            DepartureWindowEndUtc = windowEnd,
            DeadlineUtc = deadlineUtc,
            ExpiresUtc = departure.AddHours(-expiryHours),
            PostedUtc = nowUtc,
            MinClass = cls,
            DistanceNm = Math.Round(distanceNm),
            EstimatedBlockHours = quote.EstimatedBlockHours,
            HourlyRate = quote.HourlyRate,
            BaseAmount = quote.BaseAmount,
            Fees = quote.Fees,
            PeakSurcharge = quote.PeakSurcharge,
            PeakName = quote.PeakName,
            LongRangeSurcharge = quote.LongRangeSurcharge,
            Price = quote.Total,
        };
        job.UpgradeBonusPercentPerClass = upgrade ? _economy.UpgradeBonus.PercentPerClass : 0m;
        job.PayoutPercent = payoutPercent;
        job.DemandPercent = DemandPercent is { } demand ? Math.Round((decimal)demand, 1, MidpointRounding.AwayFromZero) : null;
        job.MarketPercent = MarketPercent is { } market ? Math.Round((decimal)market, 1, MidpointRounding.AwayFromZero) : null;
        job.IsPremium = premium;
        job.ClientName = name;
        job.ClientCompany = company;
        job.ClientGroup = group;
        // With a client and preferences on, the random requests are filtered through that client's
        // preferences.
        job.SoftRequirements = forClient is not null && Lives is { PreferencesOn: true } lives
            ? KeptRequests(forClient, lives.Preferences, type, cls, working)
            : PickSoftRequirements(type, cls, working);
        job.IsWorkingFlight = working;
        job.RepositionFromIcao = origin.RepositionFromIcao;
        job.RepositionNm = Math.Round(origin.RepositionNm);
        job.DestinationRunwayFt = destination.LongestHardRunwayFt;
        // Stops are joined by ';' only when the quote actually counted fuel stops.
        job.PlannedFuelStops = quote.FuelStops > 0 && stops?.Route is { } fuelStops ? string.Join(';', fuelStops.Select(v => v.Icao)) : null;
        job.RestStops = quote.RestStops;
        job.FuelStopAmount = quote.FuelStopAmount;
        job.AugmentedCrewAmount = quote.AugmentedCrewAmount;

        // Event trips end here. They either only record the client's return time, leaving that
        // flight as its own job, or become a priced round trip through AddReturn.
        if (eventPlan is not null)
        {
            job.EventId = eventPlan.Event.Id;
            job.EventName = eventPlan.Event.Name;
            job.EventTier = eventPlan.Tier?.Name;
            job.DatedBy = DateTie.Event;
            job.EarliestDepartureUtc = _options.EarliestFor(job.DepartureWindowStartUtc);
            if ((itinerary || oneWay) && _options.Clients.EventTrips.ReturnAsOwnJob)
            {
                job.ClientReturnUtc = RoundUpToQuarter(eventPlan.ReturnUtc);
                FinishRequests(job, itinerary);
                return job;
            }
            AddReturn(job, origin, quote, profile, payoutPercent, eventPlan.ReturnUtc);
            FinishRequests(job, itinerary);
            return job;
        }

        // A curated remote destination forces a return flight unless it is a quick day.
        var remoteCurated = destination.Remote && destination.Curated;
        // One-way, deadline, premium and non-itinerary jobs stay single-leg. When AddItinerary
        // adds nothing, the trip still ends at the first destination.
        var end = !itinerary || oneWay || deadline || premium
            ? destination
            : AddItinerary(job, origin, destination, quote, profile, payoutPercent, curated, randomPool, maxDistance, quick, remoteCurated && !quick) ?? destination;
        FinishRequests(job, itinerary);
        // A job whose last stop is remote is dropped, so remote airports only survive as
        // intermediate stops.
        return end.Remote ? null : job;
    }

    /// <summary>
    /// Turns an event trip into a round trip. The return leg leaves at the rounded-up return time
    /// over the same distance and repeats the outbound fuel stops and relief pilots. Waiting days
    /// between arrival and return are charged at the outbound hourly rate.
    /// </summary>
    private void AddReturn(Trip job, OriginAirport origin, CharterQuote outbound, ClassProfile profile, decimal payoutPercent, DateTime returnUtc)
    {
        var back = RoundUpToQuarter(returnUtc);
        var arrived = job.DepartureWindowStartUtc.AddHours(outbound.EstimatedBlockHours);
        // Both legs have their long-range surcharge removed before the totals are summed.
        outbound = CharterPricing.WithoutLongRange(outbound);
        // The return leg is quoted for its own departure time, so its price reflects that date
        // rather than the outbound one.
        var homeLeg = CharterPricing.WithoutLongRange(CharterPricing.WithPayout(
            CharterPricing.Quote(job.MinClass, job.DistanceNm, profile, back, _economy, origin.Country, job.Pax), payoutPercent, _economy));
        var inbound = CharterPricing.WithAugmentedCrew(
            outbound.FuelStops > 0 ? CharterPricing.WithFuelStops(homeLeg, job.MinClass, outbound.FuelStops, outbound.RestStops, _options.LongHaul, _economy) : homeLeg,
            outbound.ReliefPilots, _options.LongHaul.AugmentedCrew, _economy);
        var standbyDays = Itinerary.WaitedDays(arrived, back, _options.Itineraries.MaxWaitHours);
        Itinerary.Set(job,
        [
            new ItineraryLeg(job.OriginIcao, job.DestinationIcao, job.DepartureWindowStartUtc, job.DepartureWindowEndUtc, job.DistanceNm, outbound.EstimatedBlockHours, outbound.Total),
            new ItineraryLeg(job.DestinationIcao, origin.Icao, back, back.AddHours(_options.DepartureWindowHours), job.DistanceNm, inbound.EstimatedBlockHours, inbound.Total),
        ]);
        // The trip now ends back at the origin; DistanceNm stays the one-way distance.
        job.DestinationIcao = origin.Icao;
        job.EstimatedBlockHours = Math.Round(outbound.EstimatedBlockHours + inbound.EstimatedBlockHours, 1);
        job.BaseAmount = outbound.BaseAmount + inbound.BaseAmount;
        job.Fees = outbound.Fees + inbound.Fees;
        job.PeakSurcharge = outbound.PeakSurcharge + inbound.PeakSurcharge;
        job.LongRangeSurcharge = outbound.LongRangeSurcharge + inbound.LongRangeSurcharge;
        job.AugmentedCrewAmount = outbound.AugmentedCrewAmount + inbound.AugmentedCrewAmount;
        job.FuelStopAmount = outbound.FuelStopAmount + inbound.FuelStopAmount;
        job.StandbyDays = standbyDays;
        job.StandbyAmount = CharterPricing.Standby(standbyDays, outbound.HourlyRate, _economy);
        job.Price = outbound.Total + inbound.Total + job.StandbyAmount;
    }

    /// <summary>
    /// May extend a single-leg job into a round trip or tour. A single roll picks the kind: with
    /// RoundTrip 30 and MultiCity 10, a roll of 12 gives a round trip, 35 a tour and 45 nothing.
    /// With mustReturn the roll and the lead limit are skipped and a round trip is forced.
    /// </summary>
    private DestinationAirport? AddItinerary(Trip job, OriginAirport origin, DestinationAirport first, CharterQuote firstQuote, ClassProfile profile, decimal payoutPercent,
        IReadOnlyList<DestinationAirport> curated, IReadOnlyList<DestinationAirport> randomPool, double maxDistance, bool quick = false, bool mustReturn = false)
    {
        if (quick)
            return AddQuickStops(job, origin, first, firstQuote, profile, payoutPercent, randomPool, maxDistance);

        var options = _options.Itineraries;
        if (options.RoundTripPercent + options.MultiCityPercent <= 0) return null;

        var multiCity = false;
        if (!mustReturn)
        {
            var roll = _random.NextDouble() * 100;
            if (roll >= options.RoundTripPercent + options.MultiCityPercent) return null;
            // Jobs posted further ahead than MaxLeadHours stay one-way.
            if (options.MaxLeadHours > 0 && (job.DepartureWindowStartUtc - job.PostedUtc).TotalHours > options.MaxLeadHours) return null;
            multiCity = roll >= options.RoundTripPercent;
        }

        // The origin is wrapped as a destination so the stop list can hold it like any other stop.
        var home = new DestinationAirport(origin.Icao, origin.Name, origin.Latitude, origin.Longitude, 0d, "", 1d,
            new HashSet<TripType>(), new HashSet<int>(), false, false);
        var stops = new List<DestinationAirport> { home, first };
        if (multiCity)
        {
            // A tour takes between TourLegs bounds inclusive, or 3, legs. Stops are drawn from the
            // last stop, skipping visited ones, and a failed draw ends the tour early.
            var legCount = options.TourLegs is [var fewest, var most] ? _random.Next(fewest, most + 1) : 3;
            var returnsHome = Chance(options.TourReturnHomePercent);
            var month = job.DepartureWindowStartUtc.Month;
            while (stops.Count - 1 < legCount - (returnsHome ? 1 : 0))
            {
                var last = stops[^1];
                var at = new OriginAirport(last.Icao, last.Name, last.Latitude, last.Longitude, null, 0d, null, 1d);
                var skip = stops.Select(s => s.Icao).ToHashSet();
                var next = (Chance(_options.CuratedDestinationPercent) ? PickCurated(at, curated, job.Type, month, maxDistance, skip) : null)
                           ?? PickRandom(at, randomPool, maxDistance, skip);
                if (next is null) break;
                stops.Add(next);
            }
            if (returnsHome)
                stops.Add(home);
        }
        else
            stops.Add(home);

        var legsBooked = new List<ItineraryLeg>();
        var quotes = new List<CharterQuote>();
        var standbyDays = 0;
        // Any leg outside the range limits stops the chain, so the itinerary keeps only the legs
        // before it.
        for (var n = 1; n < stops.Count; n++)
        {
            var prev = stops[n - 1];
            var to = stops[n];
            var nm = GeoMath.DistanceNm(prev.Latitude, prev.Longitude, to.Latitude, to.Longitude);
            if (nm > maxDistance || nm < _options.MinTripDistanceNm) break;

            DateTime start;
            CharterQuote quote;
            if (n == 1)
            {
                start = job.DepartureWindowStartUtc;
                quote = firstQuote;
            }
            else
            {
                var landed = legsBooked[^1].WindowStartUtc.AddHours(legsBooked[^1].BlockHours);
                // Forced returns use StayAway, which keeps the return inside MaxSpanHours; others
                // use Stay.
                double? stay = mustReturn ? StayAway(options, (landed - job.DepartureWindowStartUtc).TotalHours) : Stay(options);
                if (stay is not { } stayHours) break;
                start = RoundUpToQuarter(landed.AddHours(stayHours));

                // A leisure round trip with a long stay that departs Friday to Sunday may, by
                // chance, return at a weekend time given by WorldRhythm instead of after the drawn
                // stay.
                if (!multiCity && !mustReturn && job.Type == TripType.Leisure && stayHours > options.MaxWaitHours
                    && Rhythm is { WeekOn: true } rhythm && options.StayHours is [var shortest, var longest]
                    && WorldRhythm.KindAt(job.DepartureWindowStartUtc, origin.Longitude, origin.Country, rhythm.Week) is DayKind.LastWorkDay or DayKind.FirstWeekendDay or DayKind.LastWeekendDay
                    && Chance(rhythm.Week.WeekendReturnPercent)
                    && WorldRhythm.WeekendReturn(landed, shortest, longest, prev.Longitude, origin.Country, rhythm, _random, HolidaysOf?.Invoke(origin.Country)) is { } weekendBack)
                    start = RoundUpToQuarter(weekendBack);

                if (options.MaxSpanHours > 0 && (start - job.DepartureWindowStartUtc).TotalHours > options.MaxSpanHours) break;

                // Later legs are priced at their own start times with relief crew but no fuel
                // stops; a leg no crew can fly ends the chain.
                var priced = WithCrew(CharterPricing.WithPayout(CharterPricing.Quote(job.MinClass, nm, profile, start, _economy, origin.Country, job.Pax), payoutPercent, _economy), job.MinClass);
                if (priced is null) break;
                quote = priced;
                // Each wait adds its standby days, which Book charges at the first leg's hourly
                // rate.
                standbyDays += Itinerary.WaitedDays(landed, start, options.MaxWaitHours);
            }
            legsBooked.Add(new ItineraryLeg(prev.Icao, to.Icao, start, start.AddHours(_options.DepartureWindowHours), Math.Round(nm), quote.EstimatedBlockHours, quote.Total));
            quotes.Add(quote);
        }

        return Book(job, stops, legsBooked, quotes, standbyDays, firstQuote);
    }

    private CharterQuote? WithCrew(CharterQuote quote, AircraftClass cls)
    {
        var reliefPilots = CharterPricing.ReliefPilotsFor(quote.EstimatedBlockHours, cls, _options.LongHaul.AugmentedCrew);
        if (reliefPilots < 0) return null;
        return reliefPilots == 0 ? quote : CharterPricing.WithAugmentedCrew(quote, reliefPilots, _options.LongHaul.AugmentedCrew, _economy);
    }

    /// <summary>
    /// Writes a multi-leg itinerary into the job and returns the last stop reached. Fewer than two
    /// legs leaves the job untouched and returns null.
    /// </summary>
    private DestinationAirport? Book(Trip job, List<DestinationAirport> stops, List<ItineraryLeg> legsBooked, List<CharterQuote> quotes, int standbyDays, CharterQuote firstQuote)
    {
        if (legsBooked.Count < 2) return null;

        CharterPricing.LongRangeOnLastLeg(quotes, legsBooked);
        Itinerary.Set(job, legsBooked);
        job.DestinationIcao = legsBooked[^1].ToIcao;
        // DistanceNm becomes the longest leg rather than the total; block hours and amounts are
        // sums across legs.
        job.DistanceNm = legsBooked.Max(l => l.DistanceNm);
        job.EstimatedBlockHours = Math.Round(quotes.Sum(q => q.EstimatedBlockHours), 1);
        job.BaseAmount = quotes.Sum(q => q.BaseAmount);
        job.Fees = quotes.Sum(q => q.Fees);
        job.PeakSurcharge = quotes.Sum(q => q.PeakSurcharge);
        job.PeakName = quotes.Select(q => q.PeakName).FirstOrDefault(n => n is not null);
        job.LongRangeSurcharge = quotes.Sum(q => q.LongRangeSurcharge);
        job.AugmentedCrewAmount = quotes.Sum(q => q.AugmentedCrewAmount);
        job.StandbyDays = standbyDays;
        job.StandbyAmount = CharterPricing.Standby(standbyDays, firstQuote.HourlyRate, _economy);
        job.Price = quotes.Sum(q => q.Total) + job.StandbyAmount;

        // The destination runway becomes the shortest known runway among visited stops; stops
        // reporting 0 are skipped.
        var runways = stops.Skip(1).Take(legsBooked.Count)
            .Where(s => s.LongestHardRunwayFt > 0)
            .Select(s => s.LongestHardRunwayFt)
            .ToList();
        if (runways.Count > 0)
            job.DestinationRunwayFt = runways.Min();

        // Example: with three legs booked, stops[3] is the last airport landed at.
        return stops[legsBooked.Count];
    }

    /// <summary>
    /// True only for round trips that are not a homecoming, one-way, event, go-anywhere or
    /// operator-aircraft job.
    /// </summary>
    public static bool QuickDayFits(bool away, bool oneWay, bool toEvent, bool anywhere, bool operatorAircraft)
        => !away && !oneWay && !toEvent && !anywhere && !operatorAircraft;

    private bool QuickStopDraw(AircraftClass c, ClassProfile profile, DateTime departure, DateTime nowUtc)
        => QuickStopEligible(c, profile, departure, nowUtc) && Chance(_options.Itineraries.QuickStops.Percent);

    /// <summary>
    /// Besides the switches and class range, the departure must fall within MaxLeadHours of now and
    /// a quick leg must be at least the minimum trip distance.
    /// </summary>
    private bool QuickStopEligible(AircraftClass c, ClassProfile profile, DateTime departure, DateTime nowUtc)
    {
        var quick = _options.Itineraries.QuickStops;
        return quick.Enabled && quick.Percent > 0 && QuickStopClass(c)
               && (departure - nowUtc).TotalHours <= quick.MaxLeadHours
               && QuickLegNm(profile) >= _options.MinTripDistanceNm;
    }

    /// <summary>
    /// Both class bounds are inclusive.
    /// </summary>
    private bool QuickStopClass(AircraftClass c)
        => c >= ClassProfiles.FromRateKey(_options.Itineraries.QuickStops.FromClass)
           && c <= ClassProfiles.FromRateKey(_options.Itineraries.QuickStops.ToClass);

    /// <summary>
    /// Inverts the block-time estimate. Example: 1.5 h max, 0.3 h taxi/climb, 400 ktas and a factor
    /// of 1.1 give 1.2 × 400 / 1.1 ≈ 436 nm.
    /// </summary>
    private double QuickLegNm(ClassProfile profile)
        => (_options.Itineraries.QuickStops.MaxLegBlockHours - _economy.BlockTime.TaxiClimbAllowanceHours) * profile.CruiseKtas / _economy.BlockTime.DistanceFactor;

    /// <summary>
    /// Builds a same-day chain of short legs with brief ground stops, at least two legs. Later legs
    /// get a narrow departure window, and the whole price carries the quick-stop premium.
    /// </summary>
    private DestinationAirport? AddQuickStops(Trip job, OriginAirport origin, DestinationAirport first, CharterQuote firstQuote, ClassProfile profile, decimal payoutPercent,
        IReadOnlyList<DestinationAirport> randomPool, double maxLegNm)
    {
        var quick = _options.Itineraries.QuickStops;
        var home = new DestinationAirport(origin.Icao, origin.Name, origin.Latitude, origin.Longitude, 0d, "", 1d,
            new HashSet<TripType>(), new HashSet<int>(), false, false);
        var stops = new List<DestinationAirport> { home, first };
        // The lower bound is raised to 2, so a day never has a single leg; without bounds it has 3
        // legs.
        var legCount = quick.Legs is [var fewest, var most] ? _random.Next(Math.Max(2, fewest), Math.Max(2, most) + 1) : 3;
        var returnsHome = Chance(quick.ReturnHomePercent);
        while (stops.Count - 1 < legCount - (returnsHome ? 1 : 0))
        {
            var last = stops[^1];
            var next = PickRandom(new OriginAirport(last.Icao, last.Name, last.Latitude, last.Longitude, null, 0d, null, 1d), randomPool, maxLegNm,
                stops.Select(s => s.Icao).ToHashSet());
            // A remote airport ends the chain instead of becoming a stop.
            if (next is null || next.Remote) break;
            stops.Add(next);
        }
        if (returnsHome)
            stops.Add(home);

        var legsBooked = new List<ItineraryLeg>();
        var quotes = new List<CharterQuote>();
        for (var n = 1; n < stops.Count; n++)
        {
            var prev = stops[n - 1];
            var to = stops[n];
            var nm = GeoMath.DistanceNm(prev.Latitude, prev.Longitude, to.Latitude, to.Longitude);
            if (nm > maxLegNm || nm < _options.MinTripDistanceNm) break;

            DateTime start;
            CharterQuote quote;
            if (n == 1)
            {
                start = job.DepartureWindowStartUtc;
                quote = firstQuote;
            }
            else
            {
                var landed = legsBooked[^1].WindowStartUtc.AddHours(legsBooked[^1].BlockHours);
                // The ground stop is drawn between StopMinutes bounds, or 60 minutes, and the next
                // start is rounded up to a quarter hour.
                var stopMinutes = quick.StopMinutes is [var least, var longest] ? Between(least, longest) : 60d;
                start = RoundUpToQuarter(landed.AddMinutes(stopMinutes));
                quote = CharterPricing.WithPayout(CharterPricing.Quote(job.MinClass, nm, profile, start, _economy, origin.Country, job.Pax), payoutPercent, _economy);
            }
            // Only the first leg keeps the normal departure window; later legs get WindowMinutes,
            // never under one minute.
            var window = n == 1 ? TimeSpan.FromHours(_options.DepartureWindowHours) : TimeSpan.FromMinutes(Math.Max(1d, quick.WindowMinutes));
            legsBooked.Add(new ItineraryLeg(prev.Icao, to.Icao, start, start + window, Math.Round(nm), quote.EstimatedBlockHours, quote.Total));
            quotes.Add(quote);
        }

        // A fixed standby of one day is charged for the day's waiting.
        var end = Book(job, stops, legsBooked, quotes, 1, firstQuote);
        if (end is null) return null;

        job.QuickStops = true;
        // Example: a 10000 price with a 15% premium becomes 11500, rounded to whole units away
        // from zero.
        if (quick.PremiumPercent > 0)
            CharterPricing.PriceAt(job, Math.Round(job.Price * (1m + (decimal)quick.PremiumPercent / 100m), 0, MidpointRounding.AwayFromZero));
        return end;
    }

    /// <summary>
    /// With ShortStayPercent chance, a short stay is drawn; otherwise the regular StayHours bounds
    /// are used, or 24 hours when they are missing.
    /// </summary>
    private double Stay(ItineraryOptions o)
    {
        if (o.ShortStayPercent > 0 && o.ShortStayHours is [var shortMin, var shortMax] && Chance(o.ShortStayPercent))
            return Between(shortMin, shortMax);
        return o.StayHours is [var min, var max] ? Between(min, max) : 24d;
    }

    /// <summary>
    /// Limits the stay so the return starts 15 minutes before MaxSpanHours. Example: StayHours
    /// 24–72, a 48 h span and 3 h spent give 24–44.75. It returns null when no stay fits.
    /// </summary>
    private double? StayAway(ItineraryOptions o, double spentHours)
    {
        var (min, max) = o.StayHours is [var low, var high] ? (low, high) : (24d, 24d);
        if (o.MaxSpanHours > 0)
            max = Math.Min(max, o.MaxSpanHours - spentHours - 0.25);
        return max < min ? null : Between(min, max);
    }

    /// <summary>
    /// Equal demands give a uniform draw. Otherwise the draw is weighted by demand, with a tiny
    /// floor so zero-demand airports remain possible.
    /// </summary>
    private OriginAirport Draw(List<OriginAirport> list)
        => list.Count == 1 || list.All(o => o.Demand == list[0].Demand)
            ? list[_random.Next(list.Count)]
            : PickWeighted(list.Select(o => (o, Math.Max(1e-6, o.Demand))));

    /// <summary>
    /// Keeps curated airports that serve this trip type, are not skipped and are in range, then
    /// weights them by weight × season factor.
    /// </summary>
    private DestinationAirport? PickCurated(OriginAirport origin, IReadOnlyList<DestinationAirport> curated, TripType tripType, int month, double maxDistanceNm, IReadOnlySet<string>? skip = null)
    {
        var weighted = curated
            .Where(d => d.Icao != origin.Icao && d.TripTypes.Contains(tripType) && skip?.Contains(d.Icao) != true && InRange(origin, d, maxDistanceNm))
            .Select(d => (d, d.Weight * SeasonFactor(d, month)))
            .Where(x => x.Item2 > 0)
            .ToList();
        return weighted.Count == 0 ? null : PickWeighted(weighted);
    }

    /// <summary>
    /// Tries up to 200 random probes, which is cheap for large pools, then falls back to a full
    /// scan so a fitting airport is still found. An empty pool returns null.
    /// </summary>
    private DestinationAirport? PickRandom(OriginAirport origin, IReadOnlyList<DestinationAirport> pool, double maxDistanceNm, IReadOnlySet<string>? skip = null)
    {
        bool Fits(DestinationAirport d)
            => d.Icao != origin.Icao && skip?.Contains(d.Icao) != true && InRange(origin, d, maxDistanceNm);

        for (var attempt = 0; attempt < 200 && pool.Count > 0; attempt++)
        {
            var pick = pool[_random.Next(pool.Count)];
            if (Fits(pick)) return pick;
        }
        var fitting = pool.Where(Fits).ToList();
        return fitting.Count == 0 ? null : fitting[_random.Next(fitting.Count)];
    }

    /// <summary>
    /// Tries a fuel-stop haul first when stops are allowed. Otherwise it draws the class's
    /// long-haul chance and picks a curated airport between MinNm and the usable range, preferring
    /// airports that serve the trip type.
    /// </summary>
    private DestinationAirport? LongHaul(OriginAirport origin, IReadOnlyList<DestinationAirport> curated, AircraftClass minClass, TripType tripType, int month, double maxDistanceNm,
        bool allowStops = false, IReadOnlyList<DestinationAirport>? pool = null)
    {
        if (allowStops && FuelStopHaul(origin, curated, pool, minClass, tripType, month) is { } withStops)
            return withStops;

        // Returns null when the class has no long-haul entry, the chance is zero, MinNm exceeds
        // the usable range, or the draw fails.
        if (!_options.LongHaul.Classes.TryGetValue(ClassProfiles.RateKey(minClass), out var haul) || haul.Percent <= 0 ||
            haul.MinNm > maxDistanceNm || !Chance(haul.Percent))
            return null;

        var far = curated.Where(d =>
        {
            if (d.Icao == origin.Icao) return false;
            var nm = GeoMath.DistanceNm(origin.Latitude, origin.Longitude, d.Latitude, d.Longitude);
            return nm >= haul.MinNm && nm <= maxDistanceNm;
        }).ToList();
        var typed = far.Where(d => d.TripTypes.Contains(tripType)).ToList();
        var weighted = (typed.Count > 0 ? typed : far)
            .Select(d => (d, d.Weight * SeasonFactor(d, month)))
            .Where(x => x.Item2 > 0)
            .ToList();
        return weighted.Count == 0 ? null : PickWeighted(weighted);
    }

    /// <summary>
    /// Picks a curated destination beyond nonstop range that a fuel-stop route can reach within
    /// MaxStops. Classes that do not rest at stops must also finish the whole route in one crew
    /// day.
    /// </summary>
    private DestinationAirport? FuelStopHaul(OriginAirport origin, IReadOnlyList<DestinationAirport> curated, IReadOnlyList<DestinationAirport>? pool, AircraftClass minClass, TripType tripType, int month)
    {
        var longHaul = _options.LongHaul;
        if (!longHaul.AllClasses || StopAirports is not { Count: > 0 } ||
            !longHaul.FuelStopClasses.TryGetValue(ClassProfiles.RateKey(minClass), out var haul) ||
            haul.Percent <= 0 || haul.MaxStops <= 0 ||
            !_profiles.TryGetValue(minClass, out var profile) || !Chance(haul.Percent))
            return null;

        var (bandFrom, bandTo) = StopBand(minClass, profile, haul.MaxStops);
        if (bandTo <= bandFrom) return null;

        bool InBand(DestinationAirport d)
        {
            // Remote airports and continent crossings are never fuel-stop destinations.
            if (d.Icao == origin.Icao || d.Remote || CrossesContinent(origin.Icao, d.Icao, minClass)) return false;
            var nm = GeoMath.DistanceNm(origin.Latitude, origin.Longitude, d.Latitude, d.Longitude);
            return nm > bandFrom && nm <= bandTo;
        }

        var banded = curated.Where(InBand).ToList();
        var typed = banded.Where(d => d.TripTypes.Contains(tripType)).ToList();
        var weighted = (typed.Count > 0 ? typed : banded)
            .Select(d => (d, d.Weight * SeasonFactor(d, month)))
            .Where(x => x.Item2 > 0)
            .ToList();

        // With no curated match, up to 300 random pool draws collect as many as 12 distinct
        // in-band airports, each weighted 1.
        if (weighted.Count == 0 && pool is { Count: > 0 })
        {
            for (var draw = 0; draw < 300 && weighted.Count < 12; draw++)
            {
                var candidate = pool[_random.Next(pool.Count)];
                if (InBand(candidate) && weighted.All(w => w.Item1.Icao != candidate.Icao))
                    weighted.Add((candidate, 1d));
            }
        }

        // Up to four candidates are routed; each one that fails is removed before the next pick.
        for (var tries = 0; tries < 4 && weighted.Count > 0; tries++)
        {
            var pick = PickWeighted(weighted);
            var route = RouteFor(origin, pick, minClass, profile);
            if (route is not null && route.Count <= haul.MaxStops &&
                (RestsAtStops(minClass) ||
                 CrewDays(LegsNm(route, GeoMath.DistanceNm(origin.Latitude, origin.Longitude, pick.Latitude, pick.Longitude)),
                     profile.CruiseKtas, CrewDayHours(minClass), _economy.BlockTime) == 1))
                return pick;
            weighted.RemoveAll(w => w.Item1.Icao == pick.Icao);
        }
        return null;
    }

    /// <summary>
    /// Allows at least one stop even when MaxStops is configured as 0, so a homecoming can still
    /// route home.
    /// </summary>
    private bool WithinStops(OriginAirport origin, DestinationAirport d, AircraftClass c)
        => _options.LongHaul.AllClasses
           && StopAirports is { Count: > 0 }
           && !CrossesContinent(origin.Icao, d.Icao, c)
           && _profiles.TryGetValue(c, out var profile)
           && _options.LongHaul.FuelStopClasses.TryGetValue(ClassProfiles.RateKey(c), out var haul)
           && RouteFor(origin, d, c, profile) is { } route
           && route.Count <= Math.Max(1, haul.MaxStops);

    /// <summary>
    /// Distance band for fuel-stop hauls. Example: a 2000 nm range at 80% gives 1600 nonstop; 2
    /// stops with a reach factor of 0.9 give 4320, and a start factor of 1.1 gives 1760. A
    /// non-resting class with a 10 h day, 0.3 h per leg, 450 ktas and a 1.1 factor is capped at 9.1
    /// × 450 / 1.1 ≈ 3723.
    /// </summary>
    private (double From, double To) StopBand(AircraftClass c, ClassProfile profile, int maxStops)
    {
        var nonstop = profile.RangeNm * _options.FuelStops.NonstopRangePercent / 100d;
        var reach = nonstop * (maxStops + 1) * _options.LongHaul.BandReachFactor;
        if (!RestsAtStops(c))
            reach = Math.Min(reach, (CrewDayHours(c) - (maxStops + 1) * _economy.BlockTime.TaxiClimbAllowanceHours) * profile.CruiseKtas / _economy.BlockTime.DistanceFactor);
        return (nonstop * _options.LongHaul.BandStartFactor, reach);
    }

    /// <summary>
    /// Applies only to classes below CrossContinentFromClass; an unknown continent on either side
    /// never blocks.
    /// </summary>
    private bool CrossesContinent(string fromIcao, string toIcao, AircraftClass c)
    {
        if (ContinentOf is null || c >= ClassProfiles.FromRateKey(_options.LongHaul.CrossContinentFromClass)) return false;
        var a = Landmass(ContinentOf(fromIcao));
        if (a is null) return false;
        var b = Landmass(ContinentOf(toIcao));
        if (b is null) return false;
        return a != b;
    }

    /// <summary>
    /// Groups continents into landmasses, so Europe to Asia or Africa is not a crossing while
    /// Europe to the Americas is.
    /// </summary>
    public static string? Landmass(string? continent) => continent?.ToUpperInvariant() switch
    {
        "NA" or "SA" => "Americas",
        "EU" or "AS" or "AF" => "Afro-Eurasia",
        "OC" => "Oceania",
        "AN" => "Antarctica",
        _ => null,
    };

    /// <summary>
    /// Matches class keys case-insensitively; a missing list means no class rests at stops.
    /// </summary>
    private bool RestsAtStops(AircraftClass c)
        => _options.LongHaul.RestStopClasses is { } classes && classes.Contains(ClassProfiles.RateKey(c), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Index 0 holds the single-pilot day and index 1 the two-pilot day; a one-entry array serves
    /// both. Without entries the day is 8 or 10 hours.
    /// </summary>
    private double CrewDayHours(AircraftClass c)
    {
        var hours = _options.LongHaul.CrewDayFlightHours;
        var twoPilots = c >= ClassProfiles.FromRateKey(_options.LongHaul.TwoPilotsFromClass);
        if (hours is not { Length: > 0 })
            return twoPilots ? 10 : 8;
        return hours[Math.Min(twoPilots ? 1 : 0, hours.Length - 1)];
    }

    /// <summary>
    /// Returns null when nonstop range suffices or no stop airports exist, and a null Route when
    /// stops are needed but impossible. RestStops is crew days minus one.
    /// </summary>
    private StopsPlanned? PlanStops(OriginAirport origin, DestinationAirport destination, AircraftClass c, ClassProfile profile, double distance)
    {
        if (StopAirports is not { Count: > 0 } || distance <= profile.RangeNm * _options.FuelStops.NonstopRangePercent / 100d)
            return null;
        if (CrossesContinent(origin.Icao, destination.Icao, c))
            return new StopsPlanned(null, 0);
        var route = RouteFor(origin, destination, c, profile);
        if (route is null)
            return new StopsPlanned(null, 0);
        return new StopsPlanned(route, CrewDays(LegsNm(route, distance), profile.CruiseKtas, CrewDayHours(c), _economy.BlockTime) - 1);
    }

    /// <summary>
    /// An empty route yields the direct distance as its only leg; otherwise each stop's
    /// FromDepartureNm is followed by the last stop's ToDestinationNm.
    /// </summary>
    public static IReadOnlyList<double> LegsNm(IReadOnlyList<FuelStopOffer> route, double distanceNm)
    {
        if (route.Count == 0)
            return [distanceNm];
        return [.. route.Select(s => s.FromDepartureNm), route[^1].ToDestinationNm];
    }

    /// <summary>
    /// Counts crew duty days by filling days leg by leg. A leg that would push the day past its
    /// hours plus one minute starts a new day, unless nothing has been flown yet, so a single long
    /// leg always fits in one day.
    /// </summary>
    public static int CrewDays(IReadOnlyList<double> legsNm, double cruiseKtas, double dayHours, BlockTimeOptions blockTime)
    {
        var days = 1;
        var flown = 0d;
        foreach (var leg in legsNm)
        {
            // Block hours are rounded up to whole minutes; the 1e-9 keeps exact minutes from
            // rounding up. Example: 1600 nm at 400 ktas with a 1.1 factor and 0.3 h gives 4.7 h,
            // and 1500 nm gives 4.43 h; together 9.13 h exceeds an 8 h day, so 2 days.
            var hours = Math.Ceiling((leg / cruiseKtas * blockTime.DistanceFactor + blockTime.TaxiClimbAllowanceHours) * 60d - 1e-9) / 60d;
            if (flown > 0 && flown + hours > dayHours + 1d / 60d)
            {
                days++;
                flown = 0;
            }
            flown += hours;
        }
        return days;
    }

    private IReadOnlyList<FuelStopOffer>? RouteFor(OriginAirport origin, DestinationAirport destination, AircraftClass c, ClassProfile profile)
    {
        // Cached results, including null routes, are returned without searching again.
        if (StopRoutes.TryGetValue((origin.Icao, destination.Icao, c), out var cached))
            return cached;

        var start = new DestinationAirport(origin.Icao, origin.Name, origin.Latitude, origin.Longitude, 0d, "", 1d,
            new HashSet<TripType>(), new HashSet<int>(), false, false);
        var direct = GeoMath.DistanceNm(origin.Latitude, origin.Longitude, destination.Latitude, destination.Longitude);
        // Example: a 3000 nm direct distance and a 15% detour allow 3450 nm, so a stop qualifies
        // when origin→stop→destination is at most 3450 nm.
        var detour = direct * (1d + _options.FuelStops.MaxDetourPercent / 100d);
        var candidates = StopAirports!
            .Where(a => GeoMath.DistanceNm(origin.Latitude, origin.Longitude, a.Latitude, a.Longitude)
                        + GeoMath.DistanceNm(a.Latitude, a.Longitude, destination.Latitude, destination.Longitude) <= detour)
            .ToList();
        // The route search gets a generic type carrying only the class and its profile range.
        var type = new AircraftType
        {
            Class = c,
            JetCardName = ClassProfiles.RateKey(c),
            Icao = ClassProfiles.RateKey(c),
            ReferenceModel = "",
            InProduction = "",
            SourceType = "",
            Sources = "",
            Notes = "",
            RangeNm = profile.RangeNm,
        };
        var route = FuelStops.Route(start, destination, candidates, type, MinRunway(c), _options.FuelStops, _options.LongHaul.RouteSearches);
        // When it grows past RouteCacheSize, the cache is emptied wholesale rather than trimmed.
        if (StopRoutes.Count > _options.LongHaul.RouteCacheSize)
            StopRoutes.Clear();
        StopRoutes[(origin.Icao, destination.Icao, c)] = route;
        return route;
    }

    /// <summary>
    /// Both bounds are inclusive: at least MinTripDistanceNm and at most the given limit.
    /// </summary>
    private bool InRange(OriginAirport o, DestinationAirport d, double maxDistanceNm)
    {
        var nm = GeoMath.DistanceNm(o.Latitude, o.Longitude, d.Latitude, d.Longitude);
        return nm >= _options.MinTripDistanceNm && nm <= maxDistanceNm;
    }

    /// <summary>
    /// Airports without season months weigh the same all year.
    /// </summary>
    private double SeasonFactor(DestinationAirport d, int month)
    {
        if (d.SeasonMonths.Count == 0) return 1d;
        return d.SeasonMonths.Contains(month) ? _options.InSeasonWeightFactor : _options.OffSeasonWeightFactor;
    }

    /// <summary>
    /// Uses the untilted lead-time shares.
    /// </summary>
    private DateTime PickDeparture(DateTime nowUtc, DepartureKind? kind = null, OriginAirport? origin = null)
        => DrawIn(PickBand(1d), nowUtc, kind, origin);

    /// <summary>
    /// Four lead-time bands, weighted by shares tilted by the lead factor. Same-day runs from
    /// expiry + 1 hours to at least 12 and is urgent. Next-day is 12–36 h, the week band runs to
    /// WeekMaxDays (or 7) days, and later runs from 192 h to LaterMaxDays.
    /// </summary>
    private (double From, double To, bool Urgent) PickBand(double leadFactor = 1d)
    {
        var shares = _options.LeadTimePercent;
        var (sameDay, nextDay, week, later) = ClientHabits.Tilt(shares.SameDay, shares.NextDay, shares.Week, shares.Later, leadFactor);
        var soonest = _options.ExpiryBeforeDepartureHours + 1d;
        return PickWeighted<(double From, double To, bool Urgent)>(
        [
            ((soonest, Math.Max(soonest + 1d, 12d), true), sameDay),
            ((12d, 36d, false), nextDay),
            ((36d, Math.Max(37d, (_options.WeekMaxDays > 0 ? _options.WeekMaxDays : 7d) * 24d), false), week),
            ((192d, _options.LaterMaxDays * 24, false), later),
        ]);
    }

    /// <summary>
    /// The rhythm is used only with a kind, an origin and the weekly rhythm on. Urgent bands bypass
    /// it with UrgentPercent chance, and always at 100. Without a rhythm pick, the time is uniform
    /// within the band; both results are rounded up to a quarter hour.
    /// </summary>
    private DateTime DrawIn((double From, double To, bool Urgent) band, DateTime nowUtc, DepartureKind? kind = null, OriginAirport? origin = null)
    {
        if (kind is { } k && origin is not null && Rhythm is { WeekOn: true } rhythm
            && (!band.Urgent || (rhythm.Week.UrgentPercent < 100 && _random.NextDouble() * 100 >= rhythm.Week.UrgentPercent))
            && WorldRhythm.PickDeparture(nowUtc.AddHours(band.From), nowUtc.AddHours(band.To), origin.Longitude, origin.Country, k, rhythm, _random,
                HolidaysOf?.Invoke(origin.Country)) is { } picked)
            return RoundUpToQuarter(picked);
        return RoundUpToQuarter(nowUtc.AddHours(Between(band.From, band.To)));
    }

    /// <summary>
    /// Draws z from a standard normal. Above PremiumAboveSigma the offer is premium: for example a
    /// threshold of 2, a minimum of 150, 25 per sigma and a maximum of 200 give 170 for z = 2.8.
    /// Otherwise the percent is 100 + shift + z × StdDevPercent × spread, clamped to the regular
    /// bounds.
    /// </summary>
    private (decimal Percent, bool Premium) PickPayout(double shift = 0d, double spread = 1d)
    {
        var curve = _options.PayoutCurve;
        var z = NextGaussian();
        // The premium check uses the raw draw, so a client's money shift does not change how often
        // premium appears.
        if (curve.PremiumAboveSigma > 0 && z > curve.PremiumAboveSigma)
            return ((decimal)Math.Round(Math.Min(curve.PremiumMaxPercent, curve.PremiumMinPercent + (z - curve.PremiumAboveSigma) * curve.PremiumPercentPerSigma)), true);
        if (curve.StdDevPercent <= 0 && shift == 0)
            return (100m, false);
        return ((decimal)Math.Round(Math.Clamp(100d + shift + z * curve.StdDevPercent * spread, curve.RegularMinPercent, curve.RegularMaxPercent)), false);
    }

    /// <summary>
    /// Premium offers leave within the PremiumNoticeHours bounds; without two bounds they use an
    /// ordinary departure.
    /// </summary>
    private DateTime PickPremiumDeparture(DateTime nowUtc)
        => _options.PayoutCurve.PremiumNoticeHours is [var soonest, var latest]
            ? RoundUpToQuarter(nowUtc.AddHours(Between(soonest, latest)))
            : PickDeparture(nowUtc);

    /// <summary>
    /// Box–Muller transform; 1 − NextDouble lies in (0, 1], so the logarithm never sees zero.
    /// </summary>
    private double NextGaussian()
    {
        var u1 = 1d - _random.NextDouble();
        var u2 = _random.NextDouble();
        return Math.Sqrt(-2d * Math.Log(u1)) * Math.Cos(2d * Math.PI * u2);
    }

    private static DateTime RoundDownToQuarter(DateTime t) => TimeRounding.Down(t, TimeRounding.Quarter);

    private static DateTime RoundUpToQuarter(DateTime t) => TimeRounding.Up(t, TimeRounding.Quarter);

    /// <summary>
    /// Weight n−1 belongs to a party of n. The top is capped by both the class cap and the number
    /// of weights; for example a cap of 6 with 4 weights draws 1 to 4.
    /// </summary>
    private int PickPax(int groupCap)
    {
        var top = Math.Max(1, Math.Min(groupCap, _options.PaxWeights.Count));
        return PickWeighted(Enumerable.Range(1, top).Select(n => (n, _options.PaxWeights[n - 1])));
    }

    /// <summary>
    /// Only executive and sports clients get a company; leisure and other trips become a family
    /// half of the time.
    /// </summary>
    private (string Name, string? Company, ClientGroup Group) MakeClient(TripType type, string homeIcao = "")
    {
        var pool = _names.PoolFor(homeIcao, _random, _options.Clients.ForeignNamePercent);
        var first = Pick(pool.First);
        var last = Pick(pool.Last);
        var company = Pick(_names.CompanyPrefixes) + " " + Pick(_names.CompanySuffixes);
        return type switch
        {
            TripType.Executive => (first + " " + last, company, ClientGroup.Corporate),
            TripType.Sports => (first + " " + last, company, ClientGroup.Sports),
            TripType.Medical => (first + " " + last, null, ClientGroup.Medical),
            _ => (Chance(50d) ? "The " + last + " family" : first + " " + last, null, ClientGroup.Vip),
        };
    }

    private string PickSoftRequirements(TripType type, AircraftClass minClass, bool working)
        => PickRequests(type, minClass, working, Cabin, _random);

    /// <summary>
    /// Draws generic requests, then lets the client's preferences keep, drop or add to them. Meal
    /// requests are barred when no galley fits the class, and Wi-Fi is barred on working flights.
    /// </summary>
    private string KeptRequests(Client c, PreferenceOptions o, TripType type, AircraftClass minClass, bool working)
    {
        var drawn = PickSoftRequirements(type, minClass, working).Split("; ", StringSplitOptions.RemoveEmptyEntries);
        var cabin = Cabin;
        var galley = cabin is not { Enabled: true } || CabinRules.CanHaveGalley(minClass, cabin);
        return string.Join("; ", ClientPreferences.Requests(c, o, drawn,
            r => (galley || r is not ("Hot meal on board" or "Full catering")) && (!working || r != "Wi-Fi"),
            _random, ClientPreferences.LeanFor(c, o, Traits, Money)));
    }

    /// <summary>
    /// Without cabin rules, 0–2 requests are drawn from the pool, Wi-Fi included. With cabin rules,
    /// Wi-Fi and galley-dependent meals are filtered and Executive cabin is added for leisure
    /// layouts. Up to MaxRequestsDrawn are shuffled in, then Wi-Fi is put first with its per-class
    /// chance unless the flight is working.
    /// </summary>
    public static string PickRequests(TripType type, AircraftClass minClass, bool working, CabinOptions? cabinOptions, Random random)
    {
        // Every trip type that reaches this point must have an entry in SoftRequirementPool, or
        // the indexer throws.
        var pool = SoftRequirementPool[type];
        if (cabinOptions is not { Enabled: true } cabin)
        {
            var count = random.Next(0, 3);
            return string.Join("; ", pool.OrderBy(_ => random.Next()).Take(count));
        }

        var galley = CabinRules.CanHaveGalley(minClass, cabin);
        var allowed = pool
            .Where(r => r != "Wi-Fi" && (galley || r is not ("Hot meal on board" or "Full catering")))
            .ToList();
        if (type == TripType.Leisure && CabinRules.CanHaveLayout(minClass, cabin))
            allowed.Add("Executive cabin");
        var picked = allowed.OrderBy(_ => random.Next()).Take(random.Next(0, cabin.MaxRequestsDrawn + 1)).ToList();
        if (!working && random.NextDouble() * 100 < cabin.Wifi.AskPercentByClass.GetValueOrDefault(ClassProfiles.RateKey(minClass)))
            picked.Insert(0, "Wi-Fi");
        return string.Join("; ", picked);
    }

    /// <summary>
    /// Runs only for itinerary jobs with cabin rules and an airport lookup. It adds a customs
    /// request when any leg crosses a border and sets working-flight Wi-Fi coverage to the weakest
    /// leg, counting an unknown airport as 0.
    /// </summary>
    private void FinishRequests(Trip job, bool itinerary)
    {
        if (!itinerary || Cabin is not { Enabled: true } cabin || AirportOf is not { } airportOf) return;

        var legs = Itinerary.Of(job)
            .Select(l => (From: airportOf(l.FromIcao), To: airportOf(l.ToIcao)))
            .ToList();
        if (legs.Any(l => CabinRules.CrossesBorder(l.From?.Region, l.To?.Region, cabin)))
            job.SoftRequirements = job.SoftRequirements.Length == 0 ? "Customs at the FBO" : job.SoftRequirements + "; Customs at the FBO";
        if (job.IsWorkingFlight)
            job.WifiCoveredPercent = legs
                .Select(l => l.From is not null && l.To is not null
                    ? CabinRules.CoveredPercent(l.From.Latitude, l.From.Longitude, l.To.Latitude, l.To.Longitude, cabin.Wifi)
                    : 0d)
                .DefaultIfEmpty(0d)
                .Min();
    }

    /// <summary>
    /// Uniform in [minHours, maxHours); used for minutes as well as hours.
    /// </summary>
    private double Between(double minHours, double maxHours)
        => minHours + _random.NextDouble() * (maxHours - minHours);

    /// <summary>
    /// A percent of 0 or below never succeeds and one of 100 or above always does.
    /// </summary>
    private bool Chance(double percent)
        => _random.NextDouble() * 100 < percent;

    private T Pick<T>(IReadOnlyList<T> items)
        => items[_random.Next(items.Count)];

    /// <summary>
    /// Drops items weighing zero or less and throws when none remain. Example: weights 1 and 3 with
    /// a roll of 2.5 leave 1.5 after the first and −1.5 after the second, so the second item is
    /// picked. The final return catches floating-point residue.
    /// </summary>
    private T PickWeighted<T>(IEnumerable<(T Item, double Weight)> items)
    {
        var live = items.Where(x => x.Weight > 0).ToList();
        if (live.Count == 0)
            throw new InvalidOperationException("Nothing to pick from (all weights are zero).");
        var roll = _random.NextDouble() * live.Sum(x => x.Weight);
        foreach (var (item, weight) in live)
        {
            roll -= weight;
            if (roll < 0) return item;
        }
        return live[^1].Item;
    }

    /// <summary>
    /// Request pools per trip type; PickRequests and KeptRequests match some of these strings
    /// exactly, so renaming one changes their filtering.
    /// </summary>
    private static readonly Dictionary<TripType, string[]> SoftRequirementPool = new()
    {
        [TripType.Executive] = ["Wi-Fi", "Light catering", "Quiet cabin for calls", "Ground transport at arrival", "Stand-up cabin"],
        [TripType.Leisure] = ["Full catering", "Champagne on board", "Extra baggage", "Pet on board", "Stand-up cabin"],
        [TripType.Sports] = ["Hot meal on board", "Extra baggage", "Wi-Fi"],
        [TripType.Medical] = ["Medical escort on board", "Car to the clinic at arrival", "Light catering"],
    };

    /// <summary>
    /// A null Route means stops were needed but none were found; RestStops counts the extra crew
    /// days.
    /// </summary>
    private sealed record StopsPlanned(IReadOnlyList<FuelStopOffer>? Route, int RestStops);
}
