/*
 * Manages discounted one-way offers for the player's active jet, kept in the save database.
 * QuoteAsync checks the jet, open trips, crew legs and existing offers, finds both airports in the
 * world database and prices the leg. OfferAsync reuses that quote and stores an Active offer only
 * when it has no blockers. AdvanceAsync walks every Active offer and closes those whose jet moved,
 * changed or got another trip; it lets EmptyLegs.Advance decide a sale or expiry, turns a sale
 * into a Trip and hands it to TripService.AcceptAsync. Saving happens in two phases: all new trips
 * together first, then one context per accepted or refused trip.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// <see cref="IEmptyLegService"/>: the broker's repositioning-jet deals. Advancing sells, expires or
/// withdraws offers. Changes are serialized by <see cref="GameLock"/>.
/// </summary>
public sealed class EmptyLegService : IEmptyLegService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;
    private readonly TripService _trips;
    private readonly CharterDataFiles _files;
    private readonly EconomyOptions _economy;
    private readonly CharterOptions _charters;
    private readonly TimeProvider _time;
    private readonly ILogger<EmptyLegService> _logger;
    /// <summary>
    /// Optional collaborators. When they are null, pricing uses no country and an aircraft factor
    /// of 1, and seats come from CabinRules without cabin options.
    /// </summary>
    private readonly CharterBoardService? _board;
    private readonly AircraftPricingService? _aircraftPricing;
    private readonly CabinOptions? _cabin;
    private readonly GameLock _game;
    /// <summary>
    /// One Random is shared by all calls for sale rolls, client names and passenger counts.
    /// </summary>
    private readonly Random _random = new();
    /// <summary>
    /// Single-entry semaphore that AdvanceAsync holds for its whole body, inside the game lock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Client name pools are loaded on the first sale and reused after that.
    /// </summary>
    private ClientNamePools? _names;

    public EmptyLegService(
        IDbContextFactory<SaveDbContext> saveFactory,
        IDbContextFactory<WorldDbContext> worldFactory,
        TripService trips,
        CharterDataFiles files,
        EconomyOptions economy,
        CharterOptions charters,
        TimeProvider time,
        ILogger<EmptyLegService> logger,
        GameLock? game = null,
        CharterBoardService? board = null,
        AircraftPricingService? aircraftPricing = null,
        CabinOptions? cabin = null)
    {
        _saveFactory = saveFactory;
        _worldFactory = worldFactory;
        _trips = trips;
        _files = files;
        _economy = economy;
        _charters = charters;
        _time = time;
        _logger = logger;
        _board = board;
        _aircraftPricing = aircraftPricing;
        _cabin = cabin;
        // Without a supplied GameLock a private one is created, so it only orders calls made
        // through this instance.
        _game = game ?? new GameLock();
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;
    private EmptyLegOptions Options => _charters.EmptyLegs;

    /// <summary>
    /// Missing jet, unknown airport or a class with no rate yields a Refused quote with zeros and
    /// one reason. Otherwise every blocker is collected and the leg is still priced, so the caller
    /// sees price, sale chance and reasons together.
    /// </summary>
    public async Task<EmptyLegQuote> QuoteAsync(string toIcao, DateTime departsUtc, decimal discountPercent,
        CancellationToken ct = default)
    {
        // Normalizes input such as " kteb " to "KTEB" before the airport lookup and the blocker
        // checks.
        toIcao = toIcao.Trim().ToUpperInvariant();
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var jet = await FleetQueries.ActiveAircraftAsync(db, ct);
        if (jet?.Type is null) return Refused("", toIcao, "You have no aircraft.");

        var blockers = new List<string>();
        // An accepted trip with no captain counts as the player's own open trip. The crew-leg
        // check below counts any leg not yet Returned or Aborted as busy.
        if (await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct))
            blockers.Add("Finish your current trip first: an empty leg starts from where the jet is parked.");
        if (await db.CrewLegs.AnyAsync(l => l.AircraftId == jet.Id
                && l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled, ct))
            blockers.Add(jet.Registration + " is with a crew on its trip.");
        if (await db.EmptyLegOffers.AnyAsync(o => o.Status == EmptyLegStatus.Offered
                && o.AircraftId == jet.Id, ct))
            blockers.Add("This jet already has an empty leg on offer. Withdraw it first.");

        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        var from = await world.Airports.AsNoTracking().FirstOrDefaultAsync(a => a.Icao == jet.LocationIcao, ct);
        var to = await world.Airports.AsNoTracking().FirstOrDefaultAsync(a => a.Icao == toIcao, ct);
        if (from is null || to is null)
            return Refused(jet.LocationIcao, toIcao, (from is null ? jet.LocationIcao : toIcao) + " isn't in the airport database.");
        // The great-circle distance is rounded to whole nautical miles before it is priced, stored
        // and shown.
        var nm = Math.Round(GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude));
        // Profiles are built from every aircraft type, and the jet's class must have one to get a
        // charter rate.
        var profiles = ClassProfiles.Build(await db.AircraftTypes.AsNoTracking().ToListAsync(ct));
        if (!profiles.TryGetValue(jet.Type.Class, out var profile))
            return Refused(jet.LocationIcao, toIcao, "There's no charter rate for the class of the " + jet.Type.DisplayName + ".");
        blockers.AddRange(EmptyLegs.OfferBlockers(from.Icao, to.Icao, nm, departsUtc, discountPercent, jet.Type, Now,
            Options, _charters));

        var country = _board is null ? null : await _board.CountryAsync(from.Icao, ct);
        var aircraftFactor = _aircraftPricing is null ? 1d : await _aircraftPricing.FactorAsync(jet.Type.JetCardName, ct);
        // Price returns the full-fare breakdown and the discounted price. The quote carries the
        // full total, the block hours and the discounted figure.
        var (full, price) = EmptyLegs.Price(jet.Type.Class, nm, profile, departsUtc, discountPercent, _economy, country,
            aircraftFactor);
        return new EmptyLegQuote(from.Icao, to.Icao, nm, full.EstimatedBlockHours, full.Total, price,
            EmptyLegs.SellChance(discountPercent, Now, departsUtc, Options), blockers);
    }

    public async Task<(EmptyLegOffer? Offer, IReadOnlyList<string> Lines)> OfferAsync(string toIcao, DateTime departsUtc,
        decimal discountPercent, CancellationToken ct = default)
    {
        // The lock covers both the quote and the insert, so no other locked call can post an offer
        // between the active-offer check and the save.
        using var guard = await _game.EnterAsync(ct);
        var quote = await QuoteAsync(toIcao, departsUtc, discountPercent, ct);
        if (quote.Blockers.Count > 0) return (null, quote.Blockers);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        // The jet is read again in this context. A quote without blockers implies a jet exists,
        // because a missing jet always produces the "no aircraft" blocker.
        var jet = await FleetQueries.ActiveAircraftAsync(db, ct);
        var offer = new EmptyLegOffer
        {
            CompanyId = company.Id,
            AircraftId = jet!.Id,
            FromIcao = quote.FromIcao,
            ToIcao = quote.ToIcao,
            DepartsUtc = departsUtc,
            DistanceNm = quote.DistanceNm,
            BlockHours = quote.BlockHours,
            FullPrice = quote.FullPrice,
            DiscountPercent = discountPercent,
            Price = quote.Price,
            Status = EmptyLegStatus.Offered,
            PostedUtc = Now,
            CheckedUtc = Now,
        };
        db.EmptyLegOffers.Add(offer);
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Empty leg offered {From}->{To} {Departs:yyyy-MM-dd HH:mm}Z at {Discount}% off: {Price:N0} USD",
            offer.FromIcao, offer.ToIcao, offer.DepartsUtc, discountPercent, offer.Price);
        return (offer, Array.Empty<string>());
    }

    /// <summary>
    /// Returns the active jet's location, or null when there is none, plus the company's home base.
    /// SingleAsync requires exactly one company row.
    /// </summary>
    public async Task<(string? Now, string? Base)> WhereAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var jet = await FleetQueries.ActiveAircraftAsync(db, ct);
        return (jet?.LocationIcao, company.HomeBaseIcao);
    }

    /// <summary>
    /// An unknown id or an offer that is no longer Active is ignored without error.
    /// </summary>
    public async Task WithdrawAsync(Guid offerId, CancellationToken ct = default)
    {
        using var guard = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var offer = await db.EmptyLegOffers.FindAsync([offerId], ct);
        if (offer is not null && offer.Status == EmptyLegStatus.Offered)
        {
            Close(offer, EmptyLegStatus.Withdrawn, "Withdrawn.");
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Returns the newest postings first, whatever their status.
    /// </summary>
    public async Task<IReadOnlyList<EmptyLegOffer>> RecentAsync(int count = 10, CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        return await db.EmptyLegOffers.AsNoTracking().OrderByDescending(o => o.PostedUtc).Take(count).ToListAsync(ct);
    }

    /// <summary>
    /// Runs one time step over all Active offers and returns the player-facing report lines.
    /// </summary>
    public async Task<IReadOnlyList<string>> AdvanceAsync(CancellationToken ct = default)
    {
        using var guard = await _game.EnterAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var lines = new List<string>();
            await using var db = await _saveFactory.CreateDbContextAsync(ct);
            var active = await db.EmptyLegOffers.Where(o => o.Status == EmptyLegStatus.Offered).ToListAsync(ct);
            // With no Active offers it returns at once, before reading trips or the fleet.
            if (active.Count == 0) return lines;
            // Read once, then set to true after the first sale. At most one offer can sell per
            // call, and later offers in the same pass are withdrawn.
            var anyTripOpen = await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct);
            var jet = await FleetQueries.ActiveAircraftAsync(db, ct);
            var playerJet = jet?.Id;
            var created = new List<(EmptyLegOffer Offer, Trip Trip)>();
            foreach (var offer in active)
            {
                var aircraft = await db.Aircraft.Include(a => a.Type)
                    .FirstOrDefaultAsync(a => a.Id == offer.AircraftId, ct);
                // The checks run in order: jet gone or moved or airborne, then not the active jet,
                // then an open trip. Each one closes the offer as Withdrawn with its own reason.
                if (aircraft?.Type is null || aircraft.LocationIcao != offer.FromIcao
                    || aircraft.InFlightSinceUtc != null)
                { lines.Add(Close(offer, EmptyLegStatus.Withdrawn, "Withdrawn: the jet left " + offer.FromIcao + ".")); continue; }
                if (aircraft.Id != playerJet)
                { lines.Add(Close(offer, EmptyLegStatus.Withdrawn,
                        "Withdrawn: " + aircraft.Registration + " isn't the aircraft you fly now.")); continue; }
                if (anyTripOpen)
                { lines.Add(Close(offer, EmptyLegStatus.Withdrawn, "Withdrawn: you took another trip first.")); continue; }
                // A true result means a sale. On false only an Expired status adds a report line,
                // and an offer still Active stays silent.
                if (!EmptyLegs.Advance(offer, Now, Options, _random))
                { if (offer.Status == EmptyLegStatus.Expired)
                        lines.Add($"Empty leg {offer.FromIcao} → {offer.ToIcao}: {offer.Note}"); continue; }

                var pools = _names ??= CharterBoardService.LoadNames(_files.ClientNamesJson);
                var pool = pools.PoolFor(offer.FromIcao, _random, _charters.Clients.ForeignNamePercent);
                // The buyer's name is a random first name and a random last name from the pool
                // chosen for the departure airport.
                var name = pool.First[_random.Next(pool.First.Count)] + " " + pool.Last[_random.Next(pool.Last.Count)];
                var paxRange = Options.BuyerPax;
                // BuyerPax is an inclusive pair. For example, [2, 6] calls Next(2, 7) and yields 2
                // to 6; any other shape gives 1 passenger.
                var pax = paxRange is { Length: 2 } ? _random.Next(paxRange[0], paxRange[1] + 1) : 1;
                var trip = EmptyLegs.ToTrip(offer, aircraft.Type, name, pax, Now, _charters, CabinRules.Seats(aircraft, _cabin));
                db.Trips.Add(trip);
                // The offer is linked to its trip before the shared save so both rows commit
                // together.
                offer.TripId = trip.Id;
                created.Add((offer, trip));
                anyTripOpen = true;   // only the first buyer wins this time
            }
            // This single save commits closures, expiries and new trips before acceptance runs,
            // because AcceptAsync looks the trip up by id.
            await db.SaveChangesAsync(ct);
            // the same path as every other offer: confirm feasibility once, drop it on refusal
            foreach (var (offer, trip) in created)
            {
                // Each sale is accepted separately, and a fresh context then reloads the offer so
                // its edits are saved apart from the first batch.
                var result = await _trips.AcceptAsync(trip.Id, ct);
                await using var step = await _saveFactory.CreateDbContextAsync(ct);
                var e = await step.EmptyLegOffers.SingleAsync(o => o.Id == offer.Id, ct);
                // On refusal the trip is marked Cancelled and the offer Expired, with the
                // acceptance blockers joined by spaces into its note.
                if (result.Trip is null)
                {
                    var t = await step.Trips.SingleAsync(x => x.Id == trip.Id, ct);
                    t.Status = TripStatus.Cancelled;
                    e.Status = EmptyLegStatus.Expired;
                    e.Note = "A buyer booked it, but the trip couldn't be accepted: " + string.Join(" ", result.Blockers);
                    lines.Add($"Empty leg {offer.FromIcao} → {offer.ToIcao}: {e.Note}");
                }
                else
                {
                    // The note records client, passenger count and price. The offer's status is
                    // left as EmptyLegs.Advance set it.
                    e.Note = $"Sold to {trip.ClientName} ({trip.Pax} pax) for {Usd.Text(offer.Price)}. It's your trip now.";
                    lines.Add($"Empty leg {offer.FromIcao} → {offer.ToIcao} sold to {trip.ClientName} for {Usd.Text(offer.Price)}. It's on the Trip page.");
                }
                await step.SaveChangesAsync(ct);
                _logger.LogInformation("Empty leg {From}->{To}: {Note}", offer.FromIcao, offer.ToIcao, e.Note);
            }
            return lines;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Updates the tracked offer in place and leaves saving to the caller. It returns the matching
    /// report line.
    /// </summary>
    private string Close(EmptyLegOffer offer, EmptyLegStatus status, string note)
    {
        offer.Status = status;
        offer.ClosedUtc = Now;
        offer.Note = note;
        return $"Empty leg {offer.FromIcao} → {offer.ToIcao}: {note}";
    }

    /// <summary>
    /// A single-reason blocker list with zero figures, so OfferAsync always stops on it.
    /// </summary>
    private static EmptyLegQuote Refused(string from, string to, string why) =>
        new(from, to, 0, 0, 0, 0, 0, [why]);
}
