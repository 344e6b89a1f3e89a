/*
 * Manages card plays for clients whose business card the company holds. Every method reads the
 * save through a fresh context. ListAsync builds the play rows for one client, and ReadyAsync
 * picks out the clients with at least one unblocked row. PlayAsync runs one play under the game
 * lock in a fixed order: the CardPlays backstop, the kind-specific checks, the roll, marking the
 * play, applying a yes, one save, then a company-news line. Offers are built from upcoming events
 * at usable airports, with the surroundings gathered once by OfferWorldAsync and shared. The team
 * roster is read from file once and kept in a field.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.JetCards;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Card plays: an asked-for trip of theirs, an asked-for introduction or an asked-for vouch.
/// Every play is gated by the backstops first then rolled on the odds, and every outcome lands in the
/// company news.</summary>
public sealed class CardPlayService : ICardPlayService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly TimeProvider _time;
    private readonly ILogger<CardPlayService> _logger;
    /// <summary>
    /// The nullable collaborators declared from here on are optional. Where one is null, the code
    /// that needs it is skipped or falls back. For example, offers need the events store, board,
    /// charter options and event options.
    /// </summary>
    private readonly CharterOptions? _charters;
    private readonly EconomyOptions? _economy;
    private readonly EventOptions? _eventOptions;
    private readonly CharterDataFiles? _files;
    private readonly CharterBoardService? _board;
    private readonly EventStore? _events;
    /// <summary>
    /// PlayAsync holds this lock for its whole run, database save included.
    /// </summary>
    private readonly GameLock _game;
    /// <summary>
    /// Supplies the random source that CardPlays.SaysYes rolls against.
    /// </summary>
    private readonly OutcomeRolls _rolls;
    private readonly CardPlaysOptions _o;
    private readonly ClientLifeOptions? _clientLife;
    private readonly CompanyNewsLog? _companyNews;
    private readonly MarketTotals? _marketTotals;
    private readonly JetCardService? _jetCards;
    private readonly ManagementService? _managedAircraft;
    /// <summary>
    /// Filled on the first Teams() call and kept for the service's lifetime; an empty list is kept
    /// too when no roster file exists.
    /// </summary>
    private IReadOnlyList<Team>? _teams;

    public CardPlayService(IDbContextFactory<SaveDbContext> saveFactory, TimeProvider time, ILogger<CardPlayService> logger,
        CardPlaysOptions? options = null, CharterOptions? charters = null, EconomyOptions? economy = null,
        EventOptions? eventOptions = null, CharterDataFiles? files = null, CharterBoardService? board = null, EventStore? events = null,
        ClientLifeOptions? clientLife = null, GameLock? game = null, CompanyNewsLog? companyNews = null, MarketTotals? marketTotals = null, OutcomeRolls? rolls = null,
        JetCardService? jetCards = null, ManagementService? managedAircraft = null)
    {
        _saveFactory = saveFactory; _time = time; _logger = logger; _charters = charters; _economy = economy; _eventOptions = eventOptions;
        _files = files; _board = board; _events = events; _clientLife = clientLife; _companyNews = companyNews;
        _marketTotals = marketTotals; _jetCards = jetCards; _managedAircraft = managedAircraft;
        // Lock, rolls and play options fall back to fresh defaults, so these three are never null.
        _game = game ?? new GameLock(); _rolls = rolls ?? new OutcomeRolls(); _o = options ?? new CardPlaysOptions();
    }

    /// <summary>
    /// Each method reads this once into a local, so all checks in one call use the same instant.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>Every play against this client, card by card.</summary>
    public async Task<IReadOnlyList<CardPlayRow>> ListAsync(Guid clientId, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // SingleAsync throws unless the save holds exactly one company.
        Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
        ClientRelation? r = await db.ClientRelations.AsNoTracking().FirstOrDefaultAsync(x => x.ClientId == clientId && x.CompanyId == company.Id, ct);
        // Disabled plays or no collected card give an empty list, not an error; dormancy is not
        // checked here, only in ReadyAsync.
        if (!_o.Enabled || r?.CardCollectedUtc is null)
        {
            return Array.Empty<CardPlayRow>();
        }
        Client? c = await db.Clients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == clientId, ct);
        if (c is null)
        {
            return Array.Empty<CardPlayRow>();
        }
        DateTime now = Now;
        OfferWorld world = await OfferWorldAsync(db, ct);
        // Rows come in a fixed order: the offer row, then the introduction row, then one or more
        // vouch rows.
        List<CardPlayRow> rows = [await OfferRowAsync(db, c, r, world, company.Id, now, ct), IntroductionRow(c, r, now)];
        rows.AddRange(await VouchRowsAsync(db, c, r, company.Id, now, ct));
        return rows;
    }

    /// <summary>Which clients have a play ready right now: a card held, not dormant, and at least one
    /// row that nothing blocks.</summary>
    public async Task<IReadOnlyList<Guid>> ReadyAsync(CancellationToken ct = default)
    {
        if (!_o.Enabled)
        {
            return Array.Empty<Guid>();
        }
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // Only non-dormant relations with a collected card are considered.
        List<ClientRelation> cards = await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && r.CardCollectedUtc != null && !r.IsDormant).ToListAsync(ct);
        if (cards.Count == 0)
        {
            return Array.Empty<Guid>();
        }
        List<Guid> ids = cards.Select(r => r.ClientId).ToList();
        // A relation whose client row is absent is skipped by the TryGetValue below.
        Dictionary<Guid, Client> clients = await db.Clients.AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        DateTime now = Now;
        // The event world is built once and shared by every client in the loop.
        OfferWorld world = await OfferWorldAsync(db, ct);
        List<Guid> ready = [];
        foreach (ClientRelation r in cards)
        {
            if (!clients.TryGetValue(r.ClientId, out Client? c))
            {
                continue;
            }
            // Rows are built from cheapest to dearest and stop as soon as one is open. The
            // introduction row needs no queries. The offer row is built only if the introduction
            // is blocked, and vouch rows only if everything so far is blocked.
            List<CardPlayRow> rows = [IntroductionRow(c, r, now)];
            if (rows[0].Blocked is not null)
            {
                rows.Add(await OfferRowAsync(db, c, r, world, company.Id, now, ct));
            }
            if (rows.All(x => x.Blocked is not null))
            {
                rows.AddRange(await VouchRowsAsync(db, c, r, company.Id, now, ct));
            }
            if (rows.Any(x => x.Blocked is null))
            {
                ready.Add(c.Id);
            }
        }
        return ready;
    }

    /// <summary>One card play. Backstops first, then the roll, then the outcome by kind.</summary>
    public async Task<CardPlayResult> PlayAsync(Guid clientId, CardPlay play, Guid? tenderId = null, CancellationToken ct = default)
    {
        using IDisposable tick = await _game.EnterAsync(ct);
        // This context tracks the relation and bid it loads, so the single SaveChangesAsync below
        // writes every change.
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // Loaded with tracking, unlike the client, because MarkPlayed and an introduction yes
        // modify it.
        ClientRelation? r = await db.ClientRelations.FirstOrDefaultAsync(x => x.ClientId == clientId && x.CompanyId == company.Id, ct);
        Client? c = await db.Clients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == clientId, ct);
        DateTime now = Now;
        // Every refusal returns false for both flags and leaves the save untouched, since nothing
        // has been marked yet.
        if (c is null || r is null)
        {
            return new CardPlayResult(false, false, "No business card from them", null);
        }
        // The same backstop the rows show is checked again here, because the state may have
        // changed since the list was drawn.
        string? no = CardPlays.Blocked(r, play, now, _o);
        if (no is not null)
        {
            return new CardPlayResult(false, false, no, null);
        }
        Trip? trip = null;
        TenderBid? bid = null;
        Trip? tender = null;
        string? offerEvent = null;
        switch (play)
        {
            case CardPlay.OfferTrip:
                // The offer is rebuilt at play time rather than taken from a row, so it reflects
                // current events and trips.
                OfferWorld world = await OfferWorldAsync(db, ct);
                Offer offer = await OfferAsync(db, c, world, company.Id, now, ct);
                if (offer.Trip is null)
                {
                    return new CardPlayResult(false, false, offer.None ?? "Nothing of theirs to offer", null);
                }
                trip = offer.Trip;
                offerEvent = offer.Trip.EventName;
                break;
            case CardPlay.Introduction:
                string? needs = IntroductionNeeds(r, now);
                if (needs is not null)
                {
                    return new CardPlayResult(false, false, needs, null);
                }
                break;
            // Every kind other than an offer or introduction takes this branch and needs a tender
            // id that the company has bid on.
            default:
                if (tenderId is not { } tid)
                {
                    return new CardPlayResult(false, false, "Pick a tender you've bid on", null);
                }
                tender = await db.Trips.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct);
                // The bid is tracked because a yes writes the vouch onto it.
                bid = await db.TenderBids.FirstOrDefaultAsync(b => b.TripId == tid && b.IsPlayer && b.CompanyId == company.Id, ct);
                if (tender is null || bid is null)
                {
                    return new CardPlayResult(false, false, "Bid on the tender first", null);
                }
                string? why = VouchNeeds(tender, bid, c, now);
                if (why is not null)
                {
                    return new CardPlayResult(false, false, why, null);
                }
                break;
        }
        // The roll happens only once every check has passed.
        bool yes = CardPlays.SaysYes(r, play, _o, _rolls.Random);
        string answer = CardPlays.Answer(r, play, yes, c.Name, offerEvent);
        // The play is marked on a no as well as a yes, so either answer is saved.
        CardPlays.MarkPlayed(r, play, now);
        string? fact = null;
        if (yes)
        {
            switch (play)
            {
                case CardPlay.OfferTrip:
                    // The new trip joins the save. Market totals, if present, are told about the
                    // posting through their save hook.
                    db.Trips.Add(trip!);
                    _marketTotals?.OnSaved(db, b => b.Posted(trip!, now));
                    fact = CardPlays.OfferLine(c.Name, trip!);
                    // An owner trip is tried first and a jet-card call second. If neither takes
                    // the trip, it stays on the board with the plain offer line. Both attempts
                    // work in this same context before the save.
                    bool own = _managedAircraft is not null && await _managedAircraft.OwnersAsync(db, ct) is { Any: true } owners
                        && await _managedAircraft.TryOwnerTripAsync(db, trip!, owners, ct, r.CompanyId, c.FirmId);
                    if (own)
                    {
                        fact = c.Name + " said yes, on their own aircraft: " + Itinerary.Route(trip!, " → ") + " is booked as an owner trip (Booked tab).";
                    }
                    else if (_jetCards is not null && _board is not null && await _jetCards.HoldersAsync(db, ct) is { Any: true } jc
                        && await _jetCards.TryCallAsync(db, trip!, jc, JetCardCallSource.CardPlay, trip!.Type == TripType.Executive, _board.PositionsAsync, c.FirmId, ct, r.CompanyId))
                    {
                        fact = c.Name + " said yes, on their jet card: " + Itinerary.Route(trip!, " → ") + " is booked as a call (Booked tab).";
                    }
                    break;
                case CardPlay.Introduction:
                    // While ReferralDueUtc stays set, IntroductionNeeds blocks further
                    // introductions with "on its way".
                    r.ReferralDueUtc = now;
                    fact = CardPlays.IntroductionLine(c.Name);
                    break;
                default:
                    // Once a name is on the bid, VouchNeeds refuses any further vouch for it.
                    bid!.VouchedByClientId = c.Id;
                    bid.VouchedByName = c.Name;
                    fact = CardPlays.VouchLine(c.Name, tender!);
                    break;
            }
        }
        await db.SaveChangesAsync(ct);
        // Company news gets the outcome line on a yes and the client's answer on a no.
        _companyNews?.Add(company.Id, fact ?? answer, now);
        _logger.LogInformation("Card played: {Client} asked to {Play}, {Answer}", c.Name, play, yes ? "yes" : "no");
        // A trip id is returned only for a yes, and only the offer play sets one.
        return new CardPlayResult(true, yes, answer, yes ? trip?.Id : null);
    }

    private async Task<OfferWorld> OfferWorldAsync(SaveDbContext db, CancellationToken ct)
    {
        // Without any one of these collaborators the world is empty, so OfferAsync reports nothing
        // in the window.
        if (_events is null || _board is null || _charters is null || _eventOptions is null)
        {
            return new OfferWorld([], new Dictionary<string, DestinationAirport>(), new Dictionary<AircraftClass, ClassProfile>());
        }
        DateTime now = Now;
        (IReadOnlyDictionary<string, DestinationAirport> usable, _) = await _board.AirportsAsync(ct);
        // Events are fetched by date and then filtered by exact instant. With WindowDays 14 and
        // now at 10:00, an event on the fourteenth day at 09:00 is kept but one at 11:00 is
        // dropped. The event must also be at a usable airport.
        List<RealEvent> all = await _events.ListAsync(DateOnly.FromDateTime(now), DateOnly.FromDateTime(now.AddDays(_o.Offer.WindowDays)), ct);
        List<RealEvent> events = all
            .Where(e => e.StartUtc > now && e.StartUtc <= now.AddDays(_o.Offer.WindowDays) && e.AirportIcao is { } a && usable.ContainsKey(a))
            .ToList();
        List<AircraftType> types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        // Class profiles are derived from every aircraft type in the save.
        return new OfferWorld(events, usable, ClassProfiles.Build(types));
    }

    private async Task<CardPlayRow> OfferRowAsync(SaveDbContext db, Client c, ClientRelation r, OfferWorld world, Guid companyId, DateTime now, CancellationToken ct)
    {
        // A blocked offer row carries no odds, and no offer is built for it.
        string? block = CardPlays.Blocked(r, CardPlay.OfferTrip, now, _o);
        if (block is not null)
        {
            return new CardPlayRow(CardPlay.OfferTrip, "Offer a trip", "An event of theirs, offered to " + c.Name, block, null);
        }
        Offer offer = await OfferAsync(db, c, world, companyId, now, ct);
        // There are three outcomes. No fit gives the generic text plus the reason. A fit without a
        // trip describes the fit with the reason. A built trip gives odds and no block.
        return offer.Trip is null || offer.Fit is null
            ? new CardPlayRow(CardPlay.OfferTrip, "Offer a trip", offer.Fit is { } f ? CardPlays.OfferRow(f, now) : "An event of theirs, offered to " + c.Name, offer.None, null)
            : new CardPlayRow(CardPlay.OfferTrip, "Offer a trip", CardPlays.OfferRow(offer.Fit, now), null,
                CardPlays.Odds(CardPlays.YesPercent(r, CardPlay.OfferTrip, _o), _o));
    }

    /// <summary>Their event fits minus the ones already on a board or booked; the first that can be
    /// flown becomes the offer.</summary>
    private async Task<Offer> OfferAsync(SaveDbContext db, Client c, OfferWorld world, Guid companyId, DateTime now, CancellationToken ct)
    {
        if (_charters is null || _economy is null || _eventOptions is null || world.Events.Count == 0)
        {
            // The same message is returned when a collaborator is missing or no events came back.
            return new Offer(null, null, $"Nothing of theirs in the next {_o.Offer.WindowDays:0} days");
        }
        // The client's current airport must be usable and their preferred class must have a
        // profile, or nothing can be priced or routed.
        if (!world.Usable.TryGetValue(c.CurrentIcao, out DestinationAirport? from) || !world.Profiles.TryGetValue(c.PreferredClass, out ClassProfile? classProfile))
        {
            return new Offer(null, null, "Nowhere to fly them from");
        }
        EventTripOptions et = _charters.Clients.EventTrips;
        // The event's own airport must differ from where the client is. Arriving by the event's
        // time must also leave at least MinNoticeHours from now. Fits are tried in the order
        // CardPlays.Fits returns them.
        IReadOnlyList<EventFit> fits = CardPlays.Fits(c, world.Events.Where(e => e.AirportIcao != c.CurrentIcao && EventTrips.ArriveBy(e, et) >= now.AddHours(et.MinNoticeHours)), Teams(), _eventOptions, _charters.Clients.LeisureInterests.Enabled);
        EventFit? anyFit = null;
        foreach (EventFit fit in fits)
        {
            // The indexer cannot miss, because OfferWorldAsync kept only events whose airport is
            // in Usable.
            DestinationAirport to = world.Usable[fit.Event.AirportIcao!];
            // Hops shorter than MinTripNm are skipped and never count as anyFit.
            if (GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude) < et.MinTripNm)
            {
                continue;
            }
            // The first fit past the distance test is remembered for the message even if no trip
            // gets built.
            anyFit ??= fit;
            // A null trip means this fit cannot be flown in time, so the next fit is tried.
            Trip? trip = CardPlays.OfferTrip(c, fit, from, to, classProfile, companyId, _charters, _economy, _eventOptions, now);
            if (trip is null)
            {
                continue;
            }
            string eventId = fit.Event.Id;
            // A live trip to the same event for this client ends the search at once; later fits
            // are not tried.
            if (await db.Trips.AsNoTracking().AnyAsync(t => t.ClientId == c.Id && t.EventId == eventId
                                                             && t.ExpiresUtc > now && (t.Status == TripStatus.Open || t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted), ct))
            {
                return new Offer(fit, null, "Already going: it's on a board or booked");
            }
            // Without a return time the stay is taken as one day past the event start.
            DateTime until = trip.ClientReturnUtc ?? fit.Event.StartUtc.AddDays(1);
            // This is a clash test with a booked or accepted trip of the client. That trip's
            // window must start before the stay ends and end later than 24 hours before the new
            // departure window opens. A trip departing 10 hours before the new window starts
            // therefore still clashes.
            if (await db.Trips.AsNoTracking().AnyAsync(t => t.ClientId == c.Id && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)
                                                           && t.DepartureWindowStartUtc < until && t.DepartureWindowEndUtc > trip.DepartureWindowStartUtc.AddHours(-24), ct))
            {
                return new Offer(fit, null, "Booked then");
            }
            return new Offer(fit, trip, null);
        }
        // Two messages are possible. No fit passing the distance test means nothing in the window.
        // Otherwise fits existed but none could be flown.
        return new Offer(anyFit, null, anyFit is null ? $"Nothing of theirs in the next {_o.Offer.WindowDays:0} days" : "Too soon or too far to fly them in time");
    }

    /// <summary>The roster CSV, read once.</summary>
    private IReadOnlyList<Team> Teams()
    {
        if (_teams is not null)
        {
            return _teams;
        }
        string? path = _files?.TeamsCsv;
        // A missing path or file caches an empty roster rather than failing.
        if (path is null || !File.Exists(path))
        {
            return _teams = [];
        }
        using StreamReader reader = new(path);
        return _teams = Team.Parse(reader);
    }

    private CardPlayRow IntroductionRow(Client c, ClientRelation r, DateTime now)
    {
        // The backstop is checked first, then the introduction-specific needs; odds are shown only
        // when neither blocks.
        string? blocked = CardPlays.Blocked(r, CardPlay.Introduction, now, _o) ?? IntroductionNeeds(r, now);
        return new CardPlayRow(CardPlay.Introduction, "Ask for an introduction",
            c.Name + " knows people who fly: a recommendation becomes a direct offer on your board",
            blocked, blocked is null ? CardPlays.Odds(CardPlays.YesPercent(r, CardPlay.Introduction, _o), _o) : null);
    }

    private string? IntroductionNeeds(ClientRelation r, DateTime now)
    {
        if (r.ReferralDueUtc is not null)
        {
            return "A recommendation of theirs is on its way";
        }
        // Without client-life options the cooldown is 30 days.
        double cooldown = _clientLife?.Referrals.CooldownDays ?? 30;
        if (r.LastReferralUtc is { } last && (now - last).TotalDays < cooldown)
        {
            // Whole days are counted by flooring. 0.4 days gives "today", 1.9 gives "yesterday",
            // and 2.7 gives "2 days ago".
            int days = (int)Math.Floor((now - last).TotalDays);
            return "They recommended you " + (days <= 0 ? "today" : days == 1 ? "yesterday" : $"{days} days ago");
        }
        return null;
    }

    /// <summary>One row per tender of yours still open on the board (their own tenders included, shown as
    /// blocked: their loyalty counts there already).</summary>
    private async Task<IReadOnlyList<CardPlayRow>> VouchRowsAsync(SaveDbContext db, Client c, ClientRelation r, Guid companyId, DateTime now, CancellationToken ct)
    {
        string? block = CardPlays.Blocked(r, CardPlay.Vouch, now, _o);
        if (block is not null)
        {
            return [new CardPlayRow(CardPlay.Vouch, "Ask them to vouch", "A word from them on a tender you've bid on", block, null)];
        }
        // The company's player bids are loaded first. Their trips count only while still tendering
        // with a close time ahead, earliest closing first.
        List<TenderBid> bids = await db.TenderBids.AsNoTracking().Where(b => b.IsPlayer && b.CompanyId == companyId).ToListAsync(ct);
        List<Guid> ids = bids.Select(b => b.TripId).ToList();
        List<Trip> open = await db.Trips.AsNoTracking().Where(t => ids.Contains(t.Id) && t.Status == TripStatus.Tendered && t.BidClosesUtc > now)
            .OrderBy(t => t.BidClosesUtc).ToListAsync(ct);
        if (open.Count == 0)
        {
            return [new CardPlayRow(CardPlay.Vouch, "Ask them to vouch", "A word from them on a tender you've bid on", "Bid on a tender first", null)];
        }
        // The odds depend only on the relation, so one value serves every tender row.
        CardOdds odds = CardPlays.Odds(CardPlays.YesPercent(r, CardPlay.Vouch, _o), _o);
        return [.. open.Select(t =>
        {
            // The matching bid always exists, because the trip ids came from these bids.
            string? needs = VouchNeeds(t, bids.First(b => b.TripId == t.Id), c, now);
            return new CardPlayRow(CardPlay.Vouch, "Ask them to vouch",
                $"Vouch on {t.ClientName}'s tender, {Itinerary.Route(t, " → ")}, closes {CardPlays.Countdown(t.BidClosesUtc!.Value, now)}",
                needs, needs is null ? odds : null, t.Id);
        })];
    }

    /// <summary>
    /// Checks run in order: a closed tender, then the client's own tender, then an existing vouch.
    /// The message names this client or whoever vouched.
    /// </summary>
    private static string? VouchNeeds(Trip tender, TenderBid bid, Client c, DateTime now) =>
        tender.Status != TripStatus.Tendered || tender.BidClosesUtc is not { } closes || closes <= now ? "This tender is closed"
        : tender.ClientId == c.Id ? "It's their own tender: their loyalty counts already"
        : bid.VouchedByName switch { null => null, _ when bid.VouchedByName == c.Name => c.Name + " vouches for this bid already", _ => bid.VouchedByName + " vouches for this bid already" };

    /// <summary>
    /// Upcoming usable events, usable airports keyed by ICAO, and class profiles, all shared across
    /// the offers of one call.
    /// </summary>
    private sealed record OfferWorld(IReadOnlyList<RealEvent> Events, IReadOnlyDictionary<string, DestinationAirport> Usable,
        IReadOnlyDictionary<AircraftClass, ClassProfile> Profiles);

    /// <summary>
    /// Fit is the event considered, Trip is the built offer, and None is the reason when there is
    /// no trip.
    /// </summary>
    private sealed record Offer(EventFit? Fit, Trip? Trip, string? None);
}
