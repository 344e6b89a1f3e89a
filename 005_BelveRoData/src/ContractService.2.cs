/*
 * Serves the contracts desk over the save database. Each public method opens its own short-lived
 * context from dbFactory, and every method that changes state first enters the shared _game lock, so
 * desk actions run one at a time. Accepting an offer re-stamps the contract's legs against a
 * freshly drawn world, checks the named aircraft with ClashAsync, then books and commits one trip
 * per leg before marking the contract Agreed. Bidding, withdrawing and naming a tail edit the
 * offer held on a Draft contract, and refusing either lapses a project or sends the offer to
 * tender. RenewAsync drafts a follow-on term for a satisfied client, and WaiveAsync settles a
 * contract flight that hasn't left.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Companies;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Core.Market;
using BelveRo.Core.Reputation;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

/// <summary>
/// The Contracts desk and the lifecycle of a contract agreement (design/10-contracts.md).
/// </summary>
public sealed partial class ContractService : IContractService
{
    /// <summary>
    /// Stores every dependency in its field. The trailing parameters may be null, except game:
    /// without one, a fresh GameLock is made, and only calls through this instance share it.
    /// </summary>
    public ContractService(
        IDbContextFactory<SaveDbContext> saveFactory,
        CharterBoardService board,
        EventStore events,
        CharterOptions charters,
        EconomyOptions economy,
        ContractOptions options,
        ReputationOptions reputation,
        CharterDataFiles files,
        TimeProvider time,
        ILogger<ContractService> logger,
        TripService? trips = null,
        GameLock? game = null,
        CompanyNewsLog? companyNews = null,
        CabinOptions? cabin = null,
        Newswire? newswire = null,
        AccountsOptions? accounts = null)
    {
        this.dbFactory = saveFactory;
        this.board = board;
        this.events = events;
        this.charter = charters;
        this.economy = economy;
        this.options = options;
        this.reputation = reputation;
        this.worldFiles = files;
        this.clock = time;
        this.log = logger;
        this.trips = trips;
        this.news = companyNews;
        this.cabin = cabin;
        this.wire = newswire;
        this.accounts = accounts;
        _game = game ?? new GameLock();
        _told = new List<(Guid, string, DateTime)>();
    }

    /// <summary>
    /// Read through the injected TimeProvider, so a test provider can set the clock; the value is
    /// always a UTC DateTime.
    /// </summary>
    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Tender settings live under the charter options, not under the contract options held in options.
    /// </summary>
    private TenderOptions Tenders => charter.Tenders;

    /// <summary>
    /// Builds the desk list in one query. Two left joins attach each contract's client and bidding
    /// season, either of which may be missing and then gives null. Drafts are kept only while they
    /// are offered to some company, and the newest filing comes first.
    /// </summary>
    public async Task<ContractsView> ListAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var contracts = await db.Contracts.AsNoTracking()
            .GroupJoin(db.Clients.AsNoTracking(), c => c.ClientId, cl => (Guid?)cl.Id, (c, cs) => new { c, cs })
            .SelectMany(x => x.cs.DefaultIfEmpty(), (x, cl) => new { x.c, cl })
            .GroupJoin(db.BiddingSeasons.AsNoTracking(), x => x.c.SeasonId, s => s.Id, (x, ss) => new { x, ss })
            .SelectMany(y => y.ss.DefaultIfEmpty(), (y, season) => new { y.x, season })
            .Where(z => z.x.c.Status != ContractStatus.Offered
                || z.x.c.OfferedToCompanyId != null)
            .OrderByDescending(z => z.x.c.FiledUtc)
            .ToListAsync(ct);
        // SingleAsync throws unless the save holds exactly one company. Its Id is passed to the
        // presenter along with airports keyed by ICAO code (ordinal, case-sensitive) and aircraft
        // keyed by Id.
        var companies = await db.Companies.AsNoTracking().SingleAsync(ct);
        var airports = await db.Airports.AsNoTracking().ToDictionaryAsync(a => a.Icao, AirportPresenter.Text, StringComparer.Ordinal);
        var jets = await db.Aircraft.AsNoTracking().ToDictionaryAsync(a => a.Id);
        return ContractPresenter.List(contracts, worldFiles.List(), companies.Id, airports, jets, options, Now);
    }

    /// <summary>
    /// The arguments are positional, so their order must match the ContractTerms constructor when
    /// an option is added or moved.
    /// </summary>
    private ContractTerms Terms() =>
        new(options.DiscountPercent, options.NoticeHours, options.NoticedCancelPenaltyPercent, options.MissedPenaltyPercent,
            options.EndAfterMissed, options.DirectOfferHours, options.BookDaysAhead, options.RenewalOnTimePercent,
            options.RenewalMaxComfort, options.MissedLoyalty, options.NoticedCancelLoyalty);

    /// <summary>Why the named aircraft can't fly the contract's coming flights, or null when it can.</summary>
    private async Task<string?> ClashAsync(SaveDbContext db, Core.Domain.Contract c, IReadOnlyList<ContractOccurrence> legs,
        Core.Domain.Aircraft? jet, DateTime now, CancellationToken ct)
    {
        // A leg counts as coming while it is scheduled or booked and its departure plus the
        // departure window is still ahead. For example, with a 2-hour window, a leg departing
        // 10:00 still counts at 11:30 but not at 12:00.
        var ahead = legs
            .Where(o => o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked
                && o.DepartsUtc.AddHours(charter.DepartureWindowHours) > now)
            .OrderBy(o => o.DepartsUtc)
            .ToList();
        // With nothing ahead there is nothing to clash with, so even a missing aircraft passes.
        // The later checks run in a fixed order and return the first problem found.
        if (ahead.Count == 0)
            return null;
        if (jet is null)
            return "No aircraft is named for its flights: name one of your aircraft for it.";
        var rentStop = FleetService.RentedOutProblem(jet);
        if (rentStop is not null)
            return rentStop;
        // Because ahead is sorted by departure, only the earliest leg departing before maintenance
        // ends is reported.
        if (jet.InMaintenanceUntilUtc is DateTime until
            && ahead.FirstOrDefault(o => o.DepartsUtc < until) is { } early)
            return $"{jet.Registration} is in maintenance until {Stamp(until)}, over the {Stamp(early.DepartsUtc)} flight.";

        // && binds tighter than ||, so this loads trips booked on this aircraft plus every
        // underway trip on any aircraft, always excluding this contract's own trips. Underway
        // trips are matched to this aircraft below through their legs, not through
        // BookedAircraftId.
        var others = await db.Trips.AsNoTracking()
            .Where(t => (t.Status == TripStatus.Booked && t.BookedAircraftId == jet.Id || t.Status == TripStatus.Accepted)
                && t.ContractId != c.Id)
            .ToListAsync(ct);
        if (others.Count > 0)
        {
            // Only the ids of airborne trips are needed to ask TripLegs which of them have a leg
            // on this aircraft. The query is skipped when no trip is underway.
            var flying = others.Where(t => t.Status == TripStatus.Accepted).Select(t => t.Id).ToList();
            var onJet = flying.Count == 0
                ? new List<Guid>()
                : await db.TripLegs.AsNoTracking()
                    .Where(l => flying.Contains(l.TripId) && l.AircraftId == jet.Id)
                    .Select(l => l.TripId)
                    .ToListAsync(ct);
            foreach (var other in others.Where(t => t.Status == TripStatus.Booked || onJet.Contains(t.Id)))
            {
                // A trip holds the aircraft from the start of its departure window to its
                // itinerary end. A coming leg clashes when the span ContractRules.Holds gives it
                // overlaps that.
                var busy = (other.DepartureWindowStartUtc, Itinerary.EndsUtc(other));
                var hit = ahead.FirstOrDefault(o => ContractRules.Overlap(ContractRules.Holds(o, charter), busy));
                if (hit is not null)
                    return $"{jet.Registration} is booked for {Itinerary.Route(other, " → ")} on {Stamp(other.DepartureWindowStartUtc)}, when this contract's {Stamp(hit.DepartsUtc)} flight needs it.";
            }
        }

        // The last check covers legs of other agreed contracts that name the same aircraft. In the
        // pair FirstClash returns, Item1 is this contract's leg and Item2 is the other contract's
        // leg.
        var otherContracts = await db.Contracts.AsNoTracking()
            .Where(x => x.Status == ContractStatus.Active && x.AircraftId == jet.Id && x.Id != c.Id)
            .Select(x => x.Id)
            .ToListAsync(ct);
        if (otherContracts.Count == 0)
            return null;
        var theirLegs = await db.ContractOccurrences.AsNoTracking()
            .Where(o => otherContracts.Contains(o.ContractId))
            .ToListAsync(ct);
        return ContractRules.FirstClash(ahead, theirLegs, charter) is { } clash
            ? $"{jet.Registration} flies another contract at {Stamp(clash.Item2.DepartsUtc)}, when this one's {Stamp(clash.Item1.DepartsUtc)} flight needs it."
            : null;
    }

    /// <summary>
    /// Gives the day name, two-digit day, month abbreviation and 24-hour time in the invariant
    /// culture, with seconds dropped and a trailing Z.
    /// </summary>
    internal static string Stamp(DateTime utc) =>
        utc.ToString("ddd dd MMM HH:mm", CultureInfo.InvariantCulture) + "Z";

    /// <summary>
    /// Takes a customer's offer with the given aircraft. It refuses dormant clients and re-stamps
    /// the legs for the contract's kind. It then either opens a project in one step, or books every
    /// leg as a trip before marking the contract Agreed.
    /// </summary>
    public async Task<IReadOnlyList<string>> AcceptOfferAsync(Guid contractId, Guid aircraftId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var contract = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct)
            ?? throw new InvalidOperationException("That contract is shut.");
        // A dormant relation between the client and this company blocks acceptance; a contract
        // with no client skips the check.
        if (contract.ClientId is Guid clientId && await db.ClientRelations.AsNoTracking()
            .AnyAsync(r => r.ClientId == clientId && r.CompanyId == company.Id && r.IsDormant, ct))
            throw new InvalidOperationException("That client won't fly with you again.");
        var legs = await db.ContractOccurrences.Where(o => o.ContractId == contractId).OrderBy(o => o.DepartsUtc).ToListAsync(ct);
        var world = await DrawWorldAsync(db, ct);
        var now = Now;

        // Each kind re-stamps differently before quoting: seasons and the remaining kinds through
        // their restamp helpers, projects through ContractProjectPlanner.
        if (contract.Kind == ContractKind.Season)
            await RestampSeasonAsync(db, contract, legs, world, now, ct);
        else if (contract.Kind == ContractKind.Project)
        {
            // Explicit dated legs (design/14) still re-stamp: the costed draw's airports can have moved; the
            // embedded order has nothing to re-draw. The customer's own legs: the customer isn't a charter
            // client, so the demand world may not know them.
            var embedded = ContractProjectView.Embedded(contract);
            await ContractProjectPlanner.StampAsync(contract, legs, embedded, world.Airports,
                    client => client is null
                        ? new ProjectProduct { System_ = new HarborSellOrder { Name = contract.Name } }
                        : ContractProjectView.Ofrecrew(client))!
                .ConfigureAwait(false);
        }
        else
        {
            await RestampAsync(db, contract, legs, world, now, ct);
            // Only one-time contracts get the crew premium and augmentation premium added here, on
            // top of the offer price left by the restamp.
            if (contract.Kind == ContractKind.Project)
                contract.OfferPrice = AwardVariation.ApplyCrewPremium(contract.OfferPrice, company, options)
                    + AwardVariation.AugmentationPremium(contract,
                        FleetService.ProvidersFor(await db.CrewProviders.AsNoTracking().ToListAsync(ct), contract.CrewProvider), options);
        }

        var quote = ContractQuote.To(Terms(), contract, legs, jet: null, charter: null, companyId: null);
        var directives = ContractFlightPolicy.Adjustments(contract, quote, options.DetailedCrewThreshold);
        // Pairs the chosen aircraft id with its cabin body and the contract's passenger count. The
        // clash check and the project opening use this result, not the bare id.
        var customerJet = ContractFlightPolicy.WithCustomerCabin(
            aircraftId, await CabinBodyAsync(db, aircraftId, ct), contract.PassengerCount);

        // When the quote carries Pieces, the contract is opened as one project job and the method
        // returns at once, skipping the clash check, the per-leg booking and the Agreed status
        // change below.
        if (quote.Pieces is { } pieceRows)
        {
            var pieces = ProjectCost.DocumentThis(pieceRows, quote.Cost);
            var prep = await OpenProjectAsync(db, contract, customerJet, pieces,
                WorkOrders.CommissioningHours(pieces), ct);
            await TripService.OpenHooksCheckedAsync(prep, jet => MaintenanceStatus.Of(jet, now), ct);
            await TripService.CommitCheckedAsync(db, prep, () => ((DbContext)db).SaveChangesAsync(ct), ct);
            return [];
        }

        // A clash throws with its reason before any leg is booked.
        var conflict = await ClashAsync(db, contract, legs, customerJet, now, ct);
        if (conflict is not null)
            throw new InvalidOperationException(conflict);

        var blockers = new List<string>();
        // Books and commits the legs one at a time, each flown by its own directive's aircraft and
        // flight terms. First throws if a leg has no directive. A throw part way through leaves
        // the earlier legs already committed.
        foreach (var leg in legs)
        {
            var leg_ = leg;
            var op = directives.First(d => d.Occurrence == leg_);
            var flight = await TripService.BookHooksCheckedAsync(db, leg.ToCharterTrip(contract), op.Aircraft,
                ContractFlightPolicy.FlightTerms(contract, op, options.DetailedCrewThreshold), g => g?.IsPlayer == true,
                jet => MaintenanceStatus.Of(jet, now), ct);
            // The occurrence takes its trip id before the commit, so both are saved together.
            leg.TripId = flight.Trip.Id;
            await TripService.CommitCheckedAsync(db, flight, () => ((DbContext)db).SaveChangesAsync(ct), ct);
        }

        // The offer fields are cleared, so the contract no longer reads as a pending offer once it
        // is agreed.
        contract.Status = ContractStatus.Active;
        contract.DecidedUtc = now;
        contract.OfferPrice = 0;
        contract.OfferExpiresUtc = null;
        contract.OfferedToCompanyId = null;
        events.Append(new ContractAccepted(now, contract.ContractKey, contract.Name, contract.CompanyId, contract.ClientName,
            contract.PricePerOccurrence, contract.Occurrences.Count, contract.FramingSeed.GetValueOrDefault(), contract.Id));
        // Only recurring kinds post a company news entry; one-time contracts don't.
        if (contract.Kind != ContractKind.Project)
            CompanyWorld.Push(db, "Charter", $"WON contract {contract.ClientName}", events, "charter", contract.PricePerOccurrence);
        await JetController.Cut(db, contract.AircraftId, aircraftId, contract.Name, now, null, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key} accepted by {Company}: {N} occurrences at {Price:N0}; tails {Tails}", contract.ContractKey, company.Name, legs.Count, contract.PricePerOccurrence, string.Join(",", directives.Select(d => d.Aircraft?.Registration ?? "any")));
        return blockers;
    }

    /// <summary>Refuse a customer's offer without naming a tail (design/10). A project's offer lapses and its
    /// dates go to the board; any other offer goes to tender.</summary>
    public async Task ReleaseOfferAsync(Guid contractId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var contract = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
        // Does nothing unless the contract is still a draft offered to this company, so a repeat
        // call returns quietly.
        if (contract is null || contract.Status != ContractStatus.Offered || contract.OfferedToCompanyId != company.Id)
            return;
        var now = Now;
        if (contract.Kind == ContractKind.Project)
            await LapseProjectOfferAsync(db, contract, now, ct);
        else
            await ToTenderAsync(db, contract, now, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key}: {Company} passed on the offer; {Then}", contract.ContractKey, company.Name,
            contract.Kind == ContractKind.Project ? "its dates go to the board" : "tendered");
    }

    /// <summary>A sealed tender's bid (design/10); a <paramref name="pricePerFlight"/> ≤ 0 places none.</summary>
    public async Task<IReadOnlyList<string>> BidAsync(Guid contractId, Guid aircraftId, decimal pricePerFlight, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct)
            ?? throw new InvalidOperationException("That contract is shut.");
        // The checks run in order: the contract exists, it isn't a project, and the client isn't
        // dormant. So even a zero or negative price still throws on a shut contract or a dormant
        // client.
        if (c.Kind == ContractKind.Project)
            throw new InvalidOperationException("A project is offered once to one company, never put to a sealed tender (design/10).");
        if (c.ClientId is Guid clientId && await db.ClientRelations.AsNoTracking()
            .AnyAsync(r => r.ClientId == clientId && r.CompanyId == company.Id && r.IsDormant, ct))
            throw new InvalidOperationException("That client won't fly with you again.");
        var now = Now;
        if (pricePerFlight <= 0)
        {
            await ((DbContext)db).SaveChangesAsync(ct);
            return [];
        }
        // A tender with no end set counts as open; once now passes its end, bids are refused.
        if (c.TenderEndsUtc is { } ends && now > ends)
            throw new InvalidOperationException("That tender is closed.");
        if (pricePerFlight > options.OneTimePriceCap)
            throw new InvalidOperationException($"Past {Usd.Text(options.OneTimePriceCap)} a contract fee unreviewed — talk to ops in person.");

        var jet = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct)
            ?? throw new InvalidOperationException("No such aircraft.");
        // The aircraft must belong to the company, must not be trashed, and must not still be in
        // delivery.
        if (jet.OwnerCompanyId != company.Id || jet.Trashed || jet.Status == AircraftStatus.Delivery)
            throw new InvalidOperationException($"{jet.Registration} isn't yours to bid with.");
        var rentStop = FleetService.RentedOutProblem(jet);
        if (rentStop is not null) throw new InvalidOperationException(rentStop);

        // initial is true only for the first bid on a contract with no tender yet. That bid carves
        // the season and opens the tender window; later bids only replace the held offer.
        bool initial = c.TenderEndsUtc is null;
        c.Status = ContractStatus.Offered;
        c.OfferedToCompanyId = company.Id;
        c.BidderName = company.Name;
        c.AircraftId = aircraftId;
        // The held offer is the bid plus the crew premium and augmentation premium, computed the
        // same way as for one-time contracts in AcceptOfferAsync.
        c.OfferPrice = AwardVariation.ApplyCrewPremium(pricePerFlight, company, options)
            + AwardVariation.AugmentationPremium(c,
                FleetService.ProvidersFor(await db.CrewProviders.AsNoTracking().ToListAsync(ct), c.CrewProvider), options);
        if (initial)
        {
            var terms = await SeasonTerms(db, c, ct);
            // Stamps the season at the contract's own per-occurrence price, labelled with the
            // bidder and tail. It then prepares trips for the legs, so blockers can be tested
            // before anything is committed.
            await StampSeasonAsync(db, c, c.PricePerOccurrence, jet.OperatingCostPerHourUsd,
                $"{company.Name} · {jet.Registration}", ct);
            // design/11 "The offer" — re-strung legs stamped the bid's terms before we know whether this one lands:
            // stamp, decide, then commit or roll back.
            var prep = await PrepareSeasonAsync(db, c, jet.Id, terms, ct);
            var blockers = await AircraftBlockers(db, c, prep.Legs, jet, ct);
            // With blockers, the prepared trips are undone and the season is re-stamped at a
            // fallback of ContractBaseFee times SeasonMinDays; for example, a fee of 500 and 7
            // days gives 3500 before premiums. TenderEndsUtc stays null, so the next bid is
            // initial again.
            if (blockers.Count > 0)
            {
                TripService.Undo(prep, () => ((DbContext)db).SaveChangesAsync(ct));
                pricePerFlight = options.ContractBaseFee * options.SeasonMinDays;
                c.OfferPrice = AwardVariation.ApplyCrewPremium(pricePerFlight, company, options)
                    + AwardVariation.AugmentationPremium(c,
                        FleetService.ProvidersFor(await db.CrewProviders.AsNoTracking().ToListAsync(ct), c.CrewProvider), options);
                await StampSeasonAsync(db, c, pricePerFlight, jet.OperatingCostPerHourUsd, "awaiting the board's response", ct);
            }
            else
            {
                // Without blockers, the trips are committed and the tender closes one TenderWindow
                // from now.
                await TripService.CommitCheckedAsync(db, prep, () => ((DbContext)db).SaveChangesAsync(ct), ct);
                c.TenderEndsUtc = now + Tenders.TenderWindow;
                await ((DbContext)db).SaveChangesAsync(ct);
                log.LogInformation("Bidding season {Key} carved ({Days}-day weeks at ${Price}) because {Company} answered the offer with {Tail} for {Bid}; tender {Ends}",
                    c.ContractKey, terms.Budget.WeekDays, pricePerFlight.ToString("N0"), company.Name, jet.Registration, pricePerFlight.ToString("N0"), Stamp(c.TenderEndsUtc.Value));
                // blockers is always empty on this path.
                return blockers;
            }
        }
        // Saves the held offer; this is reached by later bids and by a first bid whose season hit
        // blockers, which returns an empty list.
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Season {Key}: {Company} bids {Bid} on {Tail} ({N} seasons on the table)",
            c.ContractKey, company.Name, c.OfferPrice.ToString("N0"), jet.Registration, await EntityFrameworkQueryableExtensions.CountAsync(db.Contracts.AsNoTracking(), x => x.Status == ContractStatus.Offered && x.Kind == ContractKind.Season && x.TenderEndsUtc != null, ct));
        return [];
    }

    /// <summary>Take a sealed bid back; its tail and figure go.</summary>
    public async Task WithdrawBidAsync(Guid contractId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
        // Contracts not held by this company, and cancelled ones, are ignored without error.
        // Otherwise the tail, figure and bidder are cleared, while Status and TenderEndsUtc stay
        // as they are.
        if (c is null || c.OfferedToCompanyId != company.Id)
            return;
        if (c.Status == ContractStatus.Ended)
            return;
        c.AircraftId = null;
        c.OfferPrice = 0;
        c.OfferedToCompanyId = null;
        c.BidderName = null;
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key}: {Company} withdrew its bid", c.ContractKey, company.Name);
    }

    /// <summary>Name (or re-name) the tail of a standing offer held pending the tender.</summary>
    public async Task<IReadOnlyList<string>> SetAircraftAsync(Guid contractId, Guid aircraftId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct)
            ?? throw new InvalidOperationException("That contract is shut.");
        // Only a draft offer held by this company can take a tail; any other case throws.
        if (c.Status != ContractStatus.Offered || c.OfferedToCompanyId != company.Id)
            throw new InvalidOperationException("There's no offer held for you on that contract.");
        var jet = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct)
            ?? throw new InvalidOperationException("No such aircraft.");
        if (jet.OwnerCompanyId != company.Id || jet.Trashed || jet.Status == AircraftStatus.Delivery)
            throw new InvalidOperationException($"{jet.Registration} isn't yours to name for a contract.");
        var rentStop = FleetService.RentedOutProblem(jet);
        if (rentStop is not null) throw new InvalidOperationException(rentStop);

        // The legs are loaded untracked because this method only reads them.
        var legs = await db.ContractOccurrences.AsNoTracking().Where(o => o.ContractId == contractId).OrderBy(o => o.DepartsUtc).ToListAsync(ct);
        var customerJet = ContractFlightPolicy.WithCustomerCabin(
            aircraftId, await CabinBodyAsync(db, aircraftId, ct), c.PassengerCount);
        // Blockers are reported but don't stop the naming: the tail is saved even when the list is
        // non-empty.
        var blockers = await AircraftBlockers(db, c, legs, customerJet, ct);

        c.AircraftId = aircraftId;
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key}: {Company} names {Reg} (clear: {Clear})", c.ContractKey, company.Name, jet.Registration, blockers.Count == 0);
        return blockers;
    }

    /// <summary>Offers the next term of a contract whose renewal is due, or notes why there is none.
    /// Returns the message for the player, if any.</summary>
    private async Task<string?> RenewAsync(SaveDbContext db, Core.Domain.Contract c, List<ContractOccurrence> legs,
        DrawWorld world, DateTime now, CancellationToken ct)
    {
        // Projects never renew.
        if (c.Kind == ContractKind.Project)
            return null;
        // Renewal timing keys off the last departure that isn't cancelled. It falls back to the
        // contract's end when every leg is cancelled or there are none.
        var lastDeparture = legs
            .Where(o => o.Status != OccurrenceStatus.Cancelled)
            .Select(o => o.DepartsUtc)
            .DefaultIfEmpty(c.EndsUtc)
            .Max();
        if (!ContractRules.RenewalDue(c, lastDeparture, now, options))
            return null;
        // Stamped as soon as renewal is due, before any of the refusals below. Every outcome after
        // this point leaves a RenewalNote.
        c.RenewalDecidedUtc = now;
        if (!options.Enabled)
        {
            c.RenewalNote = "No renewal: new contracts are paused.";
            return null;
        }
        if (c.ClientId is Guid clientId && await db.ClientRelations.AsNoTracking()
            .AnyAsync(r => r.ClientId == clientId && r.CompanyId == c.CompanyId && r.IsDormant, ct))
        {
            c.RenewalNote = "No renewal: the client won't fly with you again.";
            return null;
        }
        // Only an unhappy client returns a message for the player; the paused, dormant and
        // unpriceable cases leave just a note.
        if (!ContractRules.ClientHappy(c, options))
        {
            var why = ContractRules.WhyNotRenewing(c, options) ?? "nothing flown yet";
            c.RenewalNote = "No renewal: " + why + ".";
            return $"{Who(c)} won't renew its {Kind(c)} {Route(c)}: {why}.";
        }

        ContractDraft? next = null;
        // Shuttles price their next term from the demand profile for their minimum class and the
        // origin country. Seasons draft from the client's data, passing this contract's end date.
        if (c.Kind == ContractKind.Shuttle && world.Profiles.TryGetValue(c.MinClass, out var profile))
        {
            var country = await board.CountryAsync(c.OriginIcao, ct);
            next = ContractOffers.NextShuttleTerm(c, legs, profile, now, options, economy, country, charter.LongHaul.AugmentedCrew);
        }
        else if (c.Kind == ContractKind.Season && c.ClientId is Guid seasonClientId
            && await db.Clients.FindAsync(new object[] { seasonClientId }, ct) is { } client)
        {
            next = await SeasonDraftAsync(db, client, world, now, ct, null, DateOnly.FromDateTime(c.EndsUtc));
        }

        // A draft whose contract key is already taken counts as no draft, so the same renewal key
        // isn't added twice.
        if (next is null || await KeyTakenAsync(db, next.Contract.ContractKey, ct))
        {
            c.RenewalNote = c.Kind == ContractKind.Season
                ? "No renewal: the team's next games aren't known yet."
                : "No renewal: its route can't be priced again.";
            return null;
        }

        // The floor is read before AsRenewal adjusts the draft. The note shows the raise only when
        // it is positive and the offer differs from that floor; otherwise it says "the same
        // price".
        var floor = ContractOffers.RenewalFloor(next, c);
        ContractOffers.AsRenewal(next, c, now, options);
        // Renewal legs are added with no company set.
        foreach (var leg in next.Occurrences)
            leg.CompanyId = null;
        Add(db, next);
        var raise = ContractRules.RenewalRaisePercent(c, options);
        c.RenewalNote = $"Renewal offered: {ContractRules.WeeksText(next.Contract.Weeks)} more at {Usd.Text(next.Contract.PricePerOccurrence)} a flight"
            + (raise > 0 && next.Contract.OfferPrice != floor ? $" (+{raise:0.#}%)." : ", the same price.");
        log.LogInformation("Contract {Key}: renewal {Next} offered at {Price:N0} USD", c.ContractKey, next.Contract.ContractKey, next.Contract.OfferPrice);
        // Relies on AsRenewal having set OfferExpiresUtc; the value is read with the
        // null-forgiving operator.
        return $"{Who(c)} is happy with its {Kind(c)} {Route(c)} and offers you {ContractRules.WeeksText(next.Contract.Weeks)} more at {Usd.Text(next.Contract.PricePerOccurrence)} a flight. It's yours until {Stamp(next.Contract.OfferExpiresUtc!.Value)} (Charter board, Contracts).";
    }

    /// <summary>Waive a contract flight that hasn't left yet; false when there is no such flight.</summary>
    public async Task<bool> WaiveAsync(Guid tripId, string why, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Only contract trips still waiting to leave qualify: booked, or underway with no
        // block-out time yet. Anything else returns false.
        var trip = await db.Trips.Include(t => t.Legs)
            .SingleOrDefaultAsync(t => t.Id == tripId && t.ContractId != null
                && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted && t.FirstBlockOutUtc == null), ct);
        if (trip is null)
            return false;
        // The trip is marked waived and settled, then the contract occurrence is marked Waived,
        // and all of it is saved in one SaveChanges.
        ContractRules.Waived(trip, why);
        trip.SettledUtc = Now;
        await ContractTrips.MarkAsync(db, trip, OccurrenceStatus.Waived, Now, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract flight {Route} waived: {Why}", Itinerary.Route(trip, " → "), why);
        return true;
    }
}
