/*
 * Runs the trip side of the game against the save database: it reads active and finished trips,
 * and routes accepting, crew accepting and booking into one shared core. It delivers client
 * replies that have fallen due and applies party-size changes, checking seats when the party
 * grows. It also settles, diverts, cancels and clears crew trips, adds fuel stops, and reprices
 * trips under travel agreements. The methods that take a SaveDbContext only change tracked
 * entities, so the caller must save them. DecideCrewAsync opens its own context, holds the game
 * lock and saves for itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Cabin;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Happenings;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Crew;
using BelveRo.Core.Fleet;
using BelveRo.Core.Management;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Only the two context factories, the economy and charter options, the clock and the logger
    /// are required; every other dependency may be null. The rolls and the game lock fall back to
    /// fresh instances when none is supplied.
    /// </summary>
    public TripService(IDbContextFactory<SaveDbContext> saveFactory, IDbContextFactory<WorldDbContext> worldFactory, EconomyOptions economy, CharterOptions charters, TimeProvider time, ILogger<TripService> logger, PilotService? pilot = null, BelveRo.Core.Fleet.FleetOptions? fleet = null, MaintenanceOptions? maintenance = null, ReputationOptions? reputation = null, IMetarHistory? metars = null, WeatherWaiverOptions? waivers = null, CharterBoardService? board = null, BelveRo.Core.Crew.CrewOptions? crew = null, GameLock? game = null, AircraftPricingService? aircraftPricing = null, FuelService? fuel = null, MarketEventLog? marketEvents = null, CharterDataFiles? files = null, CabinService? cabin = null, BelveRo.Core.Cabin.CabinOptions? cabinOptions = null, BelveRo.Core.Contracts.ContractOptions? contracts = null, BelveRo.Core.Operators.OperatorOptions? operatorBooks = null, EventCrowdService? crowds = null, EventSlotService? slots = null, FboArrivals? arrivals = null, BelveRo.Core.Happenings.HappeningOptions? happenings = null, IServiceProvider? services = null, BelveRo.Core.Clients.ClientLifeOptions? clientLife = null, CompanyNewsLog? companyNews = null, BelveRo.Core.Clients.ClientTraitOptions? clientTraits = null, BelveRo.Core.Clients.ClientMemoryOptions? clientMemory = null, ClientStoryService? clientStories = null, BelveRo.Core.Clients.ClientHabitsOptions? clientHabits = null, BelveRo.Core.Clients.ClientLivesOptions? clientLives = null, BelveRo.Core.Weather.DisruptionOptions? disruptions = null, BelveRo.Core.Clients.ClientMoneyOptions? clientMoney = null, BelveRo.Core.Clients.AccountsOptions? accounts = null, MarketTotals? marketTotals = null, Newswire? newswire = null, BelveRo.Core.Clients.ClientCancelOptions? clientCancels = null, BelveRo.Core.Trips.LuggageOptions? luggage = null, BelveRo.Core.Clients.ClientContactsOptions? contacts = null, OutcomeRolls? rolls = null, OperatorRelationStore? standings = null, JetCardService? jetCards = null, BelveRo.Core.Clients.FirmLifeOptions? firmLife = null, BelveRo.Core.Operators.PassOnOptions? passOn = null, BelveRo.Core.Management.ManagementOptions? management = null, ManagementService? managedAircraft = null)
    {
        _saves = saveFactory;
        _world = worldFactory;
        _money = economy;
        _charter = charters;
        _time = time;
        _log = logger;
        _pilots = pilot;
        _fleet = fleet;
        _maintenance = maintenance;
        _reputation = reputation;
        _history = metars;
        _waiver = waivers;
        _boardTime = board;
        _crewTime = crew;
        _aircraftPricing = aircraftPricing;
        _fuel = fuel;
        _marketLog = marketEvents;
        _files = files;
        _cabins = cabin;
        _cabinRules = cabinOptions;
        _contractRules = contracts;
        _operators = operatorBooks;
        _crowds = crowds;
        _slots = slots;
        _crew = arrivals;
        _happenings = happenings;
        _services = services;
        _clientLife = clientLife;
        _news = companyNews;
        _traitRules = clientTraits;
        _memoryRules = clientMemory;
        _story = clientStories;
        _habitRules = clientHabits;
        _lifeRules = clientLives;
        _disruptionRules = disruptions;
        _moneyRules = clientMoney;
        _accountRules = accounts;
        _market = marketTotals;
        _wire = newswire;
        _cancelRules = clientCancels;
        _luggageRules = luggage;
        _contacts = contacts;
        _relations = standings;
        _jetCard = jetCards;
        _firmRules = firmLife;
        _passOnRules = passOn;
        _managementRules = management;
        _management = managedAircraft;
        _rolls = rolls ?? new OutcomeRolls();
        _game = game ?? new GameLock();
        _random = new Random();
    }

    /// <summary>
    /// Looked up from the service provider on every access, and null when there is no provider or
    /// nothing is registered for it.
    /// </summary>
    private IPlayerFlightSource? LiveFlights => _services?.GetService(typeof(IPlayerFlightSource)) as IPlayerFlightSource;

    /// <summary>The client-letter vocabulary, read from its file the first time it is needed.</summary>
    private MotiveTemplates Templates()
    {
        var path = _files?.TripMotivesJson;
        // Once templates are cached, the cached value is returned. When there is no path or no
        // file, nothing is cached and the file is checked again on the next call. A parse failure
        // caches the empty set, so a broken file is not read again.
        if (_templates is null && path is not null && File.Exists(path))
            try
            {
                return _templates = MotiveTemplates.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Trip motive templates failed to load");
                return _templates = MotiveTemplates.Empty;
            }
        return _templates;
    }

    public async Task<Trip?> GetActiveTripAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // The trip is untracked, so changes made to it by callers are not saved through this
        // context.
        return await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<Trip>> RecentTripsAsync(int count, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Only finished trips are returned, newest update first. The count is clamped, so 0 asks
        // for 1 and 500 asks for 100.
        return await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Completed || t.Status == TripStatus.Cancelled || t.Status == TripStatus.Voided)
            .OrderByDescending(t => t.UpdatedUtc)
            .Take(Math.Clamp(count, 1, 100))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Plain accepting, crew accepting with a CrewTake, and booking with book set all run through
    /// AcceptCoreAsync.
    /// </summary>
    public Task<AcceptResult> AcceptAsync(Guid tripId, CancellationToken ct = default) => AcceptCoreAsync(tripId, null, ct);
    internal Task<AcceptResult> AcceptForCrewAsync(Guid tripId, CrewTake take, CancellationToken ct = default) => AcceptCoreAsync(tripId, take, ct);

    public Task<AcceptResult> BookAsync(Guid tripId, CancellationToken ct = default) => AcceptCoreAsync(tripId, null, ct, book: true);

    /// <summary>
    /// Picks the confirmation contacts that have no reply yet and whose reply time has passed. It
    /// writes their reply text and can change the trip's party size, but saves nothing. Each
    /// returned line is the reply, followed by the route when the trip was found.
    /// </summary>
    private async Task<IReadOnlyList<string>> DeliverRepliesAsync(SaveDbContext db, CancellationToken ct)
    {
        var news = new List<string>();
        var now = Now;
        var due = await db.ClientContacts
            .Where(c => c.Kind == "confirm" && c.Reply == null && c.ReplyUtc != null && c.ReplyUtc <= now)
            .ToListAsync(ct);
        foreach (var c in due)
        {
            var sheet = Sheet(c);
            var trip = c.TripId is Guid id
                ? await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == id, ct)
                : null;
            // A contact without a reply kind gets the "all-set" reply.
            c.Reply = Confirmations.ReplyWords(c.Id, c.ToName, c.ReplyKind ?? "all-set", sheet?.Wish, sheet?.PartyChange);
            c.UpdatedUtc = now;
            // A subchartered trip never takes the party change: the operator's plan stands and Pax
            // is left as it is.
            if (c.ReplyKind == "party" && sheet?.PartyChange is not null && trip?.SubcharterId is not null)
                c.Reply += $" An operator flies it for you now, on its own plan: they'll fly {trip.Pax} as booked.";
            else if (c.ReplyKind == "party" && sheet?.PartyChange is int change && trip is not null
                && !Confirmations.UnderWay(trip)
                && trip.Status is TripStatus.Booked
                && trip.Pax + change >= 1)
            {
                // Only a growing party is checked against seats; a shrinking one is applied
                // without looking at an aircraft. If the forecast gives no aircraft type, the seat
                // count is null and the growth is applied unchecked. With 6 seats, Pax 5 and a
                // change of +2, the new party would be 7, which is more than 6, so the trip stays
                // at 5.
                var jet = change > 0 ? await ForecastAircraftAsync(db, trip, new ForecastPass(), ct) : null;
                int? seats = jet?.Type is not null ? BelveRo.Core.Cabin.CabinRules.Seats(jet, _cabinRules) : null;
                if (seats is int s && trip.Pax + change > s)
                    c.Reply += $" There's no seat for one more on {jet!.Registration} ({s} seats): they'll fly {trip.Pax} as booked.";
                else
                {
                    trip.Pax += change;
                    c.Reply += $" The party is {trip.Pax} now: plan the payload for it.";
                }
            }
            // The route is appended in parentheses only when the contact's trip was found.
            news.Add(c.Reply + (trip is null ? "" : " (" + Itinerary.Route(trip, " → ") + ")"));
        }
        return news;
    }

    /// <summary>
    /// Records the settlement through the BookAsync overload with its final flag false, and leaves
    /// saving to the caller.
    /// </summary>
    internal async Task SettleCrewAsync(SaveDbContext db, Trip trip, TripSettlement settlement, CancellationToken ct)
    {
        await SettleAsync(db, trip, settlement, null, false, null, ct);
        _log.LogInformation("Crew trip {Route}: {Note}", Itinerary.Route(trip, " → "), settlement.Note);
    }

    /// <summary>
    /// Runs under the game lock with its own context and saves before returning. A null settlement
    /// means the trip continues to its destination.
    /// </summary>
    internal async Task<TripSettlement?> DecideCrewAsync(Guid tripId, DiversionChoice choice, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using var db = await _saves.CreateDbContextAsync(ct);
            var trip = await CrewTripQuery(db, tripId).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("No such crew trip.");
            // The leg IDs are captured before TripRules.Decide, so that InsertNewLegs can pick out
            // the legs the decision adds. Those legs are numbered before they are inserted.
            var known = trip.Legs.Select(l => l.Id).ToHashSet();
            var settlement = TripRules.Decide(trip, choice, _money);
            AssignFlightNumbers(trip);
            InsertNewLegs(db, trip, known);
            if (settlement is not null)
                await SettleAsync(db, trip, settlement, null, false, null, ct);
            await db.SaveChangesAsync(ct);
            _log.LogInformation("Crew trip {Route}: after the diversion, {Choice}: {Note}",
                Itinerary.Route(trip, " → "), choice, settlement?.Note ?? "continue to the destination");
            return settlement;
        }
    }

    /// <summary>
    /// The cancellation terms are worked out at the current time with the economy options, then
    /// booked; nothing is saved here.
    /// </summary>
    internal async Task<TripSettlement> CancelCrewAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        var settlement = TripRules.Cancel(trip, Now, _money);
        await SettleAsync(db, trip, settlement, null, false, null, ct);
        _log.LogInformation("Crew trip {Route} cancelled: {Note}", Itinerary.Route(trip, " → "), settlement.Note);
        return settlement;
    }

    /// <summary>
    /// Zeroes revenue and penalty and marks the trip Declined. A subcharter is released first. Only
    /// Scheduled and Planned legs are cancelled, so legs in any other status keep it. Unlike the
    /// other crew helpers, this passes true as the final BookAsync flag.
    /// </summary>
    internal async Task<TripSettlement> ClearAsync(SaveDbContext db, Trip trip, string note, CancellationToken ct)
    {
        var settlement = new TripSettlement(TripOutcome.None, 0m, 0m, note);
        if (trip.SubcharterId is not null)
            await SubcharterService.ReleaseForCancelAsync(db, trip, null, Now, _money.Penalties,
                _operators ?? new BelveRo.Core.Operators.OperatorOptions(), true, ct);
        trip.Outcome = TripOutcome.None;
        trip.Revenue = 0m;
        trip.PenaltyAmount = 0m;
        trip.OutcomeNote = note;
        trip.Status = TripStatus.Cancelled;
        foreach (var leg in trip.Legs.Where(l => l.Status is LegStatus.Pending))
            leg.Status = LegStatus.Voided;
        await SettleAsync(db, trip, settlement, null, true, null, ct);
        return settlement;
    }

    internal void NumberLegs(Trip trip) => AssignFlightNumbers(trip);

    /// <summary>
    /// Returns the configured fuel-stop options unchanged unless a positive maximum hop is given,
    /// the type has a positive range, and its nonstop distance is known and longer than the hop. In
    /// that case the nonstop percentage is taken from the hop, so a 1500 nm hop on a 3000 nm type
    /// gives 50%.
    /// </summary>
    private FuelStopOptions Reach(AircraftType type, double? maxHopNm)
    {
        var stops = _charter.FuelStops;
        if (maxHopNm is not > 0d || type.RangeNm is not > 0d
            || BelveRo.Core.Trips.FuelStops.NonstopNm(type, stops) is not double nonstop
            || nonstop <= maxHopNm)
            return stops;
        return new FuelStopOptions
        {
            NonstopRangePercent = maxHopNm.Value / type.RangeNm.Value * 100d,
            MaxDetourPercent = stops.MaxDetourPercent,
            MaxOffered = stops.MaxOffered,
        };
    }

    /// <summary>
    /// An empty map changes nothing, and leg IDs not found on the trip are skipped. Nothing is
    /// saved here.
    /// </summary>
    internal void AddCrewFuelStops(SaveDbContext db, Trip trip, IReadOnlyDictionary<Guid, IReadOnlyList<string>> stops)
    {
        if (stops.Count == 0)
            return;
        var known = trip.Legs.Select(l => l.Id).ToHashSet();
        foreach (var (legId, icaos) in stops)
        {
            var leg = trip.Legs.FirstOrDefault(l => l.Id == legId);
            if (leg is null)
                continue;
            // A planned leg that has not blocked out goes back to Scheduled and loses its
            // flight-plan fields, because the stop changes its route.
            if (leg.Status == LegStatus.Pending && leg.BlockOutUtc is null)
            {
                leg.Status = LegStatus.Pending;
                leg.OfpGeneratedUtc = null;
                leg.OfpAlternateIcao = null;
                leg.OfpPlannedRampFuelLb = null;
                leg.OfpPlannedBlockMinutes = null;
                leg.OfpRoute = null;
                leg.OfpDetailsJson = null;
            }
            // Each stop is added after the leg returned for the previous one, so the stops keep
            // the order of the list.
            var after = leg;
            foreach (var icao in icaos)
                after = TripRules.AddFuelStop(trip, after, icao);
        }
        AssignFlightNumbers(trip);
        InsertNewLegs(db, trip, known);
    }

    /// <summary>
    /// Returns false when the trip has no agreement ID, or when the agreement is missing, not
    /// Active, or belongs to another company. The "Company" query filter is bypassed for the
    /// lookup, and the company is then checked by hand. A jet-card call keeps its price but still
    /// returns true.
    /// </summary>
    internal static async Task<bool> AgreedRateAsync(SaveDbContext db, Trip trip, Guid companyId, CancellationToken ct)
    {
        if (trip.AgreementId is not Guid id)
            return false;
        var agreement = await db.TravelAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (agreement is null || agreement.Status != AgreementStatus.Active || agreement.CompanyId != companyId)
            return false;
        if (trip.IsJetCardCall)
            return true;
        // An unset market price is seeded from the current price, so later repricing starts from
        // that same base. The agreement percentage is then applied to it.
        if (trip.MarketPrice <= 0m)
            trip.MarketPrice = trip.Price;
        CharterPricing.PriceAt(trip, Agreements.AtPercent(trip.MarketPrice, agreement.Percent));
        return true;
    }
}
